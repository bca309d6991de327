/*
 * One MonoBehaviour panel serves both the super turret and the space defense station. Open stores
 * the factory and entity id and builds the widgets on first use. ApplyMode then re-lays out the
 * shared widgets for the current mode, and the stored config is loaded into them. The slider and
 * buttons each read the config through BuildingLogic, flip or set one field and write it back, so
 * the panel keeps only factory, entityId and the mode flag. Update hands RefreshState to
 * PanelScaffold. RefreshState closes the panel once the entity is gone, and otherwise rewrites the
 * power and damage text.
 */
using System;
using PelleRex.Framework.Items;
using PelleRex.Framework.UI;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Protos;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI
{
    /// <summary>
    /// Inspector panel for the super turret and the space defense station. The turret gets an
    /// attack-range slider (0 - 15 AU; each AU beyond the first adds 1 MW) and a toggle for
    /// attacking black-fog relays, which is off by default. The defense station gets toggles for
    /// relays and space targets.
    /// </summary>
    internal sealed class TurretWindow : MonoBehaviour, IInspectPanel
    {
        /// <summary>
        /// Stays null after a failed Build. In that case Opened is false and Open returns early.
        /// </summary>
        private GameObject? root;
        private Text? titleText, rangeValue, relayText, spaceText, hintText, stateText, rangeLabel;
        private RectTransform? rootRt, sliderRt, relayRt, spaceRt;
        private Slider? rangeSlider;
        /// <summary>
        /// Set at the very start of Build, so a failed build is never retried.
        /// </summary>
        private bool built;
        private PlanetFactory? factory;
        private int entityId;
        /// <summary>
        /// The mode last applied by ApplyMode. OnRangeChanged and ToggleSpace use it to ignore
        /// input that does not belong to the current mode.
        /// </summary>
        private bool defense;

        private const float PanelWidth = 430f;
        private const float TurretPanelHeight = 292f;
        /// <summary>
        /// The frame is built at the turret height, and ApplyMode switches between these two
        /// heights.
        /// </summary>
        private const float DefensePanelHeight = 322f;

        private static readonly Color HintColor = new Color(0.65f, 0.72f, 0.78f, 1f);

        public bool Opened => root != null && root.activeSelf;

        public static TurretWindow Ensure() => PanelScaffold.Ensure<TurretWindow>("PelleRexTurretWindow");

        public void Open(PlanetFactory f, int id)
        {
            factory = f; entityId = id;
            if (!built) Build();
            if (root == null) return;
            // ApplyMode must run before the config is loaded, because it sets defense, which the
            // next line reads.
            ApplyMode(BuildingLogic.IsDefenseStation(f, id));
            if (defense)
            {
                var cfg = BuildingLogic.GetDefenseConfig(f, id);
                // The defense station has a fixed range, so only a fixed text is shown and the
                // slider stays hidden.
                if (rangeValue != null) rangeValue.text = "15.0 AU / 溅射 1.0 AU";
                RefreshToggles(cfg.AttackRelay, cfg.AttackSpace);
            }
            else
            {
                var cfg = BuildingLogic.GetTurretConfig(f, id);
                // Setting the value without notify keeps the load from calling OnRangeChanged and
                // writing the config back.
                if (rangeSlider != null) rangeSlider.SetValueWithoutNotify(cfg.RangeAU);
                if (rangeValue != null) rangeValue.text = cfg.RangeAU.ToString("0.0") + " AU";
                RefreshToggles(cfg.AttackRelay, false);
            }
            PanelScaffold.Open(root!, RefreshState);
        }

        public void Close()
        {
            // Clearing the target makes every handler and RefreshState do nothing until the next
            // Open.
            factory = null; entityId = 0;
            PanelScaffold.Close(root);
        }

        private void Update() => PanelScaffold.Update(root, RefreshState);

        private void Build()
        {
            built = true;
            try
            {
                var ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (ui == null) { Plugin.Log.LogWarning("[EasyBuildings] UIGame 尚未创建，无法构建炮台面板"); return; }

                // The frame starts with the turret title and height. ApplyMode later adjusts both
                // for the defense station.
                var frame = PanelScaffold.BuildFrame(ui.transform, "PelleRexTurretWindowBody",
                    "超级炮台",
                    PanelWidth, TurretPanelHeight, 300f, Close);
                root = frame.Root; rootRt = frame.Rect; titleText = frame.Title;

                rangeLabel = UiFactory.MakeText("RangeLabel", root.transform, 14f, -48f, 140f, 20f, 14, TextAnchor.MiddleLeft);
                rangeLabel.text = "攻击范围";
                rangeValue = UiFactory.MakeText("RangeValue", root.transform, 220f, -48f, 196f, 20f, 14, TextAnchor.MiddleRight);
                rangeValue.text = ProtoInjector.TurretDefaultRangeAU.ToString("0.0") + " AU";

                rangeSlider = UiFactory.MakeSlider(root.transform, "RangeSlider",
                    14f, -74f, PanelWidth - 28f, 20f, 0f, ProtoInjector.TurretMaxRangeAU,
                    wholeNumbers: false, value: ProtoInjector.TurretDefaultRangeAU, onChange: OnRangeChanged);
                sliderRt = (RectTransform)rangeSlider.transform;

                relayText = UiFactory.MakeButton("RelayToggle", root.transform, 14f, -108f, 190f, 28f, "中继器：关", ToggleRelay);
                // MakeButton returns the label Text. Its parent is the button rect that ApplyMode
                // moves and resizes.
                relayRt = (RectTransform)relayText.transform.parent;
                spaceText = UiFactory.MakeButton("SpaceToggle", root.transform, 226f, -108f, 190f, 28f, "太空目标：关", ToggleSpace);
                spaceRt = (RectTransform)spaceText.transform.parent;

                hintText = UiFactory.MakeText("Hint", root.transform, 14f, -144f, PanelWidth - 28f, 18f, 12, TextAnchor.MiddleLeft);
                hintText.color = HintColor;
                hintText.text = "默认只打地面敌人；打开开关才会攻击黑雾中继器。";

                stateText = UiFactory.MakeText("State", root.transform, 14f, -168f, PanelWidth - 28f, 110f, 12, TextAnchor.UpperLeft);
                stateText.horizontalOverflow = HorizontalWrapMode.Wrap;
                stateText.verticalOverflow = VerticalWrapMode.Overflow;
                stateText.text = "";

                // Hidden until Open shows it through PanelScaffold.
                root.SetActive(false);
                Plugin.Log.LogInfo("[EasyBuildings] 炮台面板已创建（font=" + (UiFactory.DefaultFont != null) + "）");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[EasyBuildings] 构建炮台面板失败：" + ex);
                // Removes a half-built frame. Root stays null so later Opens do nothing.
                if (root != null) Destroy(root);
                root = null;
            }
        }

        private void ApplyMode(bool isDefense)
        {
            defense = isDefense;
            if (rootRt != null) rootRt.sizeDelta = new Vector2(PanelWidth, isDefense ? DefensePanelHeight : TurretPanelHeight);
            if (titleText != null) titleText.text = isDefense ? "太空超级防卫站" : "超级炮台";
            if (sliderRt != null) sliderRt.gameObject.SetActive(!isDefense);
            if (rangeLabel != null) rangeLabel.text = "攻击范围";
            if (rangeValue != null) UiFactory.Pos(rangeValue.rectTransform, isDefense ? 110f : 220f, -48f,
                isDefense ? PanelWidth - 124f : 196f, 20f);
            // On the turret the space toggle is hidden, so the relay button spans the full width.
            // In defense mode it takes the left half.
            if (relayRt != null) UiFactory.Pos(relayRt, 14f, isDefense ? -84f : -108f,
                isDefense ? 190f : PanelWidth - 28f, 28f);
            if (spaceRt != null)
            {
                spaceRt.gameObject.SetActive(isDefense);
                UiFactory.Pos(spaceRt, 226f, -84f, 190f, 28f);
            }
            if (hintText != null)
            {
                UiFactory.Pos(hintText.rectTransform, 14f, isDefense ? -120f : -144f, PanelWidth - 28f, 18f);
                hintText.text = isDefense ? "关闭「太空目标」后不再轮询本星系黑雾；两项都关时停止工作。"
                    : "默认只打地面敌人；打开开关才会攻击黑雾中继器。";
            }
            // In defense mode the state text starts higher and is taller to fit the longer damage
            // description.
            if (stateText != null) UiFactory.Pos(stateText.rectTransform, 14f, isDefense ? -144f : -168f,
                PanelWidth - 28f, isDefense ? 168f : 110f);
        }

        private void OnRangeChanged(float v)
        {
            // In defense mode the hidden slider's changes are ignored.
            if (factory == null || entityId <= 0 || defense) return;
            var cfg = BuildingLogic.GetTurretConfig(factory, entityId);
            cfg.RangeAU = v;
            // The new range is stored only through SetTurretConfig. The label shows it to one
            // decimal.
            BuildingLogic.SetTurretConfig(factory, entityId, cfg);
            if (rangeValue != null) rangeValue.text = v.ToString("0.0") + " AU";
        }

        private void ToggleRelay()
        {
            if (factory == null || entityId <= 0) return;
            if (defense)
            {
                var cfg = BuildingLogic.GetDefenseConfig(factory, entityId);
                cfg.AttackRelay = !cfg.AttackRelay;
                BuildingLogic.SetDefenseConfig(factory, entityId, cfg);
                RefreshToggles(cfg.AttackRelay, cfg.AttackSpace);
            }
            else
            {
                var cfg = BuildingLogic.GetTurretConfig(factory, entityId);
                cfg.AttackRelay = !cfg.AttackRelay;
                BuildingLogic.SetTurretConfig(factory, entityId, cfg);
                RefreshToggles(cfg.AttackRelay, false);
            }
            // Refreshes the state text at once instead of waiting for the next update.
            RefreshState();
        }

        private void ToggleSpace()
        {
            // The space toggle only applies to the defense station.
            if (factory == null || entityId <= 0 || !defense) return;
            var cfg = BuildingLogic.GetDefenseConfig(factory, entityId);
            cfg.AttackSpace = !cfg.AttackSpace;
            BuildingLogic.SetDefenseConfig(factory, entityId, cfg);
            RefreshToggles(cfg.AttackRelay, cfg.AttackSpace);
            RefreshState();
        }

        private void RefreshToggles(bool relay, bool space)
        {
            if (relayText != null) relayText.text = relay ? "中继器：开" : "中继器：关";
            if (spaceText != null) spaceText.text = space ? "太空目标：开" : "太空目标：关";
        }

        private void RefreshState()
        {
            if (stateText == null) return;
            // If the entity is gone or its slot now holds another entity (id mismatch), the panel
            // closes itself.
            if (factory == null || entityId <= 0 || factory.planet == null ||
                factory.entityPool == null || entityId >= factory.entityPool.Length || factory.entityPool[entityId].id != entityId)
            { Close(); return; }

            ref var entity = ref factory.entityPool[entityId];
            string power = "电网：未连接";
            // Power text appears only when the entity is served and working. Otherwise it reads as
            // unconnected.
            if (PowerConsumer.TryGetServed(factory, ref entity, out var share, requireWorking: true))
            {
                // The required energy is multiplied by 60 and divided by 1000 for the kW figure.
                // For example, 50000 becomes 3000 kW.
                float demandKw = PowerConsumer.RequiredEnergy(factory, ref entity, true) * 60f / 1000f;
                power = $"电网：{share * 100f:0}% 供电，当前需求 {demandKw:0} kW";
            }

            var history = GameMain.history;
            if (defense)
            {
                var cfg = BuildingLogic.GetDefenseConfig(factory, entityId);
                // Both scales are clamped to at least 1, so the shown damage never drops below
                // 25000. With energy 1.5 and combat 1.2, damage is 25000 × 1.8 = 45000.
                float energyScale = history != null ? Math.Max(1.0f, history.energyDamageScale) : 1f;
                float combatScale = history != null ? Math.Max(1.0f, history.combatShipDamageRatio) : 1f;
                int damage = (int)(25000d * energyScale * combatScale + 0.5);
                // Space on polls the system. Relay alone only attacks relays. Both off means the
                // station is stopped.
                string targets = cfg.AttackRelay || cfg.AttackSpace
                    ? (cfg.AttackSpace ? "轮询本星系黑雾；空闲超过 3 秒后每 5 分钟检查一次" : "只打中继器（不轮询星系黑雾）")
                    : "已停用（两项开关都关）";
                stateText.text = $"{power}\n{targets}\n" +
                    "每 5 秒锁定 15 AU 内最近的太空目标，对它和 1 AU 内的所有太空敌人/敌方建筑\n" +
                    $"造成 {damage} 点能量伤害（25000 × 能量 {energyScale:0.##} × 战舰 {combatScale:0.##}）。\n" +
                    "运行 30 MW，待机 2 MW。";
                return;
            }

            var turretCfg = BuildingLogic.GetTurretConfig(factory, entityId);
            // Range beyond the free range is rounded up to whole AU before pricing. With a free
            // range of 1 AU and 2.3 AU set, 1.3 becomes 2 × TurretExtraEnergyPerAU watts.
            float extraMw = System.Math.Max(0f, turretCfg.RangeAU - ProtoInjector.TurretFreeRangeAU);
            long extraWatts = extraMw > 0f ? (long)System.Math.Ceiling(extraMw) * ProtoInjector.TurretExtraEnergyPerAU : 0L;
            // The shown running power is a fixed 3 MW plus the surcharge, converted from watts to
            // MW.
            stateText.text = $"{power}\n" +
                $"运行 {3 + extraWatts / 1_000_000f:0} MW（含超距附加 {extraWatts / 1_000_000f:0} MW），待机 100 kW；超过 1 AU 后每 AU 额外 1 MW。\n" +
                "每 0.25 秒造成 500 点爆炸伤害（享受爆炸 + 能量科技加成），落点 75 m 内全额伤害。\n" +
                "只攻击地面敌人与黑雾中继器；太空单位请用「太空超级防卫站」。\n" +
                "连续 3 秒检测不到目标后，检测间隔降到 1 分钟一次。";
        }
    }
}
