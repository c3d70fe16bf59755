// Stand-in for Captain of Industry (Mafi.Unity entities), written for MyAirshipMod: the Unity side of an entity,
// its prefab, and the render update of ground vehicles. No art: a missing prefab is a blank game object.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Unity.Entities.Dynamic;
using Mafi.Unity.Vehicles;
using UnityEngine;

namespace Mafi.Unity
{
    /// <summary>The prefabs the game loads by path; a path nobody registered gives a blank game object.</summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    public sealed class AssetsDb
    {
        private readonly Dictionary<string, Func<GameObject>> m_prefabs = new Dictionary<string, Func<GameObject>>();

        public void RegisterPrefab(string path, Func<GameObject> create) => m_prefabs[path] = create;

        public GameObject InstantiatePrefab(string path) => m_prefabs.TryGetValue(path ?? "", out var create) ? create() : new GameObject(path);
    }
}

namespace Mafi.Unity.Entities
{
    public class EntityMb : MonoBehaviour
    {
        public IEntity Entity { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(IEntity entity)
        {
            Entity = entity;
            OnInitialized();
        }

        protected virtual void OnInitialized() { }

        /// <summary>What the game does when an entity is added: instantiates its prefab and initialises its Mb.</summary>
        public static EntityMb CreateFor(IEntity entity, AssetsDb assets)
        {
            GameObject go = assets.InstantiatePrefab(entity.Prototype.PrefabPath);
            EntityMb mb = entity is DynamicGroundEntity ? go.AddComponent<DynamicGroundEntityMb>() : go.AddComponent<EntityMb>();
            mb.Initialize(entity);
            return mb;
        }
    }
}

namespace Mafi.Unity.Entities.Dynamic
{
    public sealed class DynamicGroundEntityMb : Mafi.Unity.Entities.EntityMb
    {
        public static readonly int EMISSION_STRENGTH_ID = Shader.PropertyToID("_EmissionStrength");
        private DynamicGroundEntity m_groundEntity;
        private Vector3 m_currentPosition, m_futurePosition;
        private Quaternion m_currentRotation = Quaternion.identity, m_futureRotation = Quaternion.identity;

        public VehicleLightsController Lights { get; private set; }

        protected override void OnInitialized()
        {
            m_groundEntity = (DynamicGroundEntity)Entity;
            m_futurePosition = worldPosition();
            Lights = new VehicleLightsController(gameObject, EMISSION_STRENGTH_ID);
        }

        /// <summary>One rendered frame: the update after the sync, then the model drawn where it now stands.</summary>
        public void RenderFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            RenderUpdateAfterSync();
            transform.position = m_currentPosition;
            transform.rotation = m_currentRotation;
        }

        /// <summary>The last synced state becomes the current one; the entity's new position the future one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderUpdateAfterSync()
        {
            m_currentPosition = m_futurePosition;
            m_currentRotation = m_futureRotation;
            m_futurePosition = worldPosition();
        }

        private Vector3 worldPosition()
        {
            Tile2f p = m_groundEntity.Position2f;
            return new Vector3(p.X.ToFloat() * 2f, 0f, p.Y.ToFloat() * 2f);
        }
    }
}

namespace Mafi.Unity.Vehicles
{
    /// <summary>Drives a vehicle model's lights through the emission strength of its materials.</summary>
    public sealed class VehicleLightsController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public VehicleLightsController(GameObject go, int? emissionStrengthPropertyId)
        {
            Model = go;
            EmissionStrengthPropertyId = emissionStrengthPropertyId;
        }

        public GameObject Model { get; }
        public int? EmissionStrengthPropertyId { get; }
    }
}
