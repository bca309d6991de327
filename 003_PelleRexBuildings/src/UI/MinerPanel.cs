/*
 * Shows an inspect panel for one miner entity. A slider writes a whole-number rate percentage
 * through BuildingLogic, a label echoes the value, and a state line shows the resulting run power.
 * Open stores the target, builds the UI once, loads the current rate into the slider without
 * firing its callback, then refreshes and shows the panel. Update keeps refreshing the state line
 * while it is visible. The rate itself lives in BuildingLogic, which the slider callback writes
 * and RefreshState reads directly.
 */
using System;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Protos;
using PelleRex.Framework.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI;

// 超级采矿机的内联面板：调节采集功率（50% ~ 300%，默认 100%）。
// 运行功耗 = 标准 × 功率%，待机功耗显示为 120 kW。
internal class MinerPanel : MonoBehaviour, IInspectPanel
{
    private const float PanelWidth = 320f;
    private const float PanelHeight = 158f;

    private GameObject root;
    private Slider rateSlider;
    private Text rateValue;
    private Text stateText;
    private bool built;

    private PlanetFactory factory;
    private int entityId;

    public bool Opened => root != null && root.activeSelf;

    public static MinerPanel Ensure() => PanelScaffold.Ensure<MinerPanel>("PelleRexMinerPanel");

    public void Open(PlanetFactory f, int id)
    {
        factory = f;
        entityId = id;
        if (!built) Build();
        if (root == null) return;
        // 读当前功率
        var cur = BuildingLogic.GetMinerRate(f, id);
        // SetValueWithoutNotify keeps OnRateChanged from firing, so opening the panel never writes
        // the rate back.
        if (rateSlider != null) rateSlider.SetValueWithoutNotify(cur);
        if (rateValue != null) rateValue.text = cur + "%";
        PanelScaffold.Open(root, RefreshState);
    }

    public void Close()
    {
        factory = null;
        entityId = 0;
        // 注意：别碰 UIGame.OnPlayerInspecteeChange——
        // 从 Patch_InspectPanelRouter 的 Postfix 反调用会无限递归。
        PanelScaffold.Close(root);
    }

    private void Update()
    {
        PanelScaffold.Update(root, RefreshState);
    }

    private void Build()
    {
        // This is marked before the try, so a failed build is not retried and later Open calls
        // return at the root check.
        built = true;
        try
        {
            var uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (uiGame == null)
            {
                Plugin.Log.LogWarning("[EasyBuildings] UIGame 尚未创建，无法构建采矿机面板");
                return;
            }
            UiFactory.EnsureFont();

            // 统一外壳。
            var frame = PanelScaffold.BuildFrame(uiGame.transform, "PelleRexMinerPanelBody", "超级采矿机",
                PanelWidth, PanelHeight, 180f, Close);
            root = frame.Root;

            // 标题区（滑块左标、右数字）
            var leftLab = UiFactory.MakeText("RateLabel", root.transform, 14f, -48f, 120f, 20f, 14, TextAnchor.MiddleLeft);
            leftLab.text = "采集功率";
            // An x of 160 plus a width of 320 - 28 - 160 + 14 = 146 puts the right edge at 306,
            // the same right edge as the slider (14 + 292).
            rateValue = UiFactory.MakeText("RateValue", root.transform, 160f, -48f, PanelWidth - 28f - 160f + 14f, 20f, 14, TextAnchor.MiddleRight);
            rateValue.text = ProtoInjector.MinerDefaultRate + "%";

            // 滑块
            rateSlider = UiFactory.MakeSlider(root.transform, "RateSlider", 14f, -74f,
                PanelWidth - 28f, 20f, ProtoInjector.MinerMinRate, ProtoInjector.MinerMaxRate, true, ProtoInjector.MinerDefaultRate,
                OnRateChanged);

            // 提示文字 + 状态行
            var hint = UiFactory.MakeText("Hint", root.transform, 14f, -100f, PanelWidth - 28f, 18f, 12, TextAnchor.MiddleLeft);
            hint.color = UiFactory.HintColor;
            hint.text = "50% ~ 300%，线性影响采集速度与运行功耗。";

            stateText = UiFactory.MakeText("State", root.transform, 14f, -122f, PanelWidth - 28f, 30f, 12, TextAnchor.UpperLeft);
            stateText.horizontalOverflow = HorizontalWrapMode.Wrap;
            stateText.verticalOverflow = VerticalWrapMode.Overflow;
            stateText.text = "";

            root.SetActive(false);
            Plugin.Log.LogInfo("[EasyBuildings] 采矿机面板已创建（font=" + (UiFactory.DefaultFont != null) + "）");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[EasyBuildings] 构建采矿机面板失败：" + e);
            if (root != null) Destroy(root);
            root = null;
        }
    }

    private void OnRateChanged(float v)
    {
        if (factory == null || entityId <= 0) return;
        // The slider is whole-number, and rounding still guards the int conversion. With no target
        // set, as after Close, the change is ignored.
        int rate = Mathf.RoundToInt(v);
        BuildingLogic.SetMinerRate(factory, entityId, rate);
        if (rateValue != null) rateValue.text = rate + "%";
    }

    // 状态行：按当前功率算一次「运行功耗 MW + 采集速度」，让玩家能立刻看到效果。
    private void RefreshState()
    {
        if (stateText == null) return;
        // An id out of range, or a slot that now holds a different entity, closes the panel before
        // any rate is read.
        if (factory == null || entityId <= 0 || factory.entityPool == null || entityId >= factory.entityPool.Length
            || factory.entityPool[entityId].id != entityId)
        {
            Close();
            return;
        }
        // Power scales linearly with rate: a rate of 150 gives 1.5 × MinerWorkEnergy, divided by
        // 1e6 for megawatts and shown with at most one decimal. The standby figure is a fixed
        // literal.
        int rate = BuildingLogic.GetMinerRate(factory, entityId);
        // 运行功耗（MW）：标准 12 MW × 功率%
        double mw = ProtoInjector.MinerWorkEnergy * rate / 100f / 1e6f;
        stateText.text = $"运行功耗 {mw:0.#} MW，待机 {120f:0.#} kW；采集速度 {rate}%。";
    }
}
