/*
 * Adds a small side panel for switching an inspected ejector's two launch options, sail and
 * rocket, which are stored as bits 1 and 2 of one switch value. A Harmony postfix on
 * UIGame.OnPlayerInspecteeChange creates the single panel on demand. It opens the panel for an
 * ejector entity and closes it otherwise. Widgets are built once on the first Open and afterwards
 * only hidden and shown. While shown, Update re-reads the switches every frame and closes the
 * panel when the stored id no longer names a live entity.
 */
using BepInEx.Logging;
using PelleRex.Buildings.Buildings;
using PelleRex.Framework.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI;

/// <summary>
/// 超级电磁-火箭发射器的设置面板。
///
/// 和采矿机面板一样，这是个极小的侧挂面板：挂在 UIGame 容器上、
/// 跟随检查目标自动显示/隐藏、标题栏可拖拽。
/// 由 <see cref="Patch_EjectorInspectWindow"/> 在 UIGame.OnPlayerInspecteeChange 中
/// 按需切换显示。
///
/// 它只负责切太阳帆 / 小火箭两个开关。
/// </summary>
internal class EjectorPanel : MonoBehaviour
{
    /// <summary>状态说明的提示色（低亮度辅助色）。</summary>
    private static readonly Color HintColor = new(0.65f, 0.72f, 0.78f, 1f);

    /// <summary>开：偏向绿色，让哪项生效一眼可辨。</summary>
    private static readonly Color OnColor = new(0.2f, 0.42f, 0.32f, 0.98f);

    /// <summary>
    /// 静态实例：由 <see cref="Patch_EjectorInspectWindow"/>
    /// 在检查页切换时保证唯一、按需创建；本类不参与任何补丁。
    /// </summary>
    public static EjectorPanel? Instance { get; private set; }

    /// <summary>
    /// The last row, the state text at y -132 with height 54, ends at -186, which leaves 10 units
    /// inside the 196 height.
    /// </summary>
    private const float PanelWidth = 360f;
    private const float PanelHeight = 196f;

    /// <summary>根节点；Open 时构建、激活，Close 时只隐藏（面板复用）。</summary>
    private GameObject? root;
    /// <summary>
    /// Build fills these references and Refresh rewrites them; sailImg and rocketImg are the button
    /// backgrounds whose color marks on or off.
    /// </summary>
    private Text? sailText;
    private Text? rocketText;
    private Text? stateText;
    private Image? sailImg;
    private Image? rocketImg;
    /// <summary>面板是否已构建；构建失败也算已尝试，不再重试。</summary>
    private bool built;

    /// <summary>当前正在编辑的发射器（供按钮回调使用）。</summary>
    private PlanetFactory? factory;
    /// <summary>
    /// Index into factory.entityPool; 0 means no target, and Refresh and the toggles treat any
    /// value at or below 0 as having none.
    /// </summary>
    private int entityId;

    // ------------------------------------------------------------------
    // Lifecycle hook: create the overlay host on UIGame's MonoBehaviour.
    // ------------------------------------------------------------------

    /// <summary>由 Patch_EjectorInspectWindow 在检查页切换时调用，按需创建唯一实例。</summary>
    public static EjectorPanel? Ensure()
    {
        if (Instance != null) return Instance;

        // UIGame 尚未创建时无处挂载，等下次检查页切换再试。
        if (UIRoot.instance == null || UIRoot.instance.uiGame == null) return null;

        var go = new GameObject("PelleRexEjectorPanel");
        go.transform.SetParent(UIRoot.instance.uiGame.transform, false);
        Instance = go.AddComponent<EjectorPanel>();
        return Instance;
    }

    /// <summary>面板当前是否显示（供 Patch_EjectorInspectWindow 判断是否该关闭面板）。</summary>
    public bool Opened => root != null && root.activeSelf;

    /// <summary>
    /// 打开面板；首次打开时构建。
    /// 构建失败则什么也不做。
    /// </summary>
    public void Open(PlanetFactory f, int id)
    {
        factory = f;
        entityId = id;
        // Build sets built before trying, so it runs at most once; after a failure root stays null
        // and every later Open returns here.
        if (!built) Build();
        if (root == null) return; // Build() 失败，UI 会静默失效

        // Refresh fills labels and colors before the panel becomes visible, so a live target shows
        // its real state, not the placeholder texts from Build.
        Refresh();
        root.SetActive(true);
        UiFocus.BringToFront(root);
    }

