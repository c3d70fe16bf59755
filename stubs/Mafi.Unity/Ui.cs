// Stand-in for Captain of Industry (Mafi.Unity UI), written for MyAirshipMod: the inspectors manager, inspectors and
// UI components as plain holders of what they show (texts, values, styles, children).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.Audio;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui;
using Mafi.Unity.UiStatic.Cursors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.Audio
{
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class AudioDb
    {
        private readonly Dictionary<string, AudioSource> m_sounds = new Dictionary<string, AudioSource>();

        public AudioSource GetSharedAudio(string path)
        {
            // Unity only makes a working AudioSource through AddComponent on a game object; this
            // stub makes a bare one with new.
            if (!m_sounds.TryGetValue(path, out AudioSource source)) m_sounds[path] = source = new AudioSource { name = path };
            return source;
        }
    }
}

namespace Mafi.Unity.InputControl
{
    public interface IUnityInputMgr { }

    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class UnityInputMgr : IUnityInputMgr { }

    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class CursorPickingManager { }
}

namespace Mafi.Unity.InputControl.Inspectors { internal static class NamespaceMarker { } }

namespace Mafi.Unity.UiStatic.Cursors
{
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class CursorManager { }
}

namespace Mafi.Unity.Ui
{
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class UiContext
    {
        public UiContext(ProtosDb protosDb, IEntitiesManager entitiesManager)
        {
            ProtosDb = protosDb;
            EntitiesManager = entitiesManager;
        }

        public ProtosDb ProtosDb { get; }
        public IEntitiesManager EntitiesManager { get; }
    }

    public interface IEntityInspector
    {
        IEntity EntityUntyped { get; }
        bool IsActive { get; }
        void Activate(IEntity entity);
    }

    /// <summary>Opens the inspector registered for the type of the entity the player selects.</summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class InspectorsManager
    {
        private readonly AudioSource m_inspectorClickSound;
        private readonly List<IEntityInspector> m_existingInstances = new List<IEntityInspector>();
        private readonly Dictionary<Type, IEntityInspector> m_inspectors = new Dictionary<Type, IEntityInspector>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public InspectorsManager(AllImplementationsOf<IMod> allMods, AudioDb audioDb, CursorPickingManager cursorPickingManager,
            DependencyResolver resolver, CursorManager cursorManager, IUnityInputMgr inputMgr)
        {
            Mods = allMods.Implementations;
            m_inspectorClickSound = audioDb.GetSharedAudio("Assets/Unity/UserInterface/Audio/Click.wav");
        }

        /// <summary>The mods that may add inspectors of their own.</summary>
        public IReadOnlyList<IMod> Mods { get; }
        public AudioSource ClickSound => m_inspectorClickSound;
        public IReadOnlyList<IEntityInspector> ExistingInstances => m_existingInstances;

        public void RegisterInspector(Type entityType, IEntityInspector inspector) => m_inspectors[entityType] = inspector;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryActivateFor(IEntity entity, out IEntityInspector inspector)
        {
            if (!m_inspectors.TryGetValue(entity.GetType(), out inspector)) return false;
            if (!m_existingInstances.Contains(inspector)) m_existingInstances.Add(inspector);
            inspector.Activate(entity);
            m_inspectorClickSound.Play();
            return true;
        }
    }
}

namespace Mafi.Unity.Ui.Library.Inspectors
{
    public abstract class BaseInspector<T> : IEntityInspector where T : class, IEntity
    {
        private readonly UiContext m_context;

        protected BaseInspector(UiContext context) { m_context = context; }

        protected UiContext Context => m_context;
        public VisualElement RootElement { get; } = new VisualElement();
        public T Entity { get; private set; }
        public IEntity EntityUntyped => Entity;
        public bool IsActive { get; private set; }

        public void Activate(IEntity entity)
        {
            Entity = (T)entity;
            IsActive = true;
            OnActivated();
        }

        protected virtual void OnActivated() { }

        protected PanelWithHeader AddPanelWithHeader(params UiComponent[] components)
        {
            var panel = new PanelWithHeader(components);
            RootElement.Add(panel.RootElement);
            return panel;
        }
    }
}

namespace Mafi.Unity.UiToolkit.Component
{
    public readonly struct Px
    {
        private readonly float m_value;
        public Px(float value) { m_value = value; }
        public static explicit operator float(Px px) => px.m_value;
    }

    public class UiComponent
    {
        public UiComponent(VisualElement root) { RootElement = root; }
        public VisualElement RootElement { get; }
        public IVisualElementScheduler Schedule => RootElement.schedule;
        public void Add(UiComponent child) => RootElement.Add(child.RootElement);
        public void FontSize(int size) => RootElement.style.fontSize = new StyleLength(size);
        public void MinWidth(Px width) => RootElement.style.minWidth = new StyleLength((float)width);
        public void Width(Px width) => RootElement.style.width = new StyleLength((float)width);
        public void Height(Px height) => RootElement.style.height = new StyleLength((float)height);
        public void AlignItemsCenter() => RootElement.style.alignItems = new StyleEnum<Align>(Align.Center);
    }
}

namespace Mafi.Unity.UiToolkit.Library
{
    public sealed class Label : UiComponent
    {
        public Label(LocStrFormatted text) : base(new UnityEngine.UIElements.Label { text = text.Value }) { }
        public void Value(LocStrFormatted text) => ((UnityEngine.UIElements.Label)RootElement).text = text.Value;
    }

    public sealed class Row : UiComponent
    {
        public Row(Px gap) : base(new VisualElement()) { Gap = gap; }
        public Px Gap { get; }
    }

    /// <summary>A product's icon.</summary>
    public sealed class Icon : UiComponent
    {
        public Icon(IProto proto, bool showTooltip, bool isSmall) : base(new VisualElement()) { Proto = proto; }
        public IProto Proto { get; }
    }

    public sealed class PanelWithHeader : UiComponent
    {
        private readonly Label m_title = new Label(default);

        public PanelWithHeader(params UiComponent[] components) : base(new VisualElement())
        {
            Add(m_title);
            foreach (UiComponent c in components) Add(c);
        }

        public void Title(LocStrFormatted title) => m_title.Value(title);
    }
}

namespace Mafi.Unity.Ui.Library
{
    /// <summary>A bar whose inner part is as wide as its value.</summary>
    public sealed class ProgressBar : UiComponent
    {
        private readonly UiComponent m_bar = new UiComponent(new VisualElement());

        public ProgressBar() : base(new VisualElement()) { Add(m_bar); }

        public Percent CurrentValue { get; private set; }

        public void Value(Percent value)
        {
            CurrentValue = value;
            m_bar.RootElement.style.width = new StyleLength(value.Value);
        }
    }
}
