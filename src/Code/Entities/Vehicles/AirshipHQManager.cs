/*
 * Parks airships at helipad HQs, refuels them there, and recovers airships left idle or stuck with
 * cargo. The constructor hooks three game-loop events. On load, every static table is cleared and
 * fuel quantities are read from a per-save text file. On each sync update, idle detection runs
 * every 60 ticks and a review of parked airships runs every 1800 ticks, followed by arrival
 * tracking, refuelling and slot cleanup. RegisterHQ gives a helipad ten slots and two 500-unit
 * fuel buffers seeded from the loaded file. An idle airship reserves the nearest free slot, flies
 * there, and counts as parked once it is within 5 tiles. The static port handlers route diesel and
 * hydrogen deliveries into those buffers, and SaveFuelData writes them back to disk.
 */
namespace MyAirshipMod
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using Mafi;
    using Mafi.Base;
    using Mafi.Core;
    using Mafi.Core.Buildings.Storages;
    using Mafi.Core.Entities;
    using Mafi.Core.Entities.Dynamic;
    using Mafi.Core.Entities.Static;
    using Mafi.Core.GameLoop;
    using Mafi.Core.PathFinding.Goals;
    using Mafi.Core.Ports.Io;
    using Mafi.Core.Prototypes;
    using Mafi.Core.Products;
    using Mafi.Core.Vehicles;
    using Mafi.Core.Vehicles.Jobs;
    using Mafi.Core.Vehicles.Trucks;
    using Mafi.Collections.ImmutableCollections;
    using UnityEngine;

    /// <summary>
    /// The game creates one instance as a global dependency. Almost all state lives in static
    /// fields so that static entry points (RegisterHQ, the port handlers, SaveNow, IsAirshipParked)
    /// can read and change it without holding the instance.
    /// </summary>
    [GlobalDependency(RegistrationMode.AsEverything)]
    internal class AirshipHQManager
    {
        /// <summary>
        /// These services come from the constructor. Static members reach them through
        /// AirshipHQManagerInstance, so those members do nothing useful until an instance exists.
        /// </summary>
        private readonly IEntitiesManager m_entitiesManager;
        private readonly IVehiclesManager m_vehiclesManager;
        private readonly ProtosDb m_protosDb;
        private readonly VehicleGoalsFactory m_goalsFactory;
        private readonly NavigateToJob.Factory m_navJobFactory;
        /// <summary>
        /// Registry through which the HQ fuel buffers are offered to vehicles. UnloadCargoAtHelipad
        /// also asks it whether a cargo product has a delivery target.
        /// </summary>
        private readonly IVehicleBuffersRegistry m_vbReg;

        /// <summary>
        /// Filled by ResolveFuelProtos. If a product is not found, its field stays null. The
        /// matching fuel buffer, port filter and refuel source are then skipped.
        /// </summary>
        private static ProductProto s_dieselProto;
        private static ProductProto s_hydrogenProto;

        /// <summary>
        /// Counted in idle-detection passes, not measured time. CheckIdleAirships adds one per
        /// pass, and passes happen every DETECT_INTERVAL_TICKS sync updates.
        /// </summary>
        private const int MAX_IDLE_SECONDS = 15;
        private const int CARGO_STUCK_SECONDS = 60;
        private const int PARKED_CHECK_INTERVAL_SECONDS = 30;
        /// <summary>
        /// Number of job reviews without a destination before a parked airship is unloaded or has
        /// its jobs cancelled. Reviews run every 1800 ticks, so the tenth comes 18000 ticks after
        /// parking at the earliest.
        /// </summary>
        private const int MAX_FAILED_CHECKS = 10;

        /// <summary>
        /// Slot table of one helipad. Each element of Slots holds the vehicle id that reserved it,
        /// or 0 when free, so id 0 always means an empty slot. MaxAllowed equals the array length
        /// and is only reported by GetMaxAllowed.
        /// </summary>
        public sealed class HQSlotData
        {
            public int EntityId;
            public Tile2f AnchorPosition;
            public int[] Slots;
            public int MaxAllowed;
        }

        /// <summary>
        /// Reservation record for one airship. IsParked stays false while it travels to its slot
        /// and becomes true once it is within 5 tiles of the anchor. TicksSinceEnter counts sync
        /// updates spent on the way and is used to drop reservations that never arrive.
        /// </summary>
        public sealed class ParkedState
        {
            public int HQEntityId;
            public int SlotIndex;
            public bool IsParked;
            public int TicksSinceEnter;
        }

        /// <summary>
        /// Fuel buffers of one HQ. Either one is null when its product prototype could not be
        /// resolved, so every reader checks for null first.
        /// </summary>
        public sealed class HqFuelState
        {
            public ProductBuffer Diesel;
            public ProductBuffer Hydrogen;
        }

        /// <summary>
        /// Helipads by entity id. An airship can only reserve a slot at an HQ that is in this
        /// table.
        /// </summary>
        private static readonly Dictionary<int, HQSlotData> s_hqs = new Dictionary<int, HQSlotData>();
        /// <summary>
        /// Keyed by vehicle id. An entry exists from the moment a slot is reserved, not only after
        /// arrival, and it must agree with the vehicle id stored in that HQ's Slots.
        /// </summary>
        private static readonly Dictionary<int, ParkedState> s_parked = new Dictionary<int, ParkedState>();
        private static readonly Dictionary<int, HqFuelState> s_hqFuelStates = new Dictionary<int, HqFuelState>();
        /// <summary>
        /// Idle counter per unreserved airship. Having no entry means the airship has not yet been
        /// seen idle, and the first idle sighting only creates the entry with 0.
        /// </summary>
        private static readonly Dictionary<int, float> s_airshipIdleSeconds = new Dictionary<int, float>();
        /// <summary>
        /// Maps each registered fuel buffer back to its HQ id, so GetFuelInputPriority can check
        /// the owning building's logistics setting.
        /// </summary>
        private static readonly Dictionary<IProductBuffer, int> s_fuelBufferOwner = new Dictionary<IProductBuffer, int>();
        private static readonly Dictionary<int, float> s_parkedCheckTimer = new Dictionary<int, float>();
        /// <summary>
        /// Number of reviews since parking that found no destination. ReleaseAirship,
        /// CancelJobsAndPark and a forced unload remove the entry so the count starts over.
        /// </summary>
        private static readonly Dictionary<int, int> s_failedCheckCount = new Dictionary<int, int>();
        private static readonly Dictionary<int, DateTime> s_recentlySentStorage = new Dictionary<int, DateTime>();
        /// <summary>
        /// Fuel read from disk that waits for its HQ to register, keyed by HQ id and then by the
        /// product keys "Diesel" or "Hydrogen" that SaveFuelData writes.
        /// </summary>
        private static readonly Dictionary<int, Dictionary<string, int>> s_pendingLoadedFuel = new Dictionary<int, Dictionary<string, int>>();

        /// <summary>
        /// Folder of the current save. It stays null until SetSaveName succeeds, and LoadAll and
        /// SaveFuelData return without touching disk while it is null or empty.
        /// </summary>
        private static string s_configDir;

        /// <summary>
        /// Returns true only after arrival. An airship that has reserved a slot but is still flying
        /// there gets false, and so does an unknown id.
        /// </summary>
        public static bool IsAirshipParked(int vehicleId)
        {
            try
            {
                return s_parked.TryGetValue(vehicleId, out ParkedState state) && state.IsParked;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sync update counter that times the two periodic checks. OnGameLoaded resets it so both
        /// intervals restart after a load.
        /// </summary>
        private int m_tickCount = 0;
        private const int DETECT_INTERVAL_TICKS = 60;
        /// <summary>
        /// With DETECT_INTERVAL_TICKS at 60, the parked-airship review runs once every 30 detection
        /// passes.
        /// </summary>
        private const int PARKED_CHECK_INTERVAL_TICKS = 1800;
        /// <summary>
        /// Largest fuel quantity moved into one parked airship per sync update. Filling a tank
        /// therefore takes many updates.
        /// </summary>
        private const int REFUEL_AMOUNT = 5;
        internal const int MAX_PARKING_SLOTS = 10;
        /// <summary>
        /// Cooldown value; the shown methods do not read it.
        /// </summary>
        private const float STORAGE_SEND_COOLDOWN = 300f;

        public AirshipHQManager(
            IEntitiesManager entitiesManager,
            IVehiclesManager vehiclesManager,
            ProtosDb protosDb,
            VehicleGoalsFactory goalsFactory,
            NavigateToJob.Factory navJobFactory,
            IVehicleBuffersRegistry vbReg,
            IGameLoopEvents gameLoopEvents)
        {
            // Static methods such as RegisterFuelBuffers and GetFuelInputPriority reach the
            // injected services through this reference. A later instance replaces it.
            AirshipHQManagerInstance = this;
            m_entitiesManager = entitiesManager;
            m_vehiclesManager = vehiclesManager;
            m_protosDb = protosDb;
            m_goalsFactory = goalsFactory;
            m_navJobFactory = navJobFactory;
            m_vbReg = vbReg;
            
            // Fuel prototypes are resolved here, before any HQ registers, because
            // RegisterFuelBuffers and the port handlers depend on them.
            ResolveFuelProtos(protosDb);
            
            // The load callback resets and reloads state. The sync update drives all periodic
            // work, and entity removal frees slots and fuel buffers. The last two handlers are
            // added as non-saveable.
            gameLoopEvents.RegisterInitState(this, OnGameLoaded);
            gameLoopEvents.SyncUpdate.AddNonSaveable<AirshipHQManager>(this, OnSyncUpdate);
            entitiesManager.EntityRemoved.AddNonSaveable<AirshipHQManager>(this, OnEntityRemoved);
        }

        /// <summary>
        /// Holds the most recently constructed instance. It stays null before construction, and the
        /// static helpers check for that.
        /// </summary>
        private static AirshipHQManager AirshipHQManagerInstance { get; set; }

        /// <summary>
        /// Looks up diesel and hydrogen in the prototype database. Any exception is swallowed,
        /// which leaves the static fields as they were.
        /// </summary>
        private void ResolveFuelProtos(ProtosDb db)
        {
            try
            {
                if (db.TryGetProto<ProductProto>(Mafi.Base.Ids.Products.Diesel, out var diesel))
                {
                    s_dieselProto = diesel;
                }
                if (db.TryGetProto<ProductProto>(Mafi.Base.Ids.Products.Hydrogen, out var hydrogen))
                {
                    s_hydrogenProto = hydrogen;
                }
            }
            catch { }
        }

        /// <summary>
        /// The static tables outlive any instance, so they are emptied before LoadAll refills the
        /// pending fuel. Only HQs registered after this point get that fuel. Helipad positions held
        /// by FlightPatch are cleared too, so only helipads registered again remain.
        /// </summary>
        private void OnGameLoaded()
        {
            s_hqs.Clear();
            s_parked.Clear();
            s_hqFuelStates.Clear();
            s_airshipIdleSeconds.Clear();
            s_parkedCheckTimer.Clear();
            s_failedCheckCount.Clear();
            s_recentlySentStorage.Clear();
            s_pendingLoadedFuel.Clear();
            m_tickCount = 0;
            FlightPatch.ClearHelipads();
            LoadAll();
        }

        /// <summary>
        /// Points the manager at another save. It clears the tables, builds a folder named after
        /// the save under the user's application-data path, creates the folder if needed, and loads
        /// its fuel file. Any failure is swallowed, and s_configDir keeps its previous value if the
        /// failure happens before it is assigned.
        /// </summary>
        public static void SetSaveName(string gameName, ProtosDb protosDb)
        {
            try
            {
                s_hqs.Clear();
                s_parked.Clear();
                s_hqFuelStates.Clear();
                s_airshipIdleSeconds.Clear();
                s_parkedCheckTimer.Clear();
                s_failedCheckCount.Clear();
                s_recentlySentStorage.Clear();
                s_pendingLoadedFuel.Clear();

                string modSavesPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Captain of Industry",
                    "Mods",
                    "MyAirshipMod",
                    "Saved Settings");

                // Characters that are not allowed in file names become underscores, so a save name
                // can always serve as a folder name. For example, on Windows "A:B" becomes "A_B".
                string storageName = SanitizeFolderName(gameName);
                s_configDir = Path.Combine(modSavesPath, storageName);
                Directory.CreateDirectory(s_configDir);
                LoadAll();
            }
            catch { }
        }

        /// <summary>
        /// Reads the fuel file into s_pendingLoadedFuel; nothing is applied to buffers here. Each
        /// line has the form "hqId:Product=qty". For example, "12:Diesel=40" sets
        /// pending[12]["Diesel"] to 40.
        /// </summary>
        private static void LoadAll()
        {
            try
            {
                if (string.IsNullOrEmpty(s_configDir)) return;

                string fuelPath = Path.Combine(s_configDir, "airship_fuel.txt");
                if (File.Exists(fuelPath))
                {
                    foreach (string line in File.ReadAllLines(fuelPath))
                    {
                        // A line must split into exactly one key and one value. A line with no '='
                        // or with extra ones is skipped, as is a key without exactly one ':'.
                        string[] parts = line.Split('=');
                        if (parts.Length == 2)
                        {
                            string[] keyParts = parts[0].Split(':');
                            if (keyParts.Length == 2 && int.TryParse(keyParts[0], out int hqId))
                            {
                                string productId = keyParts[1];
                                if (int.TryParse(parts[1], out int qty))
                                {
                                    if (!s_pendingLoadedFuel.ContainsKey(hqId))
                                    {
                                        s_pendingLoadedFuel[hqId] = new Dictionary<string, int>();
                                    }
                                    // Negative quantities are clamped to 0. A later line for the
                                    // same HQ and product overwrites an earlier one.
                                    s_pendingLoadedFuel[hqId][productId] = Math.Max(0, qty);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Null or empty names become "default". Otherwise each character from
        /// Path.GetInvalidFileNameChars is replaced with '_'.
        /// </summary>
        private static string SanitizeFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "default";
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        /// <summary>
        /// Public entry point for saving. Only fuel is persisted; slot reservations are rebuilt at
        /// runtime.
        /// </summary>
        public static void SaveNow()
        {
            SaveFuelData();
        }

        /// <summary>
        /// Rewrites the file from scratch with one line per non-empty buffer. An HQ whose buffers
        /// are empty, or that is no longer registered, leaves no line, so its fuel is not restored.
        /// The product keys must match the ones RegisterFuelBuffers looks up.
        /// </summary>
        public static void SaveFuelData()
        {
            try
            {
                if (string.IsNullOrEmpty(s_configDir)) return;
                
                string fuelPath = Path.Combine(s_configDir, "airship_fuel.txt");
                var lines = new List<string>();
                foreach (var kvp in s_hqFuelStates)
                {
                    int hqId = kvp.Key;
                    var fuel = kvp.Value;
                    if (fuel.Diesel != null && fuel.Diesel.Quantity.Value > 0)
                    {
                        lines.Add($"{hqId}:Diesel={fuel.Diesel.Quantity.Value}");
                    }
                    if (fuel.Hydrogen != null && fuel.Hydrogen.Quantity.Value > 0)
                    {
                        lines.Add($"{hqId}:Hydrogen={fuel.Hydrogen.Quantity.Value}");
                    }
                }
                File.WriteAllLines(fuelPath, lines);
            }
            catch { }
        }

        /// <summary>
        /// A removed helipad releases its slots and fuel buffers. A removed airship frees its slot
        /// and drops its idle and cooldown bookkeeping, so the ids left in the tables always belong
        /// to entities that exist.
        /// </summary>
        private void OnEntityRemoved(IEntity entity)
        {
            try
            {
                // Helipads are recognised by prototype id only, so every entity built from
                // AirshipData.HelipadId is treated as an HQ.
                if (entity.Prototype.Id == AirshipData.HelipadId)
                {
                    UnregisterHQ(entity.Id.Value);
                }
                else if (entity is Truck truck && IsAirship(truck))
                {
                    int tid = truck.Id.Value;
                    if (s_parked.TryGetValue(tid, out ParkedState state))
                    {
                        ClearParkedReservation(tid, state);
                    }
                    s_airshipIdleSeconds.Remove(tid);
                    s_recentlySentStorage.Remove(tid);
                }
            }
            catch { }
        }

        /// <summary>
        /// The order matters. UpdateParkedStates runs before RefuelAirships, so an airship that
        /// just arrived is refuelled in the same update. ReconcilePhysicallyParkedSlots runs last
        /// and frees slots whose reservation UpdateParkedStates dropped without clearing the slot.
        /// </summary>
        private void OnSyncUpdate(GameTime gameTime)
        {
            m_tickCount++;

            // Runs on ticks 60, 120, 180 and so on. Each run adds one to the idle counter of every
            // idle airship.
            if (m_tickCount % DETECT_INTERVAL_TICKS == 0)
            {
                CheckIdleAirships();
            }
            
            if (m_tickCount % PARKED_CHECK_INTERVAL_TICKS == 0)
            {
                CheckParkedAirshipsForNewJobs();
            }
            
            UpdateParkedStates();
            RefuelAirships();
            ReconcilePhysicallyParkedSlots();
        }

        /// <summary>
        /// Does nothing if the HQ is already known. Otherwise it creates ten empty slots, sets up
        /// the fuel buffers, and reports the helipad to FlightPatch. The anchor coordinates are
        /// doubled before being passed on, and UnregisterHQ applies the same scaling so the same
        /// vector is removed.
        /// </summary>
        public static void RegisterHQ(int entityId, Tile2f anchorPosition)
        {
            try
            {
                if (!s_hqs.ContainsKey(entityId))
                {
                    var data = new HQSlotData
                    {
                        EntityId = entityId,
                        AnchorPosition = anchorPosition,
                        Slots = new int[MAX_PARKING_SLOTS],
                        MaxAllowed = MAX_PARKING_SLOTS
                    };
                    s_hqs[entityId] = data;
                    // Needs the HQ entity to be findable through the entities manager. If it is
                    // not, the HQ still gets slots but no fuel buffers, and its pending fuel stays
                    // waiting.
                    RegisterFuelBuffers(entityId);

                    float worldX = anchorPosition.X.ToFloat() * 2.0f;
                    float worldY = anchorPosition.Y.ToFloat() * 2.0f;
                    FlightPatch.RegisterHelipad(new Vector2(worldX, worldY));
                }
            }
            catch { }
        }

        /// <summary>
        /// Each reserved airship is freed (removed from s_parked) before the slot table is dropped,
        /// so no reservation can point at a missing HQ. The fuel buffers are then unregistered, and
        /// their contents are discarded.
        /// </summary>
        public static void UnregisterHQ(int entityId)
        {
            try
            {
                if (s_hqs.TryGetValue(entityId, out var data))
                {
                    float worldX = data.AnchorPosition.X.ToFloat() * 2.0f;
                    float worldY = data.AnchorPosition.Y.ToFloat() * 2.0f;
                    FlightPatch.UnregisterHelipad(new Vector2(worldX, worldY));

                     for (int i = 0; i < data.Slots.Length; i++)
                    {
                        int vehicleId = data.Slots[i];
                        if (vehicleId != 0)
                        {
                            if (s_parked.TryGetValue(vehicleId, out ParkedState state))
                            {
                                ClearParkedReservation(vehicleId, state);
                            }
                        }
                    }
                    s_hqs.Remove(entityId);
                    UnregisterFuelBuffers(entityId);
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the diesel and hydrogen buffers of one HQ, adds any fuel loaded from disk, and
        /// registers both buffers with the vehicle buffer registry. It returns early if the HQ
        /// already has buffers, the manager instance is missing, or the entity is not a static
        /// entity.
        /// </summary>
        private static void RegisterFuelBuffers(int entityId)
        {
            try
            {
                if (s_hqFuelStates.ContainsKey(entityId)) return;
                if (AirshipHQManagerInstance == null || AirshipHQManagerInstance.m_entitiesManager == null) return;

                var entity = AirshipHQManagerInstance.m_entitiesManager.GetEntity(new EntityId(entityId));
                if (!entity.HasValue) return;
                if (!(entity.Value is IStaticEntity staticEntity)) return;

                var fuelState = new HqFuelState();
                // Each fuel buffer holds up to 500 units, and HandlePortReceive and
                // HandlePortCouldReceive compare against this capacity.
                Quantity capacity = new Quantity(500);

                if (s_dieselProto != null)
                {
                    fuelState.Diesel = new ProductBuffer(capacity, s_dieselProto);
                }
                if (s_hydrogenProto != null)
                {
                    fuelState.Hydrogen = new ProductBuffer(capacity, s_hydrogenProto);
                }

                // Loaded quantities go through StoreAsMuchAs into the 500-unit buffers. The
                // pending entry is then removed so the same fuel is not applied a second time.
                if (s_pendingLoadedFuel.TryGetValue(entityId, out var pendingFuel))
                {
                    if (fuelState.Diesel != null && pendingFuel.TryGetValue("Diesel", out int dieselQty) && dieselQty > 0)
                    {
                        fuelState.Diesel.StoreAsMuchAs(new Quantity(dieselQty));
                    }
                    if (fuelState.Hydrogen != null && pendingFuel.TryGetValue("Hydrogen", out int hydroQty) && hydroQty > 0)
                    {
                        fuelState.Hydrogen.StoreAsMuchAs(new Quantity(hydroQty));
                    }
                    s_pendingLoadedFuel.Remove(entityId);
                }

                s_hqFuelStates[entityId] = fuelState;

                // Each buffer is registered as an input with the fuel priority provider and as an
                // output with the output priority provider. The owner map entry is made only here,
                // so without a registry GetFuelInputPriority cannot find the HQ.
                if (AirshipHQManagerInstance.m_vbReg != null)
                {
                    if (fuelState.Diesel != null)
                    {
                        s_fuelBufferOwner[fuelState.Diesel] = entityId;
                        AirshipHQManagerInstance.m_vbReg.TryRegisterInputBuffer(staticEntity, fuelState.Diesel, AirshipHqFuelPriorityProvider.Shared);
                        AirshipHQManagerInstance.m_vbReg.TryRegisterOutputBuffer(staticEntity, fuelState.Diesel, AirshipHqOutputPriorityProvider.Shared);
                    }
                    if (fuelState.Hydrogen != null)
                    {
                        s_fuelBufferOwner[fuelState.Hydrogen] = entityId;
                        AirshipHQManagerInstance.m_vbReg.TryRegisterInputBuffer(staticEntity, fuelState.Hydrogen, AirshipHqFuelPriorityProvider.Shared);
                        AirshipHQManagerInstance.m_vbReg.TryRegisterOutputBuffer(staticEntity, fuelState.Hydrogen, AirshipHqOutputPriorityProvider.Shared);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes both buffers from the registry and from the owner map before dropping the fuel
        /// state. When there is no registry, the state is still dropped but the owner map is not
        /// cleaned.
        /// </summary>
        private static void UnregisterFuelBuffers(int entityId)
        {
            try
            {
                if (s_hqFuelStates.TryGetValue(entityId, out var fuelState))
                {
                    if (AirshipHQManagerInstance != null && AirshipHQManagerInstance.m_vbReg != null)
                    {
                        if (fuelState.Diesel != null)
                        {
                            AirshipHQManagerInstance.m_vbReg.TryUnregisterInputBuffer(fuelState.Diesel, false);
                            AirshipHQManagerInstance.m_vbReg.TryUnregisterOutputBuffer(fuelState.Diesel);
                            s_fuelBufferOwner.Remove(fuelState.Diesel);
                        }
                        if (fuelState.Hydrogen != null)
                        {
                            AirshipHQManagerInstance.m_vbReg.TryUnregisterInputBuffer(fuelState.Hydrogen, false);
                            AirshipHQManagerInstance.m_vbReg.TryUnregisterOutputBuffer(fuelState.Hydrogen);
                            s_fuelBufferOwner.Remove(fuelState.Hydrogen);
                        }
                    }
                    s_hqFuelStates.Remove(entityId);
                }
            }
            catch { }
        }

        /// <summary>
        /// Idle detection for every airship. Airships with a reservation are handed to
        /// CheckParkedAirshipForNewTask. Others accumulate idle passes. After enough passes, an
        /// airship with cargo has the cargo forced into storage, and an empty one is sent to the
        /// nearest free helipad slot.
        /// </summary>
        private void CheckIdleAirships()
        {
            try
            {
                // Each detection pass adds exactly one to an airship's idle counter.
                float checkInterval = 1f;

                foreach (var truck in m_entitiesManager.GetAllEntitiesOfType<Truck>())
                {
                    if (!IsAirship(truck)) continue;

                    int id = truck.Id.Value;

                    // Airships on the way to a slot also have an entry here, so they skip the idle
                    // logic and are not sent again.
                    if (s_parked.ContainsKey(id))
                    {
                        CheckParkedAirshipForNewTask(truck, id);
                        continue;
                    }

                    bool isIdle = IsAirshipIdle(truck);
                    bool hasCargo = HasCargo(truck);

                    // The first idle sighting only seeds the counter with 0. Counting starts on
                    // the following pass, so a brief pause in a job never triggers anything.
                    if (!s_airshipIdleSeconds.ContainsKey(id))
                    {
                        if (isIdle)
                        {
                            s_airshipIdleSeconds[id] = 0f;
                        }
                        continue;
                    }

                    // Any sign of activity resets the count completely.
                    if (!isIdle)
                    {
                        s_airshipIdleSeconds.Remove(id);
                        s_recentlySentStorage.Remove(id);
                        continue;
                    }

                    s_airshipIdleSeconds[id] += checkInterval;
                    float idleTime = s_airshipIdleSeconds[id];

                    // Example: a cargo-laden airship seeded at 0 reaches 60 after 60 more passes,
                    // about 3600 ticks. An empty airship reaches 15 after 15 passes, about 900
                    // ticks.
                    if (hasCargo && idleTime >= CARGO_STUCK_SECONDS)
                    {
                        Log.Info($"[MyAirshipMod] Airship {id} stuck with cargo, forcing unload");
                        ForceUnloadCargoToStorage(truck);
                        s_airshipIdleSeconds.Remove(id);
                        s_recentlySentStorage.Remove(id);
                    }
                    else if (!hasCargo && idleTime >= MAX_IDLE_SECONDS)
                    {
                        // The counter is removed even when no slot was free, so the airship must
                        // wait a full idle period before it tries again.
                        SendToNearestHelipad(truck);
                        s_airshipIdleSeconds.Remove(id);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] CheckIdleAirships exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Frees the slot only once the airship has arrived and then gets jobs or starts
        /// navigating. An airship still flying to its slot is navigating by design and must not be
        /// released.
        /// </summary>
        private void CheckParkedAirshipForNewTask(Truck truck, int truckId)
        {
            try
            {
                if (s_parked[truckId].IsParked && (truck.HasJobs || truck.IsNavigating))
                {
                    ReleaseAirship(truckId);
                    Log.Info($"[MyAirshipMod] Airship {truckId} received new task, released from helipad");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] CheckParkedAirshipForNewTask exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs every 1800 ticks. Parked airships with a destination are released. Others collect
        /// failed reviews, and on the tenth one the airship either has its cargo dealt with or has
        /// its jobs cancelled.
        /// </summary>
        private void CheckParkedAirshipsForNewJobs()
        {
            try
            {
                // Actions are collected into lists first because ReleaseAirship and the other
                // handlers remove entries from s_parked, which is being enumerated here.
                var toRelease = new List<int>();
                var toUnload = new List<int>();
                var toCancelJobs = new List<int>();
                
                foreach (var kvp in s_parked)
                {
                    int vehicleId = kvp.Key;
                    ParkedState state = kvp.Value;
                    
                    if (!state.IsParked) continue;
                    
                    var entityOpt = m_entitiesManager.GetEntity(new EntityId(vehicleId));
                    if (!entityOpt.HasValue) continue;
                    
                    var truck = entityOpt.Value as Truck;
                    if (truck == null) continue;
                    
                    if (!IsAirship(truck)) continue;
                    
                    bool hasDestination = HasValidDestination(truck);
                    
                    if (hasDestination)
                    {
                        toRelease.Add(vehicleId);
                    }
                    else
                    {
                        if (!s_failedCheckCount.ContainsKey(vehicleId))
                        {
                            s_failedCheckCount[vehicleId] = 0;
                        }
                        // Example: an airship parked with no work fails ten reviews in a row. On
                        // the tenth, it is queued for unloading if it has cargo and for job
                        // cancellation otherwise.
                        s_failedCheckCount[vehicleId]++;
                        
                        if (s_failedCheckCount[vehicleId] >= MAX_FAILED_CHECKS)
                        {
                            if (HasCargo(truck))
                            {
                                toUnload.Add(vehicleId);
                            }
                            else
                            {
                                toCancelJobs.Add(vehicleId);
                            }
                        }
                    }
                }
                
                foreach (int vehicleId in toRelease)
                {
                    ReleaseAirship(vehicleId);
                }
                
                foreach (int vehicleId in toUnload)
                {
                    UnloadCargoAtHelipad(vehicleId);
                }
                
                foreach (int vehicleId in toCancelJobs)
                {
                    CancelJobsAndPark(vehicleId);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] CheckParkedAirshipsForNewJobs exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Treats jobs, navigation, a pending refuel, or a State name that suggests travel or
        /// handling cargo as having somewhere to go. The optional properties are read by
        /// reflection, so a missing one is simply skipped, and any exception counts as having no
        /// destination.
        /// </summary>
        private bool HasValidDestination(Truck truck)
        {
            try
            {
                if (truck.HasJobs) return true;
                
                if (truck.HasTrueJob) return true;
                
                if (truck.IsNavigating) return true;
                
                var needsRefuelingProp = truck.GetType().GetProperty("NeedsRefueling", BindingFlags.Public | BindingFlags.Instance);
                if (needsRefuelingProp != null)
                {
                    var needsRefueling = needsRefuelingProp.GetValue(truck);
                    if (needsRefueling is bool boolVal && boolVal) return true;
                }
                
                var needsToGoForFuelProp = truck.GetType().GetProperty("NeedsToGoForFuel", BindingFlags.Public | BindingFlags.Instance);
                if (needsToGoForFuelProp != null)
                {
                    var needsFuel = needsToGoForFuelProp.GetValue(truck);
                    // Any NeedsToGoForFuel value whose text does not contain "None" counts as
                    // needing fuel.
                    if (needsFuel != null && !needsFuel.ToString().Contains("None")) return true;
                }
                
                var stateProp = truck.GetType().GetProperty("State", BindingFlags.Public | BindingFlags.Instance);
                if (stateProp != null)
                {
                    var state = stateProp.GetValue(truck);
                    string stateStr = state?.ToString() ?? "";
                    if (stateStr.Contains("GoingTo") || stateStr.Contains("Loading") || 
                        stateStr.Contains("Unloading") || stateStr.Contains("Delivering") ||
                        stateStr.Contains("Picking"))
                        return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the Cargo property by reflection. It prefers IsEmpty and falls back to a positive
        /// TotalQuantity. If neither can be read, or anything throws, the cargo counts as empty.
        /// </summary>
        private bool HasCargo(Truck truck)
        {
            try
            {
                var cargoProp = truck.GetType().GetProperty("Cargo", BindingFlags.Public | BindingFlags.Instance);
                if (cargoProp == null) return false;
                
                var cargo = cargoProp.GetValue(truck);
                
                if (cargo == null) return false;
                
                var isEmptyProp = cargo.GetType().GetProperty("IsEmpty", BindingFlags.Public | BindingFlags.Instance);
                if (isEmptyProp != null)
                {
                    var isEmpty = isEmptyProp.GetValue(cargo);
                    if (isEmpty is bool empty) return !empty;
                }
                
                var totalQuantityProp = cargo.GetType().GetProperty("TotalQuantity", BindingFlags.Public | BindingFlags.Instance);
                if (totalQuantityProp != null)
                {
                    var quantity = totalQuantityProp.GetValue(cargo);
                    if (quantity is Quantity q)
                    {
                        return q.IsPositive;
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Frees the slot and forgets the reservation and the failed-review count. It does nothing
        /// if the airship holds no reservation.
        /// </summary>
        private void ReleaseAirship(int vehicleId)
        {
            try
            {
                if (!s_parked.TryGetValue(vehicleId, out ParkedState state)) return;
                
                if (s_hqs.TryGetValue(state.HQEntityId, out HQSlotData hqData))
                {
                    hqData.Slots[state.SlotIndex] = 0;
                }
                
                s_parked.Remove(vehicleId);
                s_failedCheckCount.Remove(vehicleId);
                Log.Info($"[MyAirshipMod] Airship {vehicleId} released from helipad");
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] ReleaseAirship exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Deals with a parked airship whose cargo has no destination. With no readable products it
        /// falls back to cancelling jobs. If any product now has a vehicle output, it releases the
        /// airship so normal logistics can take over. Otherwise it forces the cargo into the
        /// nearest storage.
        /// </summary>
        private void UnloadCargoAtHelipad(int vehicleId)
        {
            try
            {
                var entityOpt = m_entitiesManager.GetEntity(new EntityId(vehicleId));
                if (!entityOpt.HasValue) return;
                
                var truck = entityOpt.Value as Truck;
                if (truck == null) return;
                
                if (!IsAirship(truck)) return;
                
                if (!s_parked.TryGetValue(vehicleId, out ParkedState state)) return;
                
                var products = GetCargoProducts(truck);
                if (products.Count == 0)
                {
                    CancelJobsAndPark(vehicleId);
                    return;
                }
                
                bool hasValidDestination = false;
                foreach (var product in products)
                {
                    // Asks the registry, one product at a time, for a place that takes the
                    // product. The first hit is enough to release the airship.
                    var input = m_vbReg.TryGetProductOutputForVehicle(truck, product);
                    if (input.HasValue)
                    {
                        hasValidDestination = true;
                        break;
                    }
                }
                
                if (hasValidDestination)
                {
                    Log.Info($"[MyAirshipMod] Airship {vehicleId} found valid destination for cargo, releasing");
                    ReleaseAirship(vehicleId);
                    return;
                }
                
                // The airship keeps its slot after the forced unload. Only the failed-review count
                // is cleared, so a new count starts.
                ForceUnloadCargoToStorage(truck);
                Log.Info($"[MyAirshipMod] Airship {vehicleId} cargo forced unloaded to storage");
                
                s_failedCheckCount.Remove(vehicleId);
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] UnloadCargoAtHelipad exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists the distinct products in the truck's cargo, each product once, by walking
        /// Cargo.Items through reflection. It returns an empty list whenever a member is missing or
        /// anything throws, and keeps whatever it had collected up to that point.
        /// </summary>
        private List<ProductProto> GetCargoProducts(Truck truck)
        {
            var products = new List<ProductProto>();
            try
            {
                var cargoProp = truck.GetType().GetProperty("Cargo", BindingFlags.Public | BindingFlags.Instance);
                if (cargoProp == null) return products;
                
                var cargo = cargoProp.GetValue(truck);
                if (cargo == null) return products;
                
                var itemsProp = cargo.GetType().GetProperty("Items", BindingFlags.Public | BindingFlags.Instance);
                if (itemsProp == null) return products;
                
                var items = itemsProp.GetValue(cargo);
                if (items == null) return products;
                
                // The enumerator is called through reflection, so any Items collection with a
                // public GetEnumerator, MoveNext and Current works without knowing its type.
                var enumerableMethod = items.GetType().GetMethod("GetEnumerator",
                    BindingFlags.Public | BindingFlags.Instance);
                if (enumerableMethod == null) return products;
                
                var enumerator = enumerableMethod.Invoke(items, null);
                var enumType = enumerator.GetType();
                var currentProp = enumType.GetProperty("Current", BindingFlags.Public | BindingFlags.Instance);
                var moveNextMethod = enumType.GetMethod("MoveNext", BindingFlags.Public | BindingFlags.Instance);
                
                while ((bool)moveNextMethod.Invoke(enumerator, null))
                {
                    var pq = currentProp.GetValue(enumerator);
                    if (pq == null) continue;
                    
                    var productProp = pq.GetType().GetProperty("Product", BindingFlags.Public | BindingFlags.Instance);
                    if (productProp != null)
                    {
                        var product = productProp.GetValue(pq) as ProductProto;
                        if (product != null && !products.Contains(product))
                        {
                            products.Add(product);
                        }
                    }
                }
            }
            catch { }
            return products;
        }

        /// <summary>
        /// Moves cargo into the nearest building that IsStorageBuilding accepts. It returns early
        /// when the cargo is empty, no such building exists, or the cargo lacks GetQuantityOf or
        /// RemoveExactly.
        /// </summary>
        private void ForceUnloadCargoToStorage(Truck truck)
        {
            try
            {
                var cargoProp = truck.GetType().GetProperty("Cargo", BindingFlags.Public | BindingFlags.Instance);
                if (cargoProp == null) return;
                
                var cargo = cargoProp.GetValue(truck);
                if (cargo == null) return;
                
                var isEmptyProp = cargo.GetType().GetProperty("IsEmpty", BindingFlags.Public | BindingFlags.Instance);
                if (isEmptyProp != null)
                {
                    var isEmpty = isEmptyProp.GetValue(cargo);
                    if (isEmpty is bool empty && empty) return;
                }

                Tile2f truckPos = truck.Position2f;
                float truckX = truckPos.X.ToFloat();
                float truckY = truckPos.Y.ToFloat();
                
                IStaticEntity nearestStorage = null;
                float minDist = float.MaxValue;
                
                // Compares squared distances, which keeps the same order as real distances. The
                // nearest storage is chosen once for all products, whatever it holds or has room
                // for.
                foreach (var entity in m_entitiesManager.GetAllEntitiesOfType<IEntity>())
                {
                    if (!(entity is IStaticEntity staticEntity)) continue;
                    if (!IsStorageBuilding(staticEntity)) continue;
                    
                    Tile2f storagePos = staticEntity.Position2f;
                    float dx = storagePos.X.ToFloat() - truckX;
                    float dy = storagePos.Y.ToFloat() - truckY;
                    float dist = dx * dx + dy * dy;
                    
                    if (dist < minDist)
                    {
                        minDist = dist;
                        nearestStorage = staticEntity;
                    }
                }
                
                if (nearestStorage == null) return;

                var getQuantityOfMethod = cargo.GetType().GetMethod("GetQuantityOf",
                    new Type[] { typeof(ProductProto) });
                var removeExactly = cargo.GetType().GetMethod("RemoveExactly",
                    new Type[] { typeof(ProductProto), typeof(Quantity) });

                if (getQuantityOfMethod == null || removeExactly == null)
                {
                    Log.Error($"[MyAirshipMod] Airship {truck.Id.Value} Cargo methods not found");
                    return;
                }
                
                var products = GetCargoProducts(truck);
                foreach (var product in products)
                {
                    var qObj = getQuantityOfMethod.Invoke(cargo, new object[] { product });
                    if (!(qObj is Quantity q) || !q.IsPositive) continue;

                    // A product is removed from cargo only after the store call reports success. A
                    // product that fails to store stays aboard, and the loop continues with the
                    // next one.
                    if (!StoreProductToEntity(nearestStorage, product, q))
                    {
                        Log.Warning($"[MyAirshipMod] Failed to unload cargo {product.Id} from airship {truck.Id.Value}");
                        continue;
                    }
                    
                    removeExactly.Invoke(cargo, new object[] { product, q });
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] ForceUnloadCargoToStorage exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries three ways to put a quantity into a building, in order: the non-public
        /// getOrCreateCargoBufferFor with StoreExactly, then StoreProduct, then ProductBuffer.Add.
        /// It returns true as soon as one of them is invoked without throwing, and false if none
        /// exists or any call throws.
        /// </summary>
        private bool StoreProductToEntity(IStaticEntity entity, ProductProto product, Quantity quantity)
        {
            try
            {
                var cargoBufferMethod = entity.GetType().GetMethod("getOrCreateCargoBufferFor",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                
                if (cargoBufferMethod != null)
                {
                    var buffer = cargoBufferMethod.Invoke(entity, new object[] { product });
                    if (buffer != null)
                    {
                        var storeMethod = buffer.GetType().GetMethod("StoreExactly",
                            new Type[] { typeof(Quantity) });
                        if (storeMethod != null)
                        {
                            storeMethod.Invoke(buffer, new object[] { quantity });
                            return true;
                        }
                    }
                }

                var storeProductMethod = entity.GetType().GetMethod("StoreProduct",
                    new Type[] { typeof(ProductQuantity) });
                if (storeProductMethod != null)
                {
                    storeProductMethod.Invoke(entity, new object[] { product.WithQuantity(quantity) });
                    return true;
                }
                
                var productBufferProp = entity.GetType().GetProperty("ProductBuffer",
                    BindingFlags.Public | BindingFlags.Instance);
                if (productBufferProp != null)
                {
                    var buffer = productBufferProp.GetValue(entity);
                    if (buffer != null)
                    {
                        var addMethod = buffer.GetType().GetMethod("Add",
                            new Type[] { typeof(ProductProto), typeof(Quantity) });
                        if (addMethod != null)
                        {
                            addMethod.Invoke(buffer, new object[] { product, quantity });
                            return true;
                        }
                    }
                }
                
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cancels every job through the reflected CancelAllJobs when that method exists. The slot
        /// reservation is kept, so the airship stays parked. The failed-review count is cleared
        /// either way.
        /// </summary>
        private void CancelJobsAndPark(int vehicleId)
        {
            try
            {
                var entityOpt = m_entitiesManager.GetEntity(new EntityId(vehicleId));
                if (!entityOpt.HasValue) return;
                
                var truck = entityOpt.Value as Truck;
                if (truck == null) return;
                
                if (!IsAirship(truck)) return;
                
                var cancelMethod = truck.GetType().GetMethod("CancelAllJobs",
                    BindingFlags.Public | BindingFlags.Instance);
                if (cancelMethod != null)
                {
                    cancelMethod.Invoke(truck, null);
                    Log.Info($"[MyAirshipMod] Airship {vehicleId} jobs cancelled due to no valid destination");
                }
                
                s_failedCheckCount.Remove(vehicleId);
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] CancelJobsAndPark exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Picks the HQ with a free slot that is closest to the truck by squared distance. It
        /// reserves the lowest free slot index and starts navigation to the anchor tile.
        /// </summary>
        private void SendToNearestHelipad(Truck truck)
        {
            try
            {
                HQSlotData nearestHq = null;
                int nearestSlot = -1;
                float minDist = float.MaxValue;

                Tile2f truckPos = truck.Position2f;
                float truckX = truckPos.X.ToFloat();
                float truckY = truckPos.Y.ToFloat();

                foreach (var kvp in s_hqs)
                {
                    HQSlotData hqData = kvp.Value;
                    if (hqData == null) continue;

                    // HQs with all ten slots taken are skipped entirely.
                    int emptySlot = FindEmptySlot(hqData);
                    if (emptySlot < 0) continue;

                    float dx = hqData.AnchorPosition.X.ToFloat() - truckX;
                    float dy = hqData.AnchorPosition.Y.ToFloat() - truckY;
                    float dist = dx * dx + dy * dy;

                    if (dist < minDist)
                    {
                        minDist = dist;
                        nearestHq = hqData;
                        nearestSlot = emptySlot;
                    }
                }

                if (nearestHq != null && nearestSlot >= 0)
                {
                    int vehicleId = truck.Id.Value;
                    // The slot and the ParkedState are written before GoTo, so the next airship in
                    // the same detection pass cannot take the same slot.
                    nearestHq.Slots[nearestSlot] = vehicleId;
                    s_parked[vehicleId] = new ParkedState
                    {
                        HQEntityId = nearestHq.EntityId,
                        SlotIndex = nearestSlot,
                        IsParked = false,
                        TicksSinceEnter = 0
                    };

                    try
                    {
                        // Anchor coordinates are truncated toward zero. For example, an anchor at
                        // (10.7, 4.2) gives target tile (10, 4).
                        Tile2i target = new Tile2i(
                            (int)nearestHq.AnchorPosition.X.ToFloat(),
                            (int)nearestHq.AnchorPosition.Y.ToFloat()
                        );

                        truck.GoTo(target, m_goalsFactory, m_navJobFactory);   
                    }
                    catch (Exception navEx)
                    {
                        // If starting navigation throws, the reservation is rolled back, which
                        // leaves the airship unreserved and eligible for detection again.
                        nearestHq.Slots[nearestSlot] = 0;
                        s_parked.Remove(vehicleId);
                        Log.Error($"[MyAirshipMod] Navigation failed: {navEx.Message}");
                    }
                }
                else
                {
                    Log.Info($"[MyAirshipMod] No available helipad slots for airship {truck.Id.Value}");
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] SendToNearestHelipad exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Decides by the text of the prototype id. Ids starting with Shipyard, StorageUnit,
        /// StorageLoose or StorageFluid qualify, and any error counts as not a storage.
        /// </summary>
        private bool IsStorageBuilding(IStaticEntity entity)
        {
            try
            {
                string protoId = entity.Prototype.Id.ToString();
                return protoId.StartsWith("Shipyard") || 
                       protoId.StartsWith("StorageUnit") ||
                       protoId.StartsWith("StorageLoose") ||
                       protoId.StartsWith("StorageFluid");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Probes each product with a quantity of one. It answers false only when CanAdd explicitly
        /// returns false. A missing CargoStorage, a missing CanAdd, or an exception all give true.
        /// </summary>
        private bool CanAcceptProducts(IStaticEntity storage, List<ProductProto> products)
        {
            try
            {
                var cargoStorageProp = storage.GetType().GetProperty("CargoStorage",
                    BindingFlags.Public | BindingFlags.Instance);
                if (cargoStorageProp == null) return true;
                
                var cargoStorage = cargoStorageProp.GetValue(storage);
                if (cargoStorage == null) return true;
                
                var canAddMethod = cargoStorage.GetType().GetMethod("CanAdd",
                    BindingFlags.Public | BindingFlags.Instance);
                if (canAddMethod == null) return true;
                
                foreach (var product in products)
                {
                    var productQuantity = product.WithQuantity(new Quantity(1));
                    var result = canAddMethod.Invoke(cargoStorage, new object[] { productQuantity });
                    if (result is bool canAdd && !canAdd)
                    {
                        return false;
                    }
                }
                
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the lowest index holding 0, or -1 when every slot is reserved.
        /// </summary>
        private int FindEmptySlot(HQSlotData hqData)
        {
            for (int i = 0; i < hqData.Slots.Length; i++)
            {
                if (hqData.Slots[i] == 0)
                    return i;
            }
            
            return -1;
        }

        /// <summary>
        /// Runs every sync update for each reservation. It drops reservations whose vehicle or HQ
        /// is gone, marks arrivals, gives up on airships that never arrive, and releases parked
        /// airships that have moved away.
        /// </summary>
        private void UpdateParkedStates()
        {
            try
            {
                var toRemove = new List<int>();

                foreach (var kvp in s_parked)
                {
                    int vehicleId = kvp.Key;
                    ParkedState state = kvp.Value;

                    var entityOpt = m_entitiesManager.GetEntity(new EntityId(vehicleId));
                    // When the vehicle no longer exists, only the reservation is dropped here. Its
                    // slot is cleared later by ReconcilePhysicallyParkedSlots in the same update.
                    if (!entityOpt.HasValue)
                    {
                        toRemove.Add(vehicleId);
                        continue;
                    }

                    Truck truck = entityOpt.Value as Truck;
                    if (truck == null)
                    {
                        toRemove.Add(vehicleId);
                        continue;
                    }

                    if (!s_hqs.TryGetValue(state.HQEntityId, out HQSlotData hqData))
                    {
                        toRemove.Add(vehicleId);
                        continue;
                    }

                    Tile2f truckPos = truck.Position2f;
                    float dx = truckPos.X.ToFloat() - hqData.AnchorPosition.X.ToFloat();
                    float dy = truckPos.Y.ToFloat() - hqData.AnchorPosition.Y.ToFloat();
                    float distSq = dx * dx + dy * dy;

                    if (!state.IsParked)
                    {
                        state.TicksSinceEnter++;

                        // A squared distance under 25 means within 5 tiles. For example, an offset
                        // of (3, 3) gives 18, so the airship counts as parked.
                        if (distSq < 25f)
                        {
                            state.IsParked = true;
                        }
                        else if (state.TicksSinceEnter > 300)
                        {
                            toRemove.Add(vehicleId);
                            hqData.Slots[state.SlotIndex] = 0;
                        }
                    }
                    else
                    {
                        // A parked airship farther than 10 tiles away has left. For example, an
                        // offset of (8, 7) gives 113, so the slot is freed.
                        if (distSq > 100f)
                        {
                            toRemove.Add(vehicleId);
                            hqData.Slots[state.SlotIndex] = 0;
                        }
                    }
                }

                // Removal is deferred until after the loop, because s_parked cannot change while
                // it is being enumerated.
                foreach (int id in toRemove)
                {
                    s_parked.Remove(id);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] UpdateParkedStates exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Refuels only airships that have arrived at a slot of an HQ that has fuel buffers.
        /// Reservations still on the way are skipped.
        /// </summary>
        private void RefuelAirships()
        {
            try
            {
                foreach (var kvp in s_hqFuelStates)
                {
                    int hqEntityId = kvp.Key;
                    HqFuelState fuelState = kvp.Value;

                    if (!s_hqs.TryGetValue(hqEntityId, out HQSlotData hqData)) continue;

                    for (int i = 0; i < hqData.Slots.Length; i++)
                    {
                        int vehicleId = hqData.Slots[i];
                        if (vehicleId == 0) continue;

                        if (!s_parked.TryGetValue(vehicleId, out ParkedState state)) continue;
                        if (!state.IsParked) continue;

                        var entityOpt = m_entitiesManager.GetEntity(new EntityId(vehicleId));
                        if (!entityOpt.HasValue) continue;

                        var truck = entityOpt.Value as Truck;
                        if (truck == null) continue;

                        RefuelTruck(truck, fuelState);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] RefuelAirships exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Picks the HQ buffer whose product matches the truck's fuel tank and moves up to
        /// REFUEL_AMOUNT units. Only the amount the truck actually accepted is taken from the
        /// buffer. Example: the buffer holds 3, so 3 is offered; the truck returns an excess of 1,
        /// so 2 are added and 2 are removed.
        /// </summary>
        private void RefuelTruck(Truck truck, HqFuelState fuelState)
        {
            try
            {
                if (truck.FuelTank.IsNone) return;

                var fuelTank = truck.FuelTank.Value;
                var productProp = fuelTank.GetType().GetProperty(
                    "Product", BindingFlags.Public | BindingFlags.Instance);
                if (productProp == null) return;
                
                var product = productProp.GetValue(fuelTank) as ProductProto;
                if (product == null) return;

                ProductBuffer source = null;
                if (fuelState.Diesel != null && fuelState.Diesel.Product == product)
                    source = fuelState.Diesel;
                else if (fuelState.Hydrogen != null && fuelState.Hydrogen.Product == product)
                    source = fuelState.Hydrogen;

                if (source == null || source.IsEmpty) return;

                Quantity fuelAmount = new Quantity(REFUEL_AMOUNT).Min(source.Quantity);
                if (fuelAmount.Value <= 0) return;

                Quantity excess = truck.AddFuelAsMuchAs(source.Product.WithQuantity(fuelAmount));
                Quantity added = fuelAmount - excess;
                if (added.IsPositive)
                {
                    source.RemoveExactly(added);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"[MyAirshipMod] RefuelTruck exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false for any sign of work: jobs, navigation, a pending refuel, a moving
        /// DrivingState, or a State naming cargo handling. If State exists, only names containing
        /// Idle, Waiting or Stopped count as idle. If State is missing, the airship counts as idle.
        /// An exception counts as busy.
        /// </summary>
        private bool IsAirshipIdle(Truck truck)
        {
            try
            {
                if (truck.HasJobs) return false;
                if (truck.HasTrueJob) return false;
                if (truck.IsNavigating) return false;

                var needsRefuelingProp = truck.GetType().GetProperty("NeedsRefueling", BindingFlags.Public | BindingFlags.Instance);
                if (needsRefuelingProp != null)
                {
                    var needsRefueling = needsRefuelingProp.GetValue(truck);
                    if (needsRefueling is bool boolVal && boolVal) return false;
                }

                var needsToGoForFuelProp = truck.GetType().GetProperty("NeedsToGoForFuel", BindingFlags.Public | BindingFlags.Instance);
                if (needsToGoForFuelProp != null)
                {
                    var needsFuel = needsToGoForFuelProp.GetValue(truck);
                    if (needsFuel != null && !needsFuel.ToString().Contains("None")) return false;
                }

                var drivingState = truck.GetType().GetProperty("DrivingState", BindingFlags.Public | BindingFlags.Instance);
                if (drivingState != null)
                {
                    var stateValue = drivingState.GetValue(truck);
                    string stateStrDriving = stateValue?.ToString() ?? "";
                    if (stateStrDriving.Contains("Driving") || stateStrDriving.Contains("Accelerating") ||
                        stateStrDriving.Contains("Decelerating"))
                        return false;
                }

                var stateProp = truck.GetType().GetProperty("State", BindingFlags.Public | BindingFlags.Instance);
                if (stateProp != null)
                {
                    var state = stateProp.GetValue(truck);
                    string stateStr = state?.ToString() ?? "";
                    if (stateStr.Contains("Loading") || stateStr.Contains("Unloading") || 
                        stateStr.Contains("Delivering") || stateStr.Contains("Picking"))
                        return false;
                    return stateStr.Contains("Idle") || stateStr.Contains("Waiting") || stateStr.Contains("Stopped");
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exactly two prototype ids count as airships. Every other truck, and any error, gives
        /// false.
        /// </summary>
        public static bool IsAirship(Truck truck)
        {
            try
            {
                return truck.Prototype.Id == AirshipData.AirshipT1Id || 
                       truck.Prototype.Id == AirshipData.AirshipHFFId;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as any reservation or HQ is known, without scanning. Otherwise it
        /// scans all trucks for an airship, and returns false when the manager instance is missing.
        /// </summary>
        public static bool HasAirshipAliveRecently()
        {
            try
            {
                if (s_parked.Count > 0 || s_hqs.Count > 0) return true;
                if (AirshipHQManagerInstance != null && AirshipHQManagerInstance.m_entitiesManager != null)
                {
                    foreach (var truck in AirshipHQManagerInstance.m_entitiesManager.GetAllEntitiesOfType<Truck>())
                    {
                        if (IsAirship(truck)) return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Frees slots whose vehicle id has no reservation, or whose entity is gone or is not a
        /// truck. This keeps Slots and s_parked in agreement after removals made elsewhere.
        /// </summary>
        private void ReconcilePhysicallyParkedSlots()
        {
            try
            {
                foreach (var kvp in s_hqs)
                {
                    HQSlotData hqData = kvp.Value;
                    if (hqData == null) continue;

                    for (int i = 0; i < hqData.Slots.Length; i++)
                    {
                        int vehicleId = hqData.Slots[i];
                        if (vehicleId == 0) continue;

                        if (!s_parked.TryGetValue(vehicleId, out ParkedState state))
                        {
                            hqData.Slots[i] = 0;
                            continue;
                        }

                        var entityOpt = m_entitiesManager.GetEntity(new EntityId(vehicleId));
                        if (!entityOpt.HasValue)
                        {
                            hqData.Slots[i] = 0;
                            s_parked.Remove(vehicleId);
                            continue;
                        }
                        var truck = entityOpt.Value as Truck;
                        if (truck == null)
                        {
                            hqData.Slots[i] = 0;
                            s_parked.Remove(vehicleId);
                            continue;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Frees the slot if the HQ still exists and always removes the reservation. It has no
        /// exception handling, and its callers wrap it in their own.
        /// </summary>
        private static void ClearParkedReservation(int vehicleId, ParkedState state)
        {
            if (s_hqs.TryGetValue(state.HQEntityId, out var hqData))
            {
                hqData.Slots[state.SlotIndex] = 0;
            }
            s_parked.Remove(vehicleId);
        }

        /// <summary>
        /// Counts only slots whose airship has arrived. Slots reserved by airships still on the way
        /// are not counted, and an unknown HQ gives 0.
        /// </summary>
        public static int GetParkedCount(int hqEntityId)
        {
            if (!s_hqs.TryGetValue(hqEntityId, out HQSlotData data)) return 0;

            int count = 0;
            for (int i = 0; i < data.Slots.Length; i++)
            {
                if (data.Slots[i] != 0 && s_parked.TryGetValue(data.Slots[i], out var state) && state.IsParked)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// An unknown HQ reports the default slot count.
        /// </summary>
        public static int GetMaxAllowed(int hqEntityId)
        {
            if (s_hqs.TryGetValue(hqEntityId, out HQSlotData data))
            {
                return data.MaxAllowed;
            }
            else return MAX_PARKING_SLOTS;
        }

        /// <summary>
        /// Returns null for an HQ that has no fuel buffers, so callers must check for null.
        /// </summary>
        public static HqFuelState GetFuelState(int hqEntityId)
        {
            return s_hqFuelStates.TryGetValue(hqEntityId, out HqFuelState state) ? state : null;
        }

        /// <summary>
        /// Returns Ignore when the HQ that owns the buffer has logistics input disabled. Otherwise,
        /// including for unknown buffers and on errors, it returns the lowest priority with no
        /// quantity preference.
        /// </summary>
        public static BufferStrategy GetFuelInputPriority(IProductBuffer buffer, Quantity pendingQuantity)
        {
            try
            {
                if (buffer != null && s_fuelBufferOwner.TryGetValue(buffer, out var id))
                {
                    if (AirshipHQManagerInstance != null && AirshipHQManagerInstance.m_entitiesManager != null)
                    {
                        var entityOpt = AirshipHQManagerInstance.m_entitiesManager.GetEntity(new EntityId(id));
                        if (entityOpt.HasValue && entityOpt.Value is IEntityWithSimpleLogisticsControl control)
                        {
                            if (control.IsLogisticsInputDisabled)
                            {
                                return BufferStrategy.Ignore;
                            }
                        }
                    }
                }
            }
            catch { }
            return BufferStrategy.LowestNoQuantityPreference();
        }

        /// <summary>
        /// Accepts diesel or hydrogen from a port into the HQ fuel buffers. result carries the
        /// quantity not accepted: the full amount when the storage is disabled, the product is
        /// neither fuel, the HQ has no buffer, or the buffer is full. Otherwise it carries what
        /// StoreAsMuchAs returns. The method returns false on every path.
        /// </summary>
        public static bool HandlePortReceive(Storage storage, Mafi.Core.ProductQuantity pq, ref Quantity result)
        {
            try
            {
                if (!storage.IsEnabled)
                {
                    result = pq.Quantity;
                    return false;
                }
                
                int id = storage.Id.Value;
                // Products are compared with the prototypes resolved at startup, so any other
                // product falls through to rejection.
                if (pq.Product == s_dieselProto)
                {
                    if (s_hqFuelStates.TryGetValue(id, out var st) && st.Diesel != null && st.Diesel.Quantity < st.Diesel.Capacity)
                    {
                        result = st.Diesel.StoreAsMuchAs(pq.Quantity);
                        return false;
                    }
                }
                else if (pq.Product == s_hydrogenProto)
                {
                    if (s_hqFuelStates.TryGetValue(id, out var st) && st.Hydrogen != null && st.Hydrogen.Quantity < st.Hydrogen.Capacity)
                    {
                        result = st.Hydrogen.StoreAsMuchAs(pq.Quantity);
                        return false;
                    }
                }
                result = pq.Quantity;
            }
            catch
            {
                result = pq.Quantity;
            }
            return false;
        }

        /// <summary>
        /// Sets result to true when either fuel buffer has room, whatever product is offered. A
        /// disabled storage, an unknown id, or full buffers give false. The method returns false on
        /// every path.
        /// </summary>
        public static bool HandlePortCouldReceive(Storage storage, ref bool result)
        {
            try
            {
                if (!storage.IsEnabled)
                {
                    result = false;
                    return false;
                }
                int id = storage.Id.Value;
                if (s_hqFuelStates.TryGetValue(id, out var st))
                {
                    if (st.Diesel != null && st.Diesel.Quantity < st.Diesel.Capacity)
                    {
                        result = true;
                        return false;
                    }
                    if (st.Hydrogen != null && st.Hydrogen.Quantity < st.Hydrogen.Capacity)
                    {
                        result = true;
                        return false;
                    }
                }
            }
            catch { }
            result = false;
            return false;
        }

        /// <summary>
        /// Port 'A' takes only diesel and port 'B' only hydrogen. Any other port, or a prototype
        /// that was not resolved, gets an empty product list. The method returns false on every
        /// path.
        /// </summary>
        public static bool GetPortProducts(Storage storage, IoPort port, ref ImmutableArray<ProductProto> result)
        {
            try
            {
                switch (port.Name)
                {
                    case 'A':
                        if (s_dieselProto != null)
                        {
                            result = ImmutableArray.Create(s_dieselProto);
                            return false;
                        }
                        break;
                    case 'B':
                        if (s_hydrogenProto != null)
                        {
                            result = ImmutableArray.Create(s_hydrogenProto);
                            return false;
                        }
                        break;
                }
            }
            catch { }
            result = ImmutableArray<ProductProto>.Empty;
            return false;
        }
    }
}