    /// <summary>
    /// 关闭并解除引用；不销毁根节点，仅隐藏以便下次复用。
    /// </summary>
    public void Close()
    {
        // With the target cleared, toggle clicks and Refresh return early until the next Open.
        factory = null;
        entityId = 0;
        if (root != null) root.SetActive(false);
    }

    private void Update()
    {
        if (!Opened) return;
        // Refresh doubles as the liveness check and may call Close, which hides root before Poll
        // runs.
        Refresh();

        if (root != null)
            UiFocus.Poll(root);
    }

    /// <summary>从工厂读回当前开关状态到两行文案；每 Update 一次（只是几次位运算）。</summary>
    private void Refresh()
    {
        if (sailText == null) return;
        // 和采矿机面板一样：绑在建筑上的 UI 必须用同一个安全门卡住，否则实体槽
        // 复用或被拆后会返回上一栋发射器的开关。
        if (factory == null || entityId <= 0 ||
            factory.entityPool == null || entityId >= factory.entityPool.Length ||
            factory.entityPool[entityId].id != entityId)
        {
            Close();
            return;
        }

        // Example: a value of 2 gives sailOn false and rocketOn true, so the sail button reads 关
        // in the plain button color and the state line says only rockets launch.
        int sw = BuildingLogic.GetEjectorSwitches(factory, entityId);
        bool sailOn = (sw & 1) != 0;
        bool rocketOn = (sw & 2) != 0;

        // 按钮文字写清当前状态，按钮色同样标明（开=绿、关=平铺）。
        sailText.text = sailOn ? "发射太阳帆：开" : "发射太阳帆：关";
        rocketText.text = rocketOn ? "发射运载火箭：开" : "发射运载火箭：关";
        if (sailImg != null) sailImg.color = sailOn ? OnColor : UiFactory.ButtonColor;
        if (rocketImg != null) rocketImg.color = rocketOn ? OnColor : UiFactory.ButtonColor;

        // 给一句后果说明，防止玩家误解"关掉之后发射是会慢下来还是会停下来"。
        if (!sailOn && !rocketOn)
            stateText.text = "两项都关：发射器不消耗任何物品，仓储格照常接收送货。";
        else if (!sailOn)
            stateText.text = "只发射运载火箭；太阳帆留在仓储里（分拣器/物流机仍可拉走）。";
        else if (!rocketOn)
            stateText.text = "只发射太阳帆；小型运载火箭留在仓储里（分拣器/物流机仍可拉走）。";
        else
            stateText.text = "两项都开：按 120 帆/分、60 火箭/分的节奏消耗仓储里的太阳帆与火箭。";
    }

    /// <summary>
    /// Flips bit 1 and repaints at once instead of waiting for the next Update; from 3 (both on) it
    /// writes 2, rocket only.
    /// </summary>
    private void ToggleSail()
    {
        if (factory == null || entityId <= 0) return;
        int v = BuildingLogic.GetEjectorSwitches(factory, entityId);
        v ^= 1;       // XOR 翻转位
        BuildingLogic.SetEjectorSwitches(factory, entityId, v);
        Refresh();
    }

    /// <summary>
    /// Same as ToggleSail but for bit 2: from 3 it writes 1, sail only, and from 0 it writes 2.
    /// </summary>
    private void ToggleRocket()
    {
        if (factory == null || entityId <= 0) return;
        int v = BuildingLogic.GetEjectorSwitches(factory, entityId);
        v ^= 2;
        BuildingLogic.SetEjectorSwitches(factory, entityId, v);
        Refresh();
    }

    // ------------------------------------------------------------------
    // UI construction — anchored to the left edge of UIGame, vertically centered.
    // ------------------------------------------------------------------

