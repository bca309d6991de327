/*
 * A single MonoBehaviour, created once under UIGame by Ensure, that shows and edits the settings
 * of one super turret or space defense station. Open records the factory and entity id and builds
 * the UI on first use. It then calls ApplyMode to resize and relayout for the building kind before
 * loading values from BuildingLogic. Slider and toggle handlers read the config, change one field
 * and write it back through BuildingLogic. While the body is shown, Update rebuilds the status
 * text every frame, and RefreshState closes the panel once the entity is no longer valid.
 */
using System;
using PelleRex.Buildings.Buildings;
using PelleRex.Framework.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI {
    /// <summary>
    /// 超级炮台 / 防卫站的信息面板。
    /// </summary>
    internal class TurretWindow : MonoBehaviour {
        private static readonly Color HintColor = new Color(0.65f, 0.72f, 0.78f, 1f);

        // 炮台与防卫站的面板尺寸不同（防卫站多一个太空目标开关）。
        private const float PanelWidth       = 430f;
        private const float TurretPanelHeight = 292f;
        private const float DefensePanelHeight = 322f;

        /// <summary>
        /// Set by Ensure and returned to every later caller.
        /// </summary>
        public static TurretWindow Instance { get; private set; }

        /// <summary>
        /// Tracks the body object, which Build parents to UIGame separately from this component's
        /// object. It is false before Build, after a failed Build and after Close.
        /// </summary>
        public bool Opened => root != null && root.activeSelf;

        /// <summary>
        /// Returns null until UIRoot and its uiGame exist, so callers must handle null.
        /// </summary>
        public static TurretWindow Ensure() {
            if (Instance != null) return Instance;
            if (UIRoot.instance == null || UIRoot.instance.uiGame == null) return null;
            var go = new GameObject("PelleRexTurretWindow");
            go.transform.SetParent(UIRoot.instance.uiGame.transform, false);
            // 两个建筑共用这一个组件实例
            Instance = go.AddComponent<TurretWindow>();
            return Instance;
        }

        // ---------------- 面板 ----------------

        private GameObject root;
        private RectTransform rootRt;
        private Text titleText;

        private Text rangeLabel;
        private Text rangeValue;
        private RectTransform sliderRt;
        private Slider rangeSlider;

        private RectTransform relayRt;
        private Text relayText;
        private RectTransform spaceRt;
        private Text spaceText;
        private Text hintText;
        private Text stateText;
        /// <summary>
        /// Set at the very start of Build, so a failed build is never retried; root then stays null
        /// and Open returns early.
        /// </summary>
        private bool built;

        // 已打开的是哪个建筑
        private PlanetFactory factory;
        private int entityId;
        /// <summary>
        /// Kind of the open building, set by ApplyMode. The handlers use it to pick the turret or
        /// the defense config.
        /// </summary>
        private bool defense;

        /// <summary>检视到炮台或防卫站时打开面板。</summary>
        public void Open(PlanetFactory f, int id) {
            factory = f;
            entityId = id;
            if (!built) Build();
            if (root == null) return;

            // The kind is checked on every Open, so going straight from a turret to a station
            // reuses the same panel with the other layout.
            bool isDefense = BuildingLogic.IsDefenseStation(f, id);
            ApplyMode(isDefense);

            if (isDefense) {
                var ds = BuildingLogic.GetDefenseConfig(f, id);
                if (rangeValue != null) {
                    // Stations show fixed range and splash values instead of a slider value.
                    rangeValue.text = 15f.ToString("0.0") + " AU / 溅射 "
                                      + 1f.ToString("0.0") + " AU";
                }
                RefreshToggles(ds.AttackRelay, ds.AttackSpace);
            } else {
                var tc = BuildingLogic.GetTurretConfig(f, id);
                // SetValueWithoutNotify keeps OnRangeChanged from firing and writing the loaded
                // value back as a change.
                if (rangeSlider != null) rangeSlider.SetValueWithoutNotify(tc.RangeAU);
                if (rangeValue != null) rangeValue.text = tc.RangeAU.ToString("0.0") + " AU";
                // Turrets pass false for space because their space button is hidden.
                RefreshToggles(tc.AttackRelay, false);
            }
            // State is filled before showing, so the panel never appears for one frame with stale
            // or empty text; RefreshState may also close it when the entity is invalid, and then it
            // stays hidden.
            RefreshState();
            if (entityId <= 0) return;
            root.SetActive(true);
            // 打开时置于最前
            UiFocus.BringToFront(root);
        }

        /// <summary>
        /// Clearing factory and entityId makes every handler and RefreshState do nothing until the
        /// next Open.
        /// </summary>
        public void Close() {
            factory = null;
            entityId = 0;
            if (root != null) root.SetActive(false);
        }

        /// <summary>
        /// Runs every frame on this component's object, but does work only while the body is shown.
        /// </summary>
        private void Update() {
            if (!Opened) return;
            RefreshState();
            // 点击面板视为聚焦
            UiFocus.Poll(root);
        }

        // ---------------- 界面构建 ----------------

        private void Build() {
            built = true;
            try {
                // 挂到 UIGame 下
                UIGame game = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                // Returning here leaves root null, and because built is already true this instance
                // never shows a panel.
                if (game == null) { Plugin.Log.LogWarning("[EasyBuildings] UIGame 尚未创建，无法构建炮台面板"); return; }

                UiFactory.EnsureFont();

                // Where the panel ends up on screen is set by the anchors, pivot and
                // anchoredPosition that follow, not by the values given to Place.
                rootRt = UiFactory.Place(UiFactory.NewRect("PelleRexTurretWindowBody", game.transform, PanelWidth, TurretPanelHeight),
                                         365f, 146f, PanelWidth, TurretPanelHeight);
                // 锚在屏幕左侧中部
                rootRt.anchorMin = rootRt.anchorMax = new Vector2(0f, 0.5f);
                rootRt.pivot = new Vector2(0f, 0.5f);
                rootRt.anchoredPosition = new Vector2(8f, 0f);
                root = rootRt.gameObject;

                var image = root.AddComponent<Image>();
                image.raycastTarget = true;
                image.sprite = null;
                image.color = UiFactory.PanelColor;

                titleText = UiFactory.MakeText("Title", root.transform, 14f, -10f, 300f, 26f, 18, TextAnchor.MiddleLeft);
                titleText.text = "超级炮台";
                // 拖标题改变位置
                titleText.raycastTarget = true;
                titleText.gameObject.AddComponent<UiDrag>().target = rootRt;

                // The close button calls Close directly, which also drops the stored building.
                UiFactory.MakeButton("Close", root.transform, 346f, -10f, 70f, 26f, "关闭", Close);

                rangeLabel = UiFactory.MakeText("RangeLabel", root.transform, 14f, -48f, 140f, 20f, 14, TextAnchor.MiddleLeft);
                rangeLabel.text = "攻击范围";
                rangeValue = UiFactory.MakeText("RangeValue", root.transform, 220f, -48f, 196f, 20f, 14, TextAnchor.MiddleRight);
                rangeValue.text = 3f.ToString("0.0") + " AU";

                rangeSlider = UiFactory.MakeSlider(root.transform, "RangeSlider", 14f, -74f, 402f, 20f,
                                                   0f, 15f, false, 3f, OnRangeChanged);
                sliderRt = (RectTransform)rangeSlider.transform;

                // 两个开关同排并列放（先放进去再切模式才不会闪一下摆位）
                relayText = UiFactory.MakeButton("RelayToggle", root.transform, 14f, -108f, 190f, 28f, "中继器：关", ToggleRelay);
                // The Text returned by MakeButton has the button's rect as its parent. That rect
                // is kept so ApplyMode can move the whole button.
                relayRt = (RectTransform)relayText.transform.parent;
                spaceText = UiFactory.MakeButton("SpaceToggle", root.transform, 226f, -108f, 190f, 28f, "太空目标：关", ToggleSpace);
                spaceRt = (RectTransform)spaceText.transform.parent;

                hintText = UiFactory.MakeText("Hint", root.transform, 14f, -144f, 402f, 18f, 12, TextAnchor.MiddleLeft);
                hintText.color = HintColor;
                hintText.text = "默认只打地面敌人；打开开关才会攻击黑雾中继器。";

                stateText = UiFactory.MakeText("State", root.transform, 14f, -168f, 402f, 110f, 12, TextAnchor.UpperLeft);
                stateText.horizontalOverflow = HorizontalWrapMode.Wrap;
                stateText.verticalOverflow = VerticalWrapMode.Overflow;
                stateText.text = "";

                // The body starts hidden, and only Open shows it.
                root.SetActive(false);
                Plugin.Log.LogInfo("[EasyBuildings] 炮台面板已创建（font=" + (UiFactory.DefaultFont != null) + "）");
            } catch (Exception ex) {
                Plugin.Log.LogError("[EasyBuildings] 构建炮台面板失败：" + ex);
                // On any error the partly built body is destroyed and root cleared, so Opened
                // stays false.
                if (root != null) Destroy(root);
                root = null;
            }
        }

        // ---------------- 模式切换 ----------------

        private void ApplyMode(bool isDefense) {
            defense = isDefense;

            if (rootRt != null) {
                // Stations get the taller of the two panel heights to fit the extra button.
                rootRt.sizeDelta = new Vector2(PanelWidth, isDefense ? DefensePanelHeight : TurretPanelHeight);
            }
            if (titleText != null) titleText.text = isDefense ? "太空超级防卫站" : "超级炮台";

            // 防卫站射程固定，不显示滑块
            if (sliderRt != null) sliderRt.gameObject.SetActive(!isDefense);
            if (rangeLabel != null) rangeLabel.text = "攻击范围";
            // Without the slider the value text widens to the left: x 110 with width 306 instead
            // of x 220 with width 196, and both end at 416.
            if (rangeValue != null) UiFactory.Pos(rangeValue.rectTransform, isDefense ? 110f : 220f, -48f, isDefense ? 306f : 196f, 20f);

            // 防卫站把两个开关换成一排并列
            if (relayRt != null) UiFactory.Pos(relayRt, 14f, isDefense ? -84f : -108f, isDefense ? 190f : 402f, 28f);
            if (spaceRt != null) {
                spaceRt.gameObject.SetActive(isDefense);
                // The space button always gets the station position and is simply hidden for
                // turrets.
                UiFactory.Pos(spaceRt, 226f, -84f, 190f, 28f);
            }

            if (hintText != null) {
                UiFactory.Pos(hintText.rectTransform, 14f, isDefense ? -120f : -144f, 402f, 18f);
                hintText.text = isDefense
                    ? "关闭「太空目标」后不再轮询本星系黑雾；两项都关时停止工作。"
                    : "默认只打地面敌人；打开开关才会攻击黑雾中继器。";
            }
            // Stations move the status text up and give it a taller box, 168 instead of 110.
            if (stateText != null) UiFactory.Pos(stateText.rectTransform, 14f, isDefense ? -144f : -168f, 402f, isDefense ? 168f : 110f);
        }

        // ---------------- 交互 ----------------

        private void OnRangeChanged(float v) {
            // Ignored for stations and after Close. Each move writes the full turret config back
            // and updates the label.
            if (factory == null || entityId <= 0 || defense) return;
            var c = BuildingLogic.GetTurretConfig(factory, entityId);
            c.RangeAU = v;
            BuildingLogic.SetTurretConfig(factory, entityId, c);
            if (rangeValue != null) rangeValue.text = v.ToString("0.0") + " AU";
        }

        /// <summary>
        /// Each toggle reads the config for the current kind, flips one field and writes it back.
        /// The labels and status are then redrawn from the written values.
        /// </summary>
        private void ToggleRelay() {
            if (factory == null || entityId <= 0) return;
            if (defense) {
                var c = BuildingLogic.GetDefenseConfig(factory, entityId);
                c.AttackRelay = !c.AttackRelay;
                BuildingLogic.SetDefenseConfig(factory, entityId, c);
                RefreshToggles(c.AttackRelay, c.AttackSpace);
            } else {
                var c = BuildingLogic.GetTurretConfig(factory, entityId);
                c.AttackRelay = !c.AttackRelay;
                BuildingLogic.SetTurretConfig(factory, entityId, c);
                RefreshToggles(c.AttackRelay, false);
            }
            RefreshState();
        }

        private void ToggleSpace() {
            // Only stations have a space target toggle.
            if (factory == null || entityId <= 0 || !defense) return;
            var c = BuildingLogic.GetDefenseConfig(factory, entityId);
            c.AttackSpace = !c.AttackSpace;
            BuildingLogic.SetDefenseConfig(factory, entityId, c);
            RefreshToggles(c.AttackRelay, c.AttackSpace);
            RefreshState();
        }

        private void RefreshToggles(bool relay, bool space) {
            if (relayText != null) relayText.text = relay ? "中继器：开" : "中继器：关";
            if (spaceText != null) spaceText.text = space ? "太空目标：开" : "太空目标：关";
        }

        private void RefreshState() {
            if (stateText == null) return;
            // The panel closes when the factory, its planet or its entity pool is gone, or when
            // the entity slot no longer holds this id, for example after the building is removed.
            if (factory == null || entityId <= 0 || factory.planet == null || factory.entityPool == null
                || entityId >= factory.entityPool.Length || factory.entityPool[entityId].id != entityId) {
                Close();
                return;
            }
            var entity = factory.entityPool[entityId];

            string grid = "电网：未连接";
            var pSys = factory.powerSystem;
            // The grid text stays "not connected" unless the consumer slot and its network index
            // are both valid.
            if (pSys != null && entity.powerConId > 0 && entity.powerConId < pSys.consumerPool.Length) {
                ref var consumer = ref pSys.consumerPool[entity.powerConId];
                if (consumer.id == entity.powerConId && consumer.networkId > 0
                    && consumer.networkId < pSys.networkServes.Length) {
                    float sr = pSys.networkServes[consumer.networkId];
                    // Multiplying requiredEnergy by 60 and dividing by 1000 gives the kW figure,
                    // so 50000 becomes 3000 kW.
                    float need = consumer.requiredEnergy * 60f / 1000f; // kW
                    // Network service is shown as a percentage, so 0.85 becomes 85%.
                    grid = string.Format("电网：{0:0}% 供电，当前需求 {1:0} kW", sr * 100f, need);
                }
            }

            var history = GameMain.history;
            if (defense) {
                var ds = BuildingLogic.GetDefenseConfig(factory, entityId);
                // 科技会随研究变化，所以实时算
                float escale = history != null ? Math.Max(1f, history.energyDamageScale) : 1f;
                float cdScale = history != null ? Math.Max(1f, history.combatShipDamageRatio) : 1f;
                // Damage per hit is 25000 times both factors, each at least 1, rounded to the
                // nearest whole number; factors 1.2 and 1.5 give 45000.
                int dmgPer = (int)(25000d * escale * cdScale + 0.5);
                string mode;
                // The mode text follows the two switches: both off, relay only, or space targets
                // on.
                if (!ds.AttackRelay && !ds.AttackSpace) mode = "已停用（两项开关都关）";
                else if (!ds.AttackSpace) mode = "只打中继器（不轮询星系黑雾）";
                else mode = "轮询本星系黑雾；空闲超过 3 秒后每 5 分钟检查一次";
                // Argument 10 is the base 25000, shown inside the formula next to the two factors.
                stateText.text = string.Format(
                    "{0}\n{1}\n每 {2:0.##} 秒锁定 {3:0} AU 内最近的太空目标，对它和 {4:0.##} AU 内的所有太空敌人/敌方建筑\n造成 {5} 点能量伤害（{10} × 能量 {6:0.##} × 战舰 {7:0.##}）。\n运行 {8:0} MW，待机 {9:0} MW。",
                    grid, mode,
                    5f,
                    15f,
                    1f,
                    dmgPer, escale, cdScale,
                    30f,
                    2f,
                    25000);
            } else {
                var tc = BuildingLogic.GetTurretConfig(factory, entityId);
                // Range beyond 1 AU adds power in whole AU, rounded up. A 3.5 AU range gives 2.5
                // extra, which rounds up to 3 and adds 3 MW to the 3 MW base for 6 MW shown.
                float extra = Math.Max(0f, tc.RangeAU - 1f);
                long extraW = extra > 0f
                    ? (long)Math.Ceiling(extra) * 1000000L
                    : 0;
                stateText.text = string.Format(
                    "{0}\n运行 {1:0} MW（含超距附加 {2:0} MW），待机 {3:0} kW；超过 1 AU 后每 AU 额外 1 MW。\n每 {4:0.##} 秒造成 {5} 点爆炸伤害（享受爆炸 + 能量科技加成），落点 {6:0} m 内全额伤害。\n只攻击地面敌人与黑雾中继器；太空单位请用「{7}」。\n连续 3 秒检测不到目标后，检测间隔降到 1 分钟一次。",
                    grid,
                    3f + extraW / 1e6f, extraW / 1e6f,
                    100f,
                    0.25f,
                    500,
                    75f,
                    "太空超级防卫站");
            }
        }
    }
}
