using BepInEx.Logging;
using PelleRex.Buildings.Buildings;
using PelleRex.Framework.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI;

/// <summary>
/// The mining-rate control panel for the 超级采矿机.
///
/// A very small side panel: hosted on the UIGame container, follows the inspect target's
/// open/close state, and has a drag handle.
/// Toggled by <see cref="Patch_MinerInspectWindow"/> from
/// UIGame.OnPlayerInspecteeChange; it doesn't replace the native UI.
/// </summary>
internal class MinerPanel : MonoBehaviour
{
    public static MinerPanel? Instance { get; private set; }

    private const float PanelWidth = 320f;
    private const float PanelHeight = 158f;

    private static readonly Color HintColor = new(0.65f, 0.72f, 0.78f, 1f);

    private GameObject? root;
    private Slider? rateSlider;
    private Text? rateValue;
    private Text? stateText;
    private bool built;
    private PlanetFactory? factory;
    private int entityId;

    // ------------------------------------------------------------------
    // Lifecycle hook
    // ------------------------------------------------------------------

    /// <summary>Called by the inspect patch; creates the UIGame-bound panel on demand.</summary>
    public static MinerPanel? Ensure()
    {
        if (Instance != null) return Instance;

        // Nothing to attach to until UIGame exists.
        if (UIRoot.instance == null || UIRoot.instance.uiGame == null) return null;

        var go = new GameObject("PelleRexMinerPanel");
        go.transform.SetParent(UIRoot.instance.uiGame.transform, false);
        Instance = go.AddComponent<MinerPanel>();
        return Instance;
    }

    /// <summary>Whether the panel is currently shown.</summary>
    public bool Opened => root != null && root.activeSelf;

    /// <summary>
    /// Open the panel for the given miner; builds it on first use.
    /// If building fails -> do nothing.
    /// </summary>
    public void Open(PlanetFactory f, int id)
    {
        factory = f;
        entityId = id;
        if (!built) Build();
        if (root == null) return; // Build() failed, so no UI is shown.

        // Read the current setting first.
        int rate = BuildingLogic.GetMinerRate(f, id);
        // SetValueWithoutNotify avoids firing OnRateChanged, which would write the value just read
        // back to the miner.
        if (rateSlider != null) rateSlider.SetValueWithoutNotify(rate);
        if (rateValue != null) rateValue.text = rate + "%";
        // RefreshState may close the panel straight away if the id is already stale;
        // root.SetActive(true) below would then reopen it with cleared references, and the next
        // Update closes it again.
        RefreshState();
        root.SetActive(true);
        UiFocus.BringToFront(root);
    }

    /// <summary>Close the panel and clear references; keep the root for reuse.</summary>
    public void Close()
    {
        factory = null;
        entityId = 0;
        if (root != null) root.SetActive(false);
    }

    private void Update()
    {
        if (!Opened) return;
        RefreshState();

        if (root != null)
            UiFocus.Poll(root);
    }

    // ------------------------------------------------------------------
    // UI construction — anchored to the left edge of UIGame, vertically centered.
    // ------------------------------------------------------------------

