// Stand-in for Captain of Industry (Mafi.Core mods, localization, saving, notifications), written for MyAirshipMod.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Notifications;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;

namespace Mafi.Core.Mods
{
    public interface IConfig { }

    public sealed record ModManifest(string Id, string RootDirectoryPath);

    public sealed class ModJsonConfig
    {
        public ModJsonConfig(IMod mod) { Mod = mod; }
        public IMod Mod { get; }
    }

    public interface IMod
    {
        string Name { get; }
        int Version { get; }
        void RegisterPrototypes(ProtoRegistrator registrator);
        void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
        void EarlyInit(DependencyResolver resolver);
        void Initialize(DependencyResolver resolver, bool gameWasLoaded);
    }

    public interface IModData
    {
        void RegisterData(ProtoRegistrator registrator);
    }

    public sealed class ProtoRegistrator
    {
        public ProtoRegistrator(ProtosDb protosDb)
        {
            PrototypesDb = protosDb;
            TruckProtoBuilder = new TruckProtoBuilder(protosDb);
        }

        public ProtosDb PrototypesDb { get; }
        public TruckProtoBuilder TruckProtoBuilder { get; }
    }
}

namespace Mafi.Localization
{
    public readonly record struct LocStrFormatted(string Value)
    {
        public override string ToString() => Value;
    }

    public readonly record struct LocStr(string Id, string TranslatedString)
    {
        public LocStrFormatted AsFormatted => new LocStrFormatted(TranslatedString);
        public override string ToString() => TranslatedString;
    }

    public sealed record LangInfo(string CultureInfoId);

    /// <summary>The game's language is the system's UI language. The game's own translations are not part of the stand-in.</summary>
    public static class LocalizationManager
    {
        private static readonly Dictionary<string, string> s_gameTranslations = new Dictionary<string, string>();

        public static LangInfo CurrentLangInfo => new LangInfo(CultureInfo.CurrentUICulture.Name);

        public static LocStr CreateAlreadyLocalizedStr(string id, string text) => new LocStr(id, text);

        public static LocStr GetLocalizedString0Arg(string id, string enUs, string comment, bool isDebugOnly, bool skipValidation)
            => new LocStr(id, s_gameTranslations.TryGetValue(id, out string t) ? t : enUs);
    }
}

namespace Mafi.Serialization
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ManuallyWrittenSerializationAttribute : Attribute { }

    /// <summary>Writes classes once each by reference; their data is written after, in the order it was queued.</summary>
    public sealed class BlobWriter
    {
        private readonly BinaryWriter m_writer;
        private readonly Dictionary<object, int> m_refs = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        private readonly Queue<Action> m_data = new Queue<Action>();

        public BlobWriter(Stream stream) { m_writer = new BinaryWriter(stream); }

        public bool TryStartClassSerialization<T>(T value) where T : class
        {
            if (value == null) { m_writer.Write(0); return false; }
            if (m_refs.TryGetValue(value, out int id)) { m_writer.Write(id); return false; }
            m_refs[value] = m_refs.Count + 1;
            m_writer.Write(m_refs.Count);
            m_writer.Write(value.GetType().AssemblyQualifiedName);
            return true;
        }

        public void EnqueueDataSerialization(object value, Action<object, BlobWriter> serializeData) => m_data.Enqueue(() => serializeData(value, this));

        /// <summary>The game's save of a [ManuallyWrittenSerialization] class: its static Serialize, then all queued data.</summary>
        public void WriteGeneric<T>(T value) where T : class
        {
            typeof(T).GetMethod("Serialize", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { value, this });
            while (m_data.Count > 0) m_data.Dequeue()();
            m_writer.Flush();
        }
    }

    public sealed class BlobReader
    {
        private readonly BinaryReader m_reader;
        private readonly Dictionary<int, object> m_refs = new Dictionary<int, object>();
        private readonly Queue<Action> m_data = new Queue<Action>();

        public BlobReader(Stream stream) { m_reader = new BinaryReader(stream); }

        public bool TryStartClassDeserialization<T>(out T value) where T : class
        {
            int id = m_reader.ReadInt32();
            if (id == 0 || m_refs.ContainsKey(id)) { value = id == 0 ? null : (T)m_refs[id]; return false; }
            Type type = Type.GetType(m_reader.ReadString(), throwOnError: true);
            value = (T)RuntimeHelpers.GetUninitializedObject(type);
            m_refs[id] = value;
            return true;
        }

        public void EnqueueDataDeserialization(object value, Action<object, BlobReader> deserializeData) => m_data.Enqueue(() => deserializeData(value, this));

        /// <summary>The game's load of a [ManuallyWrittenSerialization] class: its static Deserialize, then all queued data.</summary>
        public T ReadGeneric<T>() where T : class
        {
            var value = (T)typeof(T).GetMethod("Deserialize", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { this });
            while (m_data.Count > 0) m_data.Dequeue()();
            return value;
        }
    }
}

namespace Mafi.Core.SaveGame
{
    public interface ISaveManager
    {
        string GameName { get; }
        event Action OnSaveStart;
    }

    /// <summary>Saving a game: announces the save to whoever listens. The game's own state is not written by the stand-in.</summary>
    public sealed class SaveManager : ISaveManager
    {
        public SaveManager(string gameName) { GameName = gameName; }
        public string GameName { get; }
        public event Action OnSaveStart;
        public void Save() => OnSaveStart?.Invoke();
    }
}

namespace Mafi.Core.Notifications
{
    /// <summary>Shows or hides one entity's notification.</summary>
    public struct EntityNotificator
    {
        public bool IsActive { get; private set; }
        public IEntity Entity { get; private set; }

        public void NotifyIff(bool notify, IEntity entity)
        {
            IsActive = notify;
            Entity = entity;
        }
    }
}

namespace Mafi.Core.Terrain.Designation
{
    /// <summary>Warns about entities that vehicles can't reach.</summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class UnreachableTerrainDesignationsManager
    {
        private readonly Dictionary<IEntity, UnreachableEntityData> m_unreachable = new Dictionary<IEntity, UnreachableEntityData>();

        public void ReportUnreachable(IEntity entity)
        {
            if (!m_unreachable.TryGetValue(entity, out UnreachableEntityData data)) m_unreachable[entity] = data = new UnreachableEntityData(entity);
            data.Update();
        }

        public bool IsWarningShown(IEntity entity) => m_unreachable.TryGetValue(entity, out UnreachableEntityData data) && data.IsWarningShown;

        private sealed class UnreachableEntityData
        {
            public readonly IEntity Entity;
            private EntityNotificator m_notificator;

            public UnreachableEntityData(IEntity entity) { Entity = entity; }

            public bool IsWarningShown => m_notificator.IsActive;

            public void Update() => updateNotification();

            [MethodImpl(MethodImplOptions.NoInlining)]
            private void updateNotification() => m_notificator.NotifyIff(true, Entity);
        }
    }
}