    /// <summary>
    /// 构建面板。结构与采矿机面板一致：
    /// 锚定 UIGame 下、有拖拽把手、纯色底。
    /// </summary>
    private void Build()
    {
        // Set before anything can fail, so an exception or a missing UIGame still counts as the
        // one attempt.
        built = true;
        try
        {
            var uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (uiGame == null)
            {
                Plugin.Log.LogWarning("[EasyBuildings] UIGame 尚未创建，无法构建发射器面板");
                return;
            }

            UiFactory.EnsureFont();

            // root：锚到屏幕左缘中间、有拖拽把手的自绘面板。
            var body = new GameObject("PelleRexEjectorPanelBody",
                typeof(RectTransform), typeof(Image));
            // The body hangs on UIGame itself, not on this component's host object. It is anchored
            // and pivoted at the left-edge middle and offset 8 units right, so it sits vertically
            // centered at the screen's left.
            var rt = (RectTransform)body.transform;
            rt.SetParent(uiGame.transform, false);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(8f, 0f);
            rt.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            root = body;

            // 只靠 color 不设 Sprite：Image 会用纯白纹理拉伸填满，
            // 不依赖图集/字体是否成功加载。
            var bodyImg = body.GetComponent<Image>();
            bodyImg.raycastTarget = true;
            bodyImg.color = UiFactory.PanelColor;
            bodyImg.sprite = null;

            // 标题栏：做成拖拽把手，面板本体跟着鼠标走。
            var title = UiFactory.MakeText("Title", root.transform, 14f, -10f, 240f, 26f, 18, TextAnchor.MiddleLeft);
            title.text = "超级电磁-火箭发射器";
            title.raycastTarget = true;
            title.gameObject.AddComponent<UiDrag>().target = rt;

            // This only hides the panel; the next inspect of an ejector opens it again.
            UiFactory.MakeButton("Close", root.transform, 276f, -10f, 70f, 26f, "关闭", Close);

            // 两个开关：按钮文字与按钮色写当前状态（Refresh 里切）。
            sailText = UiFactory.MakeButton("SailToggle", root.transform, 14f, -48f, 332f, 32f,
                "发射太阳帆：开", ToggleSail);
            // The background Image is taken from the parent of the returned label so that Refresh
            // can recolor the whole button.
            sailImg = sailText.transform.parent.GetComponent<Image>();

            rocketText = UiFactory.MakeButton("RocketToggle", root.transform, 14f, -90f, 332f, 32f,
                "发射运载火箭：开", ToggleRocket);
            rocketImg = rocketText.transform.parent.GetComponent<Image>();

            stateText = UiFactory.MakeText("State", root.transform, 14f, -132f, 332f, 54f, 12, TextAnchor.UpperLeft);
            stateText.color = HintColor;
            stateText.text = "";

            root.SetActive(false);
            Plugin.Log.LogInfo($"[EasyBuildings] 发射器面板已创建（font={UiFactory.DefaultFont != null}）");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("[EasyBuildings] 构建发射器面板失败：" + e);
            // A partly built panel is destroyed, and clearing root makes it count as absent, so
            // Opened stays false and Open never shows it.
            if (root != null) Destroy(root);
            root = null;
        }
    }
}

/// <summary>
/// 在原生检查页显示/隐藏 EjectorPanel。和 Patch_MinerInspectWindow 同理，
/// 这里选后置补丁 OnPlayerInspecteeChange（而非只补 _OnOpen()），
/// 这样之后每次切换检查目标都能跟上。
/// </summary>
[HarmonyPatch(typeof(UIGame), "OnPlayerInspecteeChange")]
internal static class Patch_EjectorInspectWindow
{
    /// <summary>
    /// Runs after every change of the inspected object; objId is used as an entity id only when
    /// objType is Entity and the player has a current factory.
    /// </summary>
    private static void Postfix(UIGame __instance, EObjectType objType, int objId)
    {
        try
        {
            var panel = EjectorPanel.Ensure();
            if (panel == null) return; // UIRoot/UIGame 尚未创建，下次检查页再尝试

            var player = GameMain.mainPlayer;
            var factory = player?.factory;

            // 检查的是发射器时打开面板，其余情况关闭；
            // 目标失效时由 EjectorPanel.Update() 里的存活检查负责强关。
            if (objType == EObjectType.Entity && factory != null &&
                BuildingLogic.IsEjector(factory, objId))
            {
                panel.Open(factory, objId);
            }
            else if (panel.Opened)
            {
                // Close is called only while the panel is shown, so unrelated inspects leave an
                // already hidden panel untouched.
                panel.Close();
            }
        }
        catch (System.Exception e)
        {
            // Failures are logged as a warning and swallowed, so they do not reach the game's
            // inspect handling.
            Plugin.Log.LogWarning("[EasyBuildings] 发射器面板切换失败：" + e);
        }
    }
}
