/*
 * Builds an inspector for a storage-based helipad entity and keeps it current. Activation calls
 * SyncToEntity, which skips any entity whose prototype id is not AirshipData.HelipadId, builds the
 * panels once, then refreshes them. After building, a repeating schedule on the count label reruns
 * the same three updates. Fuel rows read the Diesel and Hydrogen buffers from AirshipHQManager's
 * per-entity fuel state and redraw only when a quantity changes, tinting each bar with a cached
 * generated texture. The parked list gathers airship trucks within 5 tiles and grows or shrinks a
 * pool of reusable rows to match. Managers and private framework fields are reached by reflection,
 * and most failures are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.Storages;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Simulation;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Core.Game;
using Label = Mafi.Unity.UiToolkit.Library.Label;

namespace MyAirshipMod;

/// <summary>
/// Full inspector panel for the Airship HQ building.
/// Shows parked count, fuel bars, and parked airship list.
/// </summary>
public sealed partial class AirshipInspector : BaseInspector<Storage>
{
    /// <summary>
    /// Set before BuildPanels runs, so panels and the schedule are created at most once per
    /// inspector instance, even if building throws partway.
    /// </summary>
    private bool _built;
    /// <summary>
    /// The three UI fields below are assigned in BuildPanels and are only usable after the first
    /// SyncToEntity for a helipad.
    /// </summary>
    private Label _countLabel = null!;
    private PanelWithHeader _fuelPanel = null!;
    private PanelWithHeader _parkedPanel = null!;
    /// <summary>
    /// Filled lazily by InitManagers and may stay null if every lookup there fails.
    /// </summary>
    private IEntitiesManager? m_entitiesManager;
    private ProtosDb? m_protosDb;
    /// <summary>
    /// One entry per s_fuelInfos item, in the same order, filled once by BuildFuelPanel.
    /// </summary>
    private readonly List<FuelRow> _fuelRows = new List<FuelRow>();
    /// <summary>
    /// Pool of parked rows: after UpdateParkedList, its length equals the number of airships found,
    /// and index i shows parked[i].
    /// </summary>
    private readonly List<ParkedRow> _parkedRows = new List<ParkedRow>();

    public AirshipInspector(Mafi.Unity.Ui.UiContext context) : base(context) { }

    /// <summary>
    /// Any exception is dropped so activation cannot fail; SyncToEntity logs its own errors.
    /// </summary>
    protected override void OnActivated()
    {
        try { SyncToEntity(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Can be called repeatedly: the first call for a helipad builds the panels, and later calls
    /// only refresh the values.
    /// </summary>
    public void SyncToEntity()
    {
        try
        {
            // The prototype check below makes this return without building or refreshing for any
            // storage that is not the helipad.
            var entity = (IStaticEntity?)base.Entity;
            if (entity == null) return;
            StaticEntityProto? proto = entity.Prototype;
            if (proto == null || proto.Id != AirshipData.HelipadId) return;

            if (!_built)
            {
                _built = true;
                BuildPanels();
            }

            Refresh(entity);
        }
        catch (Exception ex) { Log.Error("[MyAirshipMod] AirshipInspector.SyncToEntity exception: " + ex.Message); }
    }

    // ── Localization helper ────────────────────────────────────────────
    private LocStrFormatted Loc(string text)
    {
        // The key is the hex form of text.GetHashCode(), so it depends only on the source text and
        // not on the translation.
        string translated = ModTranslation.Get(text);
        string uniqueKey = "AIRSHIP_INSPECTOR_" + text.GetHashCode().ToString("X");
        return LocalizationManager.CreateAlreadyLocalizedStr(uniqueKey, translated).AsFormatted;
    }

    // ── Build panels (called once) ─────────────────────────────────────
    private void BuildPanels()
    {
        // Resolved before anything else, because UpdateParkedList reads m_entitiesManager.
        InitManagers();

        // Count label
        _countLabel = new Label(BuildCountText(0, AirshipHQManager.MAX_PARKING_SLOTS));
        _countLabel.FontSize(18);
        _countLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
        _countLabel.RootElement.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
        _countLabel.RootElement.style.marginTop = new StyleLength(6f);
        _countLabel.RootElement.style.marginBottom = new StyleLength(8f);
        PanelWithHeader header = AddPanelWithHeader(new UiComponent[] { _countLabel });
        header.Title(Loc("Airship Helipad"));

        // Fuel panel
        BuildFuelPanel();

        // Parked panel
        BuildParkedPanel();

        // Repeating schedule
        _countLabel.Schedule.Execute(new Action(() =>
        {
            try
            {
                var entity = (IStaticEntity?)base.Entity;
                if (entity == null) return;
                StaticEntityProto? proto = entity.Prototype;
                if (proto == null || proto.Id != AirshipData.HelipadId) return;

                int eid = entity.Id.Value;
                UpdateLiveValues(eid);
                UpdateFuelValues(eid);
                UpdateParkedList(eid);
            }
            catch { }
        })).Every(5L);
    }

    // ── Fuel panel ─────────────────────────────────────────────────────
    private sealed class FuelRow
    {
        /// <summary>
        /// LastQty starts at -1 as a sentinel, so the first comparison in UpdateFuelValues normally
        /// differs and the row is drawn.
        /// </summary>
        public string Key = null!;
        public Mafi.Unity.Ui.Library.ProgressBar Bar = null!;
        public Label QtyLabel = null!;
        public Label NameLabel = null!;
        public int LastQty = -1;
    }

    private void BuildFuelPanel()
    {
        var items = new List<UiComponent>();

        // Each FuelInfo yields one row: icon, name, bar and quantity text, in list order.
        foreach (FuelInfo fi in s_fuelInfos)
        {
            Row row = new Row(new Px(6f));
            row.AlignItemsCenter();
            row.RootElement.style.marginTop = new StyleLength(4f);
            row.RootElement.style.marginBottom = new StyleLength(4f);

            // Proto icon
            try
            {
                // If this lookup throws, the catch leaves the row without an icon and building
                // continues.
                ProductProto? proto = base.Context.ProtosDb.GetOrThrow<ProductProto>(fi.ProductId);
                if (proto != null)
                {
                    var icon = new Mafi.Unity.UiToolkit.Library.Icon(proto, false, true);
                    icon.Width(new Px(32f));
                    icon.Height(new Px(32f));
                    row.Add(icon);
                }
            }
            catch { }

            // Product name
            Label nameLabel = new Label(LocalizationManager.CreateAlreadyLocalizedStr(
                "AIRSHIP_FUEL_NAME_" + fi.Key, ModTranslation.Get(fi.Key)).AsFormatted);
            nameLabel.FontSize(14);
            nameLabel.MinWidth(new Px(60f));
            row.Add(nameLabel);

            // Progress bar
            Mafi.Unity.Ui.Library.ProgressBar bar = new Mafi.Unity.Ui.Library.ProgressBar();
            // The bar starts empty until the first fuel update.
            bar.Value(0.Percent());
            bar.RootElement.style.flexGrow = new StyleFloat(1f);
            row.Add(bar);

            // Qty label (build without variables since LocStrFormatted doesn't support Args)
            Label qtyLabel = new Label(LocalizationManager.CreateAlreadyLocalizedStr(
                "AIRSHIP_FUEL_" + fi.Key, "0 / 500").AsFormatted);
            // The placeholder text matches the 500 fallback capacity that UpdateFuelValues uses.
            qtyLabel.FontSize(13);
            qtyLabel.MinWidth(new Px(80f));
            qtyLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleRight);
            row.Add(qtyLabel);

            // Key links the row to the buffer chosen in UpdateFuelValues, so it must match those
            // string comparisons exactly.
            _fuelRows.Add(new FuelRow { Key = fi.Key, Bar = bar, QtyLabel = qtyLabel, NameLabel = nameLabel });
            items.Add(row);
        }

        _fuelPanel = AddPanelWithHeader(items.ToArray());
        _fuelPanel.Title(Loc("Fuel Storage"));
    }

    // ── Parked panel ───────────────────────────────────────────────────
    private sealed class ParkedRow
    {
        /// <summary>
        /// The Row is kept so the whole line can be detached when the list shrinks.
        /// </summary>
        public Row Row = null!;
        public Label NameLabel = null!;
        public Mafi.Unity.Ui.Library.ProgressBar FuelBar = null!;
        public Label FuelLabel = null!;
        public Label StatusLabel = null!;
    }

    /// <summary>
    /// Only the static header is built here; airship rows are attached to this panel later by
    /// CreateParkedRow.
    /// </summary>
    private void BuildParkedPanel()
    {
        var items = new List<UiComponent>();

        // Header row
        Label hdr = new Label(LocalizationManager.CreateAlreadyLocalizedStr(
            "AIRSHIP_PARKED_HEADER", ModTranslation.Get("Airship | Fuel | Status")).AsFormatted);
        hdr.FontSize(14);
        hdr.RootElement.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
        hdr.RootElement.style.marginBottom = new StyleLength(4f);
        hdr.RootElement.style.color = new StyleColor(new Color(0.8f, 0.8f, 0.8f));
        items.Add(hdr);

        _parkedPanel = AddPanelWithHeader(items.ToArray());
        _parkedPanel.Title(Loc("Parked Airships"));
    }

    // ── Refresh helpers ────────────────────────────────────────────────
    private void Refresh(IStaticEntity entity)
    {
        // Same three updates, in the same order, as the scheduled callback.
        int eid = entity.Id.Value;
        UpdateLiveValues(eid);
        UpdateFuelValues(eid);
        UpdateParkedList(eid);
    }

    private void UpdateLiveValues(int eid)
    {
        // The count comes from AirshipHQManager, while the parked rows come from the distance scan
        // in UpdateParkedList.
        int parked = AirshipHQManager.GetParkedCount(eid);
        _countLabel.Value(BuildCountText(parked, AirshipHQManager.MAX_PARKING_SLOTS));
    }

    private void UpdateFuelValues(int eid)
    {
        // When there is no fuel state for this entity, all rows keep their current display.
        AirshipHQManager.HqFuelState? state = AirshipHQManager.GetFuelState(eid);
        if (state == null) return;

        foreach (FuelRow row in _fuelRows)
        {
            ProductBuffer? buf = null;
            // 500 stays as the capacity when there is no buffer or its capacity cannot be read.
            int capacity = 500;
            // Rows with any other key get no buffer and show a quantity of 0.
            if (row.Key == "Diesel")
            {
                buf = state.Diesel;
            }
            else if (row.Key == "Hydrogen")
            {
                buf = state.Hydrogen;
            }

            // Try to get capacity from buffer
            if (buf != null)
            {
                try
                {
                    // Capacity is read from the non-public m_capacity field by reflection; if the
                    // field is absent or the read throws, the 500 fallback remains.
                    FieldInfo? capField = buf.GetType().GetField("m_capacity", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (capField != null)
                    {
                        Quantity cq = (Quantity)capField.GetValue(buf);
                        capacity = cq.Value;
                    }
                }
                catch { /* ignore */ }
            }

            int qty = buf != null ? buf.Quantity.Value : 0;
            // Only a changed quantity triggers a redraw; a capacity change with the same quantity
            // leaves the row as it is.
            if (qty == row.LastQty) continue;

            row.LastQty = qty;
            // Integer percent, clamped to 0..100: qty 125 with capacity 500 gives 12500/500 = 25;
            // qty 3 gives 300/500 = 0 after truncation. A capacity of 0 gives 0.
            int pct = capacity > 0 ? UnityEngine.Mathf.Clamp(qty * 100 / capacity, 0, 100) : 0;
            row.Bar.Value(pct.Percent());
            // The key includes the quantity, so each distinct value gets its own localized-string
            // key.
            row.QtyLabel.Value(LocalizationManager.CreateAlreadyLocalizedStr(
                "AIRSHIP_FUEL_" + row.Key + "_" + qty.ToString(), qty.ToString() + " / " + capacity.ToString()).AsFormatted);
            ApplyFuelBarGradient(row.Bar, pct);
        }
    }

    private void UpdateParkedList(int eid)
    {
        // Every truck is scanned. An airship counts as parked when its squared distance to the
        // helipad is under 25, i.e. within 5 tiles: an offset of (3,3) gives 18 and counts, while
        // (3,4) gives 25 and does not.
        var parked = new List<Truck>();
        try
        {
            foreach (Truck truck in m_entitiesManager.GetAllEntitiesOfType<Truck>())
            {
                if (!IsAirship(truck)) continue;
                Mafi.Tile2f pos2 = truck.Position2f;
                // The inspected entity is re-read for each truck, and trucks are skipped if there
                // is none.
                var inspEntity = (IStaticEntity?)base.Entity;
                if (inspEntity == null) continue;
                Mafi.Tile2f helipadPos = inspEntity.Position2f;
                float dx = pos2.X.ToFloat() - helipadPos.X.ToFloat();
                float dy = pos2.Y.ToFloat() - helipadPos.Y.ToFloat();
                float distSq = dx * dx + dy * dy;
                if (distSq < 25f)
                    parked.Add(truck);
            }
        }
        catch (Exception ex) { Log.Error("[MyAirshipMod] AirshipInspector.UpdateParkedList exception: " + ex.Message); }

        // Rows are reused: surplus rows are detached from the end, and missing ones are appended.
        // For example, 4 old rows and 2 airships removes indexes 3 then 2.
        int oldCount = _parkedRows.Count;
        int newCount = parked.Count;
        for (int i = oldCount - 1; i >= newCount; i--)
        {
            _parkedRows[i].Row.RootElement.RemoveFromHierarchy();
            _parkedRows.RemoveAt(i);
        }
        for (int i = oldCount; i < newCount; i++)
            _parkedRows.Add(CreateParkedRow());

        // Rows pair with airships by index, in the order GetAllEntitiesOfType returned them.
        for (int i = 0; i < newCount; i++)
            UpdateParkedRow(_parkedRows[i], parked[i]);
    }

    private ParkedRow CreateParkedRow()
    {
        // Every row's labels share the same fixed keys and start empty; UpdateParkedRow fills
        // them.
        var r = new ParkedRow();
        r.Row = new Row(new Px(4f));
        r.Row.AlignItemsCenter();
        r.Row.RootElement.style.marginTop = new StyleLength(2f);

        r.NameLabel = new Label(LocalizationManager.CreateAlreadyLocalizedStr("AIRSHIP_PARKED_NAME", "").AsFormatted);
        r.NameLabel.FontSize(12);
        r.NameLabel.MinWidth(new Px(80f));
        r.Row.Add(r.NameLabel);

        r.FuelBar = new Mafi.Unity.Ui.Library.ProgressBar();
        r.FuelBar.Value(0.Percent());
        r.FuelBar.RootElement.style.flexGrow = new StyleFloat(1f);
        // The Px value is cast to float, giving a bar 16 pixels tall.
        r.FuelBar.RootElement.style.height = new StyleLength((float)new Px(16f));
        r.Row.Add(r.FuelBar);

        r.FuelLabel = new Label(LocalizationManager.CreateAlreadyLocalizedStr("AIRSHIP_PARKED_FUEL", "").AsFormatted);
        r.FuelLabel.FontSize(12);
        r.FuelLabel.MinWidth(new Px(60f));
        r.FuelLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleRight);
        r.Row.Add(r.FuelLabel);

        r.StatusLabel = new Label(LocalizationManager.CreateAlreadyLocalizedStr("AIRSHIP_PARKED_STATUS", "").AsFormatted);
        r.StatusLabel.FontSize(12);
        r.StatusLabel.MinWidth(new Px(60f));
        r.StatusLabel.RootElement.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleRight);
        r.Row.Add(r.StatusLabel);

        // Rows are appended after the header, so _parkedPanel must already exist, which
        // BuildPanels ensures.
        _parkedPanel.RootElement.Add(r.Row.RootElement);
        return r;
    }

    // ── Helpers ────────────────────────────────────────────────────────
    private bool IsAirship(Truck truck)
    {
        // A truck counts as an airship only when its prototype id is one of the two airship ids; a
        // null prototype or an exception gives false.
        try
        {
            Mafi.Core.Entities.Dynamic.DynamicEntityProto? proto = truck.Prototype;
            return proto != null && (proto.Id == AirshipData.AirshipT1Id || proto.Id == AirshipData.AirshipHFFId);
        }
        catch { return false; }
    }

    /// <summary>
    /// Tries a public FuelTank property first, then a non-public m_fuelTank field; returns null if
    /// neither exists or reading throws.
    /// </summary>
    private object? GetFuelTank(Truck truck)
    {
        try
        {
            PropertyInfo? fuelTankProp = truck.GetType().GetProperty("FuelTank", BindingFlags.Public | BindingFlags.Instance);
            if (fuelTankProp != null) return fuelTankProp.GetValue(truck);
            FieldInfo? fuelTankField = truck.GetType().GetField("m_fuelTank", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fuelTankField != null) return fuelTankField.GetValue(truck);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// For parked 3, this gives the translated "Parked" followed by ": 3/" and MAX_PARKING_SLOTS.
    /// The key changes with the parked count.
    /// </summary>
    private LocStrFormatted BuildCountText(int parked, int max)
    {
        string translated = ModTranslation.Get("Parked");
        string text = translated + ": " + parked.ToString() + "/" + max.ToString();
        return LocalizationManager.CreateAlreadyLocalizedStr("AIRSHIP_COUNT_" + parked.ToString(), text).AsFormatted;
    }

    // Cached gradient textures keyed by color hash and fill
    private static readonly Dictionary<int, Texture2D> s_fuelGradientCache = new Dictionary<int, Texture2D>();

    // Fuel info for the 2 product types
    private sealed class FuelInfo
    {
        public string Key = null!;
        public ProductProto.ID ProductId;
    }

    /// <summary>
    /// List order sets the order of the fuel rows; each Key must match the checks in
    /// UpdateFuelValues.
    /// </summary>
    private static readonly List<FuelInfo> s_fuelInfos = new List<FuelInfo>
    {
        new FuelInfo { Key = "Diesel", ProductId = Mafi.Base.Ids.Products.Diesel },
        new FuelInfo { Key = "Hydrogen", ProductId = Mafi.Base.Ids.Products.Hydrogen },
    };

    // ── Reflection access to inner ProgressBar ──────────────────────────
    private static FieldInfo? s_innerBarField;

    /// <summary>
    /// The m_bar FieldInfo is cached after it is first found; while it is not found, the lookup
    /// repeats on each call. The inner component's background is replaced by a texture chosen for
    /// the fill percent.
    /// </summary>
    private static void ApplyFuelBarGradient(Mafi.Unity.Ui.Library.ProgressBar bar, int pct)
    {
        try
        {
            if (s_innerBarField == null)
            {
                s_innerBarField = typeof(Mafi.Unity.Ui.Library.ProgressBar).GetField("m_bar", BindingFlags.NonPublic | BindingFlags.Instance);
            }
            if (s_innerBarField != null)
            {
                object? barObj = s_innerBarField.GetValue(bar);
                if (barObj is UiComponent inner)
                {
                    // For example, pct 60 gives t = 0.6.
                    float t = UnityEngine.Mathf.Clamp01(pct / 100f);
                    Color mainColor = GetCrystalMainColor(t);
                    Texture2D tex = CreateCrystalTexture(mainColor, t);
                    inner.RootElement.style.backgroundImage = new StyleBackground(tex);
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Blends in three pieces: purple to blue up to 0.3, blue to cyan up to 0.7, then cyan to a
    /// brighter cyan. At t = 0.5, (0.5 - 0.3) * 2.5 = 0.5 lands halfway between blue and cyan,
    /// giving (0.125, 0.55, 0.825, 0.70).
    /// </summary>
    private static Color GetCrystalMainColor(float t)
    {
        Color blue = new Color(0.15f, 0.40f, 0.80f, 0.70f);
        Color cyan = new Color(0.10f, 0.70f, 0.85f, 0.70f);
        Color purple = new Color(0.50f, 0.30f, 0.90f, 0.70f);
        if (t <= 0.3f) return Color.Lerp(purple, blue, t * 3.33f);
        else if (t <= 0.7f) return Color.Lerp(blue, cyan, (t - 0.3f) * 2.5f);
        else return Color.Lerp(cyan, new Color(0.20f, 0.90f, 0.95f, 0.75f), (t - 0.7f) * 2.5f);
    }

    private static Texture2D CreateCrystalTexture(Color mainColor, float fillPercent)
    {
        // The key mixes the color hash with the fill scaled by 1000 (0.6 gives 600). From
        // ApplyFuelBarGradient both inputs depend only on pct, so at most 101 keys arise there.
        int key = mainColor.GetHashCode() ^ ((int)(fillPercent * 1000f));
        if (s_fuelGradientCache.TryGetValue(key, out Texture2D? cached)) return cached;

        // A small RGBA texture without mipmaps; Clamp keeps edge pixels from wrapping when it is
        // stretched.
        const int w = 32, h = 16;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;

        for (int y = 0; y < h; y++)
        {
            float ny = (float)y / (h - 1); // 0=bottom, 1=top
            for (int x = 0; x < w; x++)
            {
                float nx = (float)x / (w - 1);
                Color pixel = mainColor;

                // Edge fade: more transparent near the left and right edges
                float edgeFactor = System.Math.Min(x, w - 1 - x) / 4f;
                edgeFactor = System.Math.Min(edgeFactor, 1f);

                // Height gradient: brighter toward the bottom
                float heightBoost = (1f - ny) * 0.5f;
                // Inner glow in center
                float centerDist = System.Math.Abs(nx - 0.5f);
                float innerBoost = centerDist < 0.2f ? (0.2f - centerDist) * 5f : 0f;

                float brightness = System.Math.Min(heightBoost + innerBoost * 0.5f, 0.4f);
                float alpha = mainColor.a * (0.6f + edgeFactor * 0.4f);

                // Each channel is capped at 0.95 so added brightness never reaches full white.
                pixel.r = System.Math.Min(mainColor.r + brightness, 0.95f);
                pixel.g = System.Math.Min(mainColor.g + brightness, 0.95f);
                pixel.b = System.Math.Min(mainColor.b + brightness, 0.95f);
                pixel.a = alpha;

                tex.SetPixel(x, y, pixel);
            }
        }
        // Apply uploads the SetPixel changes; without it, the texture would not show them.
        tex.Apply();
        s_fuelGradientCache[key] = tex;
        return tex;
    }

    /// <summary>
    /// Returns early once both managers are set. Otherwise, it tries the base class's m_resolver
    /// Resolve(Type), then the m_context object's ProtosDb and EntitiesManager properties. Every
    /// failure is ignored, so either field may stay null.
    /// </summary>
    private void InitManagers()
    {
        if (m_entitiesManager != null && m_protosDb != null) return;

        // Try 1: Resolver pattern (m_resolver field)
        try
        {
            FieldInfo? resolverField = typeof(BaseInspector<Storage>).GetField("m_resolver", BindingFlags.Instance | BindingFlags.NonPublic);
            if (resolverField != null)
            {
                object? resolver = resolverField.GetValue(this);
                if (resolver != null)
                {
                    Type rType = resolver.GetType();
                    MethodInfo? resolve = rType.GetMethod("Resolve", new Type[] { typeof(Type) });
                    // If this Invoke throws, the next line is skipped; the m_context attempts
                    // below can still fill both fields.
                    if (resolve != null) m_entitiesManager = (IEntitiesManager)resolve.Invoke(resolver, new object[] { typeof(IEntitiesManager) })!;
                    if (resolve != null) m_protosDb = (ProtosDb)resolve.Invoke(resolver, new object[] { typeof(ProtosDb) })!;
                }
            }
        }
        catch { }

        // Try 2: Context property (m_context field) for ProtosDb
        if (m_protosDb == null)
        {
            try
            {
                FieldInfo? contextField = typeof(BaseInspector<Storage>).GetField("m_context", BindingFlags.Instance | BindingFlags.NonPublic);
                if (contextField != null)
                {
                    object? ctx = contextField.GetValue(this);
                    if (ctx != null)
                    {
                        PropertyInfo? pdbProp = ctx.GetType().GetProperty("ProtosDb", BindingFlags.Public | BindingFlags.Instance);
                        if (pdbProp != null) m_protosDb = (ProtosDb?)pdbProp.GetValue(ctx);
                    }
                }
            }
            catch { }
        }

        // Try 3: Entity's EntitiesManager via BaseInspector
        if (m_entitiesManager == null)
        {
            try
            {
                FieldInfo? contextField = typeof(BaseInspector<Storage>).GetField("m_context", BindingFlags.Instance | BindingFlags.NonPublic);
                if (contextField != null)
                {
                    object? ctx = contextField.GetValue(this);
                    if (ctx != null)
                    {
                        PropertyInfo? emProp = ctx.GetType().GetProperty("EntitiesManager", BindingFlags.Public | BindingFlags.Instance);
                        if (emProp != null) m_entitiesManager = (IEntitiesManager?)emProp.GetValue(ctx);
                    }
                }
            }
            catch { }
        }
    }
}
