/*
 * Shows an inspect panel for one ejector entity. It has two toggle buttons that each flip one bit
 * of the switch mask held by BuildingLogic, and a text line that describes the resulting behavior.
 * Open stores the target, builds the UI once under UIGame, then refreshes and shows it, and Update
 * refreshes it every frame while it is visible. Refresh and both toggles read the mask fresh from
 * BuildingLogic, so the panel keeps no copy of the switch state.
 */
using System;
using PelleRex.Buildings.Buildings;
using PelleRex.Framework.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI;

// 超级电磁-火箭发射器的内联面板：两个开关，分别开/关
// - 发射太阳帆（飞碟）：按 120 个 / 分钟消耗仓储里的太阳帆
// - 发射运载火箭：按 60 个 / 分钟消耗仓储里的小型运载火箭
internal class EjectorPanel : MonoBehaviour, IInspectPanel
{
    private const float PanelWidth = 360f;
    private const float PanelHeight = 196f;
    private static readonly Color OnColor = new Color(0.20f, 0.42f, 0.32f, 0.98f);

    private GameObject root;
    private Text sailText;
    private Text rocketText;
    private Text stateText;
    private Image sailImg;
    private Image rocketImg;
    /// <summary>
    /// This is set before the try in Build, so a failed build is not retried: root stays null and
    /// every later Open returns at the root check.
    /// </summary>
    private bool built;

    private PlanetFactory factory;
    private int entityId;

    public bool Opened => root != null && root.activeSelf;

    public static EjectorPanel Ensure() => PanelScaffold.Ensure<EjectorPanel>("PelleRexEjectorPanel");

    public void Open(PlanetFactory f, int id)
    {
        factory = f;
        entityId = id;
        if (!built) Build();
        if (root == null) return;
        PanelScaffold.Open(root, Refresh);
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
        PanelScaffold.Update(root, Refresh);
    }

    private void Refresh()
    {
        if (sailText == null) return;
        // The target is checked on every refresh. A null factory or pool, an id outside
        // 1..Length-1, or a slot whose id no longer equals entityId closes the panel instead of
        // reading that slot.
        if (factory == null || entityId <= 0 || factory.entityPool == null || entityId >= factory.entityPool.Length
            || factory.entityPool[entityId].id != entityId)
        {
            Close();
            return;
        }
        var sw = BuildingLogic.GetEjectorSwitches(factory, entityId);
        var sailOn = (sw & BuildingLogic.EjectSail) != 0;
        var rocketOn = (sw & BuildingLogic.EjectRocket) != 0;

        sailText.text = sailOn ? "发射太阳帆：开" : "发射太阳帆：关";
        rocketText.text = rocketOn ? "发射运载火箭：开" : "发射运载火箭：关";
        if (sailImg != null) sailImg.color = sailOn ? OnColor : UiFactory.ButtonColor;
        if (rocketImg != null) rocketImg.color = rocketOn ? OnColor : UiFactory.ButtonColor;

        // There are four cases from the two bits: both off, only rocket, only sail, or both on.
        // This text only describes the mask and changes nothing.
        if (!sailOn && !rocketOn)
            stateText.text = "两项都关：发射器不消耗任何物品，仓储格照常接收送货。";
        else if (!sailOn)
            stateText.text = "只发射运载火箭；太阳帆留在仓储里（分拣器/物流机仍可拉走）。";
        else if (!rocketOn)
            stateText.text = "只发射太阳帆；小型运载火箭留在仓储里（分拣器/物流机仍可拉走）。";
        else
            stateText.text = "两项都开：按 120 帆/分、60 火箭/分的节奏消耗仓储里的太阳帆与火箭。";
    }

    private void ToggleSail()
    {
        if (factory == null || entityId <= 0) return;
        var sw = BuildingLogic.GetEjectorSwitches(factory, entityId);
        // XOR flips only the sail bit and keeps the rocket bit, so a mask with both bits set
        // becomes EjectRocket alone. Refresh then redraws at once instead of waiting for the next
        // Update.
        sw ^= BuildingLogic.EjectSail;
        BuildingLogic.SetEjectorSwitches(factory, entityId, sw);
        Refresh();
    }

    private void ToggleRocket()
    {
        if (factory == null || entityId <= 0) return;
        var sw = BuildingLogic.GetEjectorSwitches(factory, entityId);
        sw ^= BuildingLogic.EjectRocket;
        BuildingLogic.SetEjectorSwitches(factory, entityId, sw);
        Refresh();
    }

    private void Build()
    {
        built = true;
        try
        {
            var uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (uiGame == null)
            {
                Plugin.Log.LogWarning("[EasyBuildings] UIGame 尚未创建，无法构建发射器面板");
                return;
            }

            // 统一外壳。
            var frame = PanelScaffold.BuildFrame(uiGame.transform, "PelleRexEjectorPanelBody", "超级电磁-火箭发射器",
                PanelWidth, PanelHeight, 240f, Close);
            root = frame.Root;

            sailText = UiFactory.MakeButton("SailToggle", root.transform, 14f, -48f, PanelWidth - 28f, 32f, "发射太阳帆：开", ToggleSail);
            // MakeButton returns the label Text. The Image on its parent is what Refresh tints
            // with OnColor or the default button color.
            sailImg = sailText.transform.parent.GetComponent<Image>();

            rocketText = UiFactory.MakeButton("RocketToggle", root.transform, 14f, -90f, PanelWidth - 28f, 32f, "发射运载火箭：开", ToggleRocket);
            rocketImg = rocketText.transform.parent.GetComponent<Image>();

            // The rows sit 42 units apart (-48, -90, -132) and are PanelWidth - 28 = 332 wide,
            // which leaves a 14-unit margin on each side.
            stateText = UiFactory.MakeText("State", root.transform, 14f, -132f, PanelWidth - 28f, 54f, 12, TextAnchor.UpperLeft);
            stateText.color = UiFactory.HintColor;
            stateText.text = "";

            root.SetActive(false);
            Plugin.Log.LogInfo("[EasyBuildings] 发射器面板已创建（font=" + (UiFactory.DefaultFont != null) + "）");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[EasyBuildings] 构建发射器面板失败：" + e);
            if (root != null) Destroy(root);
            root = null;
        }
    }
}