    private void Build()
    {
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

            // Match EjectorPanel layout: a vertically centered panel at the left edge.
            var body = new GameObject("PelleRexMinerPanelBody",
                typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)body.transform;
            rt.SetParent(uiGame.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(8f, 0f);
            rt.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            root = body;

            // Flat colored panel without a sprite.
            var bodyImg = body.GetComponent<Image>();
            bodyImg.raycastTarget = true;
            bodyImg.sprite = null;
            bodyImg.color = UiFactory.PanelColor;

            // The title is the drag handle.
            var title = UiFactory.MakeText("Title", root.transform, 14f, -10f, 180f, 26f, 18, TextAnchor.MiddleLeft);
            title.text = "超级采矿机";
            title.raycastTarget = true;
            // Use PelleRex.Framework.UI's UiDrag.
            title.gameObject.AddComponent<UiDrag>().target = rt;

            // Close button on the right of the title row (no hide button).
            UiFactory.MakeButton("Close", root.transform, 236f, -10f, 70f, 26f, "关闭", Close);

            // Miner's own rate control (50% ~ 300%). Ejectors have a separate toggle panel.
            UiFactory.MakeText("RateLabel", root.transform, 14f, -48f, 120f, 20f, 14, TextAnchor.MiddleLeft).text = "采集功率";

            rateValue = UiFactory.MakeText("RateValue", root.transform, 160f, -48f, 146f, 20f,
                14, TextAnchor.MiddleRight);
            // Placeholder that matches the slider default; Open overwrites it with the miner's
            // stored rate.
            rateValue.text = 100 + "%";

            // The range is 50 to 300 with whole numbers, default 100, so OnRateChanged always
            // receives integral values within that range.
            rateSlider = UiFactory.MakeSlider(root.transform, "RateSlider", 14f, -74f, 292f, 20f,
                50f, 300f, wholeNumbers: true,
                100f, OnRateChanged);

            // One-line effect hint.
            var hint = UiFactory.MakeText("Hint", root.transform, 14f, -100f, 292f, 18f, 12, TextAnchor.MiddleLeft);
            hint.color = HintColor;
            hint.text = "50% ~ 300%，线性影响采集速度与运行功耗。";

            // Current run power and idle power.
            stateText = UiFactory.MakeText("State", root.transform, 14f, -122f, 292f, 30f, 12, TextAnchor.UpperLeft);
            stateText.horizontalOverflow = HorizontalWrapMode.Wrap;
            stateText.verticalOverflow = VerticalWrapMode.Overflow;
            stateText.text = "";

            root.SetActive(false);
            Plugin.Log.LogInfo($"[EasyBuildings] 采矿机面板已创建（font={UiFactory.DefaultFont != null}）");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("[EasyBuildings] 构建采矿机面板失败：" + e);
            if (root != null) Destroy(root);
            root = null;
        }
    }

    /// <summary>
    /// Fires on every drag step. It writes straight to the miner without the entity-lives check,
    /// and depends on Update closing the panel on a stale id.
    /// </summary>
    private void OnRateChanged(float v)
    {
        if (factory == null || entityId <= 0) return;
        // Rounding guards against float error even with whole-number slider steps.
        int rate = Mathf.RoundToInt(v);
        BuildingLogic.SetMinerRate(factory, entityId, rate);
        if (rateValue != null) rateValue.text = rate + "%";
    }

    /// <summary>
    /// Show the current run power, idle power and mining speed in one line. Shortage itself is shown by the
    /// native power UI, so no extra shortage flag is tracked here.
    /// </summary>
    private void RefreshState()
    {
        // Null only if Build failed before the state text was created.
        if (stateText == null) return;
        // RefreshState is also the check that the target still lives:
        // same id, different entity (save switch / pool reuse) -> close directly instead of displaying it.
        // entityPool.Length can be less than nextEntityId while a factory loads.
        if (factory == null || entityId <= 0 ||
            factory.entityPool == null || entityId >= factory.entityPool.Length ||
            factory.entityPool[entityId].id != entityId)
        {
            Close();
            return;
        }
        int rate = BuildingLogic.GetMinerRate(factory, entityId);
        // Run power scales linearly from 12 MW at 100%: a rate of 50 gives 6 MW and 300 gives 36
        // MW.
        double power = 12_000_000L * rate / 100f / 1_000_000f; // MW
        // The idle figure is a fixed constant and does not vary with the rate.
        stateText.text = $"运行功耗 {power:0.#} MW，待机 {120f:0.#} kW；采集速度 {rate}%。";
    }
}

/// <summary>
/// Patch that toggles MinerPanel when the inspect target changes.
/// We post-patch OnPlayerInspecteeChange, not just _OnOpen(), so later re-opens or
/// target switches are followed too.
/// </summary>
[HarmonyPatch(typeof(UIGame), "OnPlayerInspecteeChange")]
internal static class Patch_MinerInspectWindow
{
    private static void Postfix(UIGame __instance, EObjectType objType, int objId)
    {
        try
        {
            var panel = MinerPanel.Ensure();
            // Ensure returns null until UIGame exists, so the first inspects before that point are
            // skipped without a panel.
            if (panel == null) return; // UIRoot/UIGame not created yet; try at the next inspect.

            var player = GameMain.mainPlayer;
            var factory = player?.factory;

            // Open for an inspected miner, otherwise close.
            // A target that disappears later is caught by the panel's own lived check.
            if (objType == EObjectType.Entity && factory != null &&
                BuildingLogic.IsMiner(factory, objId))
            {
                panel.Open(factory, objId);
            }
            else if (panel.Opened)
            {
                panel.Close();
            }
        }
        catch (System.Exception e)
        {
            // Do not throw into the game's UI path.
            Plugin.Log.LogWarning("[EasyBuildings] 采矿机面板切换失败：" + e);
        }
    }
}
