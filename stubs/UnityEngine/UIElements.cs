// Stand-in for Unity (UnityEngine.UIElements), written for MyAirshipMod: a visual tree that keeps its texts,
// styles and children, and a scheduler that the stand-in's UI loop advances.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public struct StyleEnum<T> { public T value; public StyleEnum(T v) { value = v; } }
    /// <summary>
    /// Holds only a float, whereas Unity's StyleLength holds a Length with a unit such as pixels or
    /// percent, or a keyword.
    /// </summary>
    public struct StyleLength { public float value; public StyleLength(float v) { value = v; } }
    public struct StyleFloat { public float value; public StyleFloat(float v) { value = v; } }
    public struct StyleColor { public Color value; public StyleColor(Color v) { value = v; } }
    public struct StyleBackground { public Texture2D texture; public StyleBackground(Texture2D v) { texture = v; } }

    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }

    public sealed class Style
    {
        public StyleEnum<Align> alignItems;
        public StyleEnum<TextAnchor> unityTextAlign;
        public StyleEnum<FontStyle> unityFontStyleAndWeight;
        public StyleLength marginTop, marginBottom, width, height, minWidth, fontSize;
        public StyleFloat flexGrow;
        public StyleColor color;
        public StyleBackground backgroundImage;
    }

    public class VisualElement
    {
        private readonly List<VisualElement> m_children = new List<VisualElement>();
        public Style style { get; } = new Style();
        public VisualElement parent { get; private set; }
        public IReadOnlyList<VisualElement> Children() => m_children;
        public IVisualElementScheduler schedule { get; } = new Scheduler();

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            m_children.Add(child);
        }

        public void RemoveFromHierarchy()
        {
            parent?.m_children.Remove(this);
            parent = null;
        }
    }

    public class Label : VisualElement
    {
        public string text { get; set; } = "";
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long intervalMs);
    }

    /// <summary>Runs scheduled actions when the UI loop advances time: once, or every interval.</summary>
    public sealed class Scheduler : IVisualElementScheduler
    {
        /// <summary>
        /// Every element's scheduler shares this one static list, and items run only when Update is
        /// called, whereas in Unity each panel's scheduler is driven by the player loop.
        /// </summary>
        private static readonly List<Item> s_items = new List<Item>();

        public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
        {
            var item = new Item { Action = timerUpdateEvent, Interval = -1 };
            s_items.Add(item);
            return item;
        }

        /// <summary>The UI loop: advances the clock by the given milliseconds and runs what is due.</summary>
        public static void Update(long elapsedMs)
        {
            foreach (Item item in s_items.ToArray())
            {
                item.Elapsed += elapsedMs;
                if (item.Elapsed < item.Interval) continue;
                item.Elapsed = 0;
                if (item.Interval < 0) s_items.Remove(item);
                item.Action();
            }
        }

        private sealed class Item : IVisualElementScheduledItem
        {
            public Action Action;
            public long Interval, Elapsed;
            public IVisualElementScheduledItem Every(long intervalMs) { Interval = intervalMs; return this; }
        }
    }
}
