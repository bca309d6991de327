/*
 * Inspect panel for a blackbox building: the player picks a target product, switches logistics and
 * work on or off, loads or unloads machines in a slot, and browses a scrollable list of the
 * target's recipe chain. In that list each intermediate can cycle its recipe or be marked raw.
 * Ensure creates the single instance under the game UI, and Open binds it to a factory and entity
 * and builds the widgets once. Update then calls Refresh every frame while the body is active.
 * Refresh reads all state back through BuildingLogic and rebuilds the list whenever the stored
 * target differs from lastTarget. Handlers write through BuildingLogic and then refresh or
 * rebuild, so the panel holds no copy of settings besides lastTarget and the fold flag.
 */
using System;
using System.Collections.Generic;
using PelleRex.Buildings.Buildings;
using PelleRex.Buildings.Protos;
using PelleRex.Framework.Items;
using PelleRex.Framework.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI;

/// <summary>超级黑箱超市 — 面板里排产物 + 管住超大制造台，配方让程序去想。</summary>
internal class BlackboxPanel : MonoBehaviour, IInspectPanel
{
    // 面板要比树长，定宽得装得下一整条配方链
    private const float PanelWidth = 620f, PanelHeight = 352f, RecipeHeight = 620f, RowHeight = 38f;
    /// <summary>
    /// ViewTop 374 plus ViewHeight 228 puts the bottom of the list viewport at 602, inside the
    /// expanded RecipeHeight of 620. The folded PanelHeight of 352 cuts off everything placed below
    /// the fold button.
    /// </summary>
    private const float ViewTop = 374f, ViewHeight = 228f;

    /// <summary>
    /// Body of the panel. It is null until Build succeeds and is set back to null if Build throws,
    /// so most methods test it before touching widgets.
    /// </summary>
    private GameObject root;
    private Text targetText;
    private Text recipeText, stateText, machineText, progressText, logiText, workText;
    private Image progressFill;
    /// <summary>
    /// Rect of the progress fill. SetProgress sets its width directly to barWidth times the ratio.
    /// </summary>
    private RectTransform progressFillRt;
    private GameObject foldBox;
    /// <summary>
    /// Scroll content that holds the recipe rows. Its height is set after each rebuild so the
    /// ScrollRect knows how far it can scroll.
    /// </summary>
    private RectTransform content;
    private float barWidth;
    /// <summary>
    /// Every row and info object made by RebuildList, kept so the next rebuild can destroy them.
    /// </summary>
    private readonly List<GameObject> rows = new();
    /// <summary>
    /// Set at the very start of Build, so a failed build is never retried; Open then finds root
    /// null and returns.
    /// </summary>
    private bool built;
    /// <summary>
    /// Whether the recipe section is shown. It is read by ApplyHeight, flipped by ToggleFold and
    /// forced on when a new target appears.
    /// </summary>
    private bool expanded;
    /// <summary>
    /// Starts at 0, the same value as no target, so opening a building with no target does not
    /// force the section open.
    /// </summary>
    private int lastTarget;   // 换了目标就自动把配方示意展开一次

    /// <summary>
    /// Set only by Ensure.
    /// </summary>
    public static BlackboxPanel Instance { get; private set; }
    /// <summary>
    /// True only while the body exists and is active. Update relies on this to stop refreshing once
    /// the panel is closed.
    /// </summary>
    public bool Opened => root != null && root.activeSelf;

    /// <summary>
    /// Returns the existing instance, or creates a host object under the game UI and attaches the
    /// panel. It returns null while the game UI is not there yet, so callers must check the result.
    /// Widgets are built later, on the first Open.
    /// </summary>
    public static BlackboxPanel Ensure()
    {
        if (Instance != null)
        {
            return Instance;
        }
        if (UIRoot.instance == null || UIRoot.instance.uiGame == null)
        {
            return null;
        }
        var go = new GameObject("PelleRexBlackboxPanel");
        go.transform.SetParent(UIRoot.instance.uiGame.transform, false);
        var panel = go.AddComponent<BlackboxPanel>();
        Instance = panel;
        return panel;
    }

    /// <summary>
    /// Binds the panel to one entity. Build runs at most once; after that, a null root means the
    /// build failed and the call does nothing.
    /// </summary>
    public void Open(PlanetFactory f, int id)
    {
        factory = f;
        entityId = id;
        if (!built)
        {
            Build();
        }
        if (root == null)
        {
            return;
        }
        // This must be compared before Refresh, because Refresh overwrites lastTarget with the
        // current target and rebuilds the list. With the same target, Refresh would keep the rows
        // of the building shown before, so they are rebuilt here.
        if (lastTarget != BuildingLogic.GetBlackboxTarget(f, id))
        {
            expanded = true;   // 换了目标默认展开，看清这次排的是啥
        }
        else
        {
            RebuildList();
        }
        // Refresh sets lastTarget and rebuilds the list when the target changed. ApplyHeight then
        // sizes the body to the fold state before it is shown.
        Refresh();
        ApplyHeight();
        root.SetActive(true);
        UiFocus.BringToFront(root);
    }

    /// <summary>
    /// Clears the binding before hiding, so any handler fired afterwards sees factory null and
    /// returns early. lastTarget is kept, so reopening compares against the last target shown.
    /// </summary>
    public void Close()
    {
        factory = null;
        entityId = 0;
        if (root != null)
        {
            root.SetActive(false);
        }
    }

    /// <summary>
    /// While open, this refreshes from building state every frame so progress and machine counts
    /// stay live.
    /// </summary>
    private void Update()
    {
        if (!Opened)
        {
            return;
        }
        Refresh();
        UiFocus.Poll(root);   // 开着还点别处 → 收起
    }

    /// <summary>
    /// Building the panel is bound to. Open sets it, Close clears it, and every handler checks it
    /// before use.
    /// </summary>
    private PlanetFactory factory;
    private int entityId;

    #region UI

    /// <summary>
    /// Creates all widgets in one pass. The body is anchored to the left edge of the game UI and
    /// centred vertically, and each child is placed by left and top offsets. Any exception destroys
    /// the partly built body and leaves root null. Because built is already true, the panel then
    /// stays unusable.
    /// </summary>
    private void Build()
    {
        built = true;
        try
        {
            var parent = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (parent == null)
            {
                Plugin.Log.LogWarning("[EasyBuildings] UIGame 尚未创建，无法构建黑箱超市面板");
                return;
            }
            UiFactory.EnsureFont();

            root = new GameObject("PelleRexBlackboxPanelBody", typeof(RectTransform), typeof(Image));
            var rootRt = (RectTransform)root.transform;
            rootRt.SetParent(parent.transform, false);
            rootRt.anchorMin = rootRt.anchorMax = new Vector2(0, 0.5f);
            rootRt.pivot = new Vector2(0, 0.5f);
            rootRt.anchoredPosition = new Vector2(8f, 0f);
            rootRt.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            var img = root.GetComponent<Image>();
            img.raycastTarget = true;
            img.color = UiFactory.PanelColor;
            img.sprite = null;

            var title = UiFactory.MakeText("Title", root.transform, 14f, -10f, 240f, 26f, 18, TextAnchor.MiddleLeft);
            title.text = "超级黑箱超市";
            title.raycastTarget = true;
            // Dragging the title moves the whole body.
            title.gameObject.AddComponent<UiDrag>().target = rootRt;

            UiFactory.MakeButton("Close", root.transform, PanelWidth - 84f, -10f, 70f, 26f, "关闭", Close);

            // 目标行：选产物 + 整条链的开关 + 手动重排
            UiFactory.MakeButton("Pick", root.transform, 14f, -44f, 110f, 28f, "选择产物", OnPickClick);
            // These buttons return their label Text. SetToggle later recolours the parent Image of
            // that Text, which is why the Texts are kept.
            logiText = UiFactory.MakeButton("Logistics", root.transform, 130f, -44f, 92f, 28f, "物流：开", OnToggleLogistics);
            workText = UiFactory.MakeButton("Work", root.transform, 228f, -44f, 92f, 28f, "制造：开", OnToggleWork);
            UiFactory.MakeButton("Reset", root.transform, 326f, -44f, 92f, 28f, "恢复默认", OnReset);
            targetText = UiFactory.MakeText("Target", root.transform, 426f, -44f, 180f, 28f, 13, TextAnchor.MiddleLeft);
            targetText.text = "未选择产物";

            // Bar and rows span the panel width less a 14 margin on each side: 620 - 28 = 592.
            barWidth = PanelWidth - 28f;
            var barRt = UiFactory.Place(UiFactory.NewRect("Progress", root.transform, barWidth, 24f),
                14f, -80f, barWidth, 24f);
            var barBg = barRt.gameObject.AddComponent<Image>();
            barBg.color = BarBackColor;
            barBg.raycastTarget = false;
            progressFillRt = UiFactory.Place(UiFactory.NewRect("Fill", barRt, barWidth, 24f), 0f, 0f, barWidth, 24f);
            // The fill is anchored to the left edge and stretched vertically, so a sizeDelta of
            // (w, 0) gives width w at the full bar height. It starts at zero width.
            progressFillRt.anchorMin = new Vector2(0, 0);
            progressFillRt.anchorMax = new Vector2(0, 1);
            progressFillRt.pivot = new Vector2(0, 0.5f);
            progressFillRt.anchoredPosition = Vector2.zero;
            progressFillRt.sizeDelta = new Vector2(0, 0);
            progressFill = progressFillRt.gameObject.AddComponent<Image>();
            progressFill.color = BarFillColor;
            progressFill.raycastTarget = false;
            progressText = UiFactory.MakeText("ProgressText", barRt, 0f, 0f, barWidth, 24f, 12, TextAnchor.MiddleCenter);
            // The label is stretched over the whole bar, so it stays centred whatever the fill
            // width.
            var ptRt = progressText.rectTransform;
            ptRt.anchorMin = Vector2.zero;
            ptRt.anchorMax = Vector2.one;
            ptRt.offsetMin = Vector2.zero;
            ptRt.offsetMax = Vector2.zero;
            progressText.text = "";

            recipeText = UiFactory.MakeText("Recipe", root.transform, 14f, -110f, barWidth, 56f, 13, TextAnchor.UpperLeft);
            recipeText.color = UiFactory.TextColor;
            recipeText.text = "";

            machineText = UiFactory.MakeButton("MachineSlot", root.transform, 14f, -170f, barWidth, 30f,
                "制造机槽：空", OnMachineClick);
            machineText.color = UiFactory.TextColor;

            stateText = UiFactory.MakeText("State", root.transform, 14f, -206f, barWidth, 56f, 12, TextAnchor.UpperLeft);
            stateText.color = HintColor;
            stateText.text = "";

            // 配方示意默认折叠；点开面板就地变高
            foldText = UiFactory.MakeButton("Fold", root.transform, 14f, -270f, barWidth, 28f,
                "配方示意 ▼", ToggleFold);
            foldText.color = UiFactory.TextColor;

            // Everything below the fold button sits in this box, so hiding it hides the list
            // header and the scroll view together. Its children use the same top offsets as the
            // body's children.
            foldBox = new GameObject("FoldBox", typeof(RectTransform));
            var boxRt = (RectTransform)foldBox.transform;
            boxRt.SetParent(root.transform, false);
            UiFactory.Place(boxRt, 0f, 0f, PanelWidth, RecipeHeight);

            var listHead = UiFactory.MakeText("ListHead", foldBox.transform, 14f, -304f, barWidth, 66f, 12, TextAnchor.UpperLeft);
            listHead.color = HintColor;
            listHead.text = "「配方」循环切换该中间产物用哪条配方；「原矿」切换是否自己造。所有设置随建筑存档。\n★ 目标产物　◆ 视为原矿的输入　↳ 副产物（无人取走会顶满）。净副产物为 0 的中间产物不占格。";

            var viewRt = UiFactory.Place(UiFactory.NewRect("Viewport", boxRt, barWidth, ViewHeight), 14f, -ViewTop, barWidth, ViewHeight);
            var view = viewRt.gameObject.AddComponent<Image>();
            view.color = new Color(0f, 0f, 0f, 0.18f);
            view.raycastTarget = true;
            // RectMask2D clips rows scrolled outside the viewport. The raycast-enabled Image lets
            // the scroll wheel work over empty parts of the view.
            viewRt.gameObject.AddComponent<RectMask2D>();

            // Content is pinned to the viewport's top-left with a top pivot. Rows are therefore
            // placed at negative y going down from 0, and raising its height extends it downward.
            content = UiFactory.NewRect("Content", viewRt, barWidth, 1f);
            content.anchorMin = content.anchorMax = new Vector2(0, 1);
            content.pivot = new Vector2(0, 1);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(barWidth, 1f);

            var scroll = viewRt.gameObject.AddComponent<ScrollRect>();
            scroll.content = content;
            scroll.viewport = viewRt;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops scrolling past either end of the list.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;

            // Both start hidden; Open sets the fold state and shows the body.
            foldBox.SetActive(false);
            root.SetActive(false);
            Plugin.Log.LogInfo($"[EasyBuildings] 黑箱超市面板已创建（font={UiFactory.DefaultFont != null}）");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[EasyBuildings] 构建黑箱超市面板失败：" + e);
            if (root != null) Destroy(root);
            root = null;
        }
    }

    /// <summary>整条配方链是一张清单，行数比树还不可控。列表放在滚动区里，面板自己不长高。</summary>
    private void RebuildList()
    {
        if (content == null)
        {
            return;
        }
        // Old rows are destroyed first, so the list ends up empty even when the binding is gone.
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i] != null)
            {
                Destroy(rows[i]);
            }
        }
        rows.Clear();
        if (factory == null || entityId <= 0)
        {
            return;
        }
        if (BuildingLogic.GetBlackboxTarget(factory, entityId) <= 0)
        {
            AddInfoRow("先选一个目标产物，这里会列出它的整条配方链。", 0f);
            // Info rows set a fixed content height instead of a multiple of RowHeight.
            content.sizeDelta = new Vector2(content.rect.width, 40f);
            return;
        }
        var lines = BuildingLogic.DescribeTree(factory, entityId);
        // A null or empty description is shown as a chain that does not fit or has no recipe.
        if (lines == null || lines.Count == 0)
        {
            AddInfoRow("这条链 12 格装不下（或没有配方）。\n可以往下勾「视为原矿」，或换一条更短/更省的配方。", 0f);
            content.sizeDelta = new Vector2(content.rect.width, 70f);
            return;
        }
        float w = content.rect.width;
        float y = 0f;
        // Each row steps down by RowHeight. For 5 lines, y ends at -190 and the content becomes
        // 190 high, with a floor of 1.
        for (int i = 0; i < lines.Count; i++)
        {
            MakeRow(lines[i], y, w);
            y -= RowHeight;
        }
        content.sizeDelta = new Vector2(w, Mathf.Max(1f, -y));
    }

    /// <summary>
    /// Adds wrapped hint text inset by 6 on each side and registers it in rows so the next rebuild
    /// removes it. Both calls here pass y = 0.
    /// </summary>
    private void AddInfoRow(string text, float y)
    {
        var rt = UiFactory.Place(UiFactory.NewRect("Info", content, content.rect.width, 64f),
            6f, y, content.rect.width - 12f, 64f);
        var t = rt.gameObject.AddComponent<Text>();
        t.font = UiFactory.DefaultFont;
        t.fontSize = 13;
        t.color = HintColor;
        t.alignment = TextAnchor.UpperLeft;
        t.raycastTarget = false;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        t.text = text;
        rows.Add(rt.gameObject);
    }

    /// <summary>
    /// Builds one chain row: icon, marked name, a count column, and then either recipe and raw
    /// buttons or a fixed note. The marker is picked in priority order, so a target or byproduct
    /// row never gets the raw or blocked marker.
    /// </summary>
    private void MakeRow(BuildingLogic.BlackboxLine line, float y, float w)
    {
        var proto = LDB.items.Select(line.ItemId);
        // Falls back to the numeric id when the item is not found.
        string name = proto != null ? proto.Name : line.ItemId.ToString();

        // 行首标记：★ 目标　↳ 副产物　◆ 视为原矿　⚠ 放不下
        string mark = "";
        var col = UiFactory.TextColor;
        string note = "";
        if (line.Role == BuildingLogic.RoleTarget)
        {
            mark = "★ ";
            col = new Color(1f, 0.85f, 0.45f, 1f);
        }
        else if (line.Role == BuildingLogic.RoleByproduct)
        {
            mark = "↳ ";
            col = new Color(0.55f, 0.78f, 1f, 1f);
        }
        else if (line.IsRaw)
        {
            mark = "◆ ";
            col = HintColor;
            note = "（视为原矿）";
        }
        else if (line.Blocked > 0)
        {
            mark = "⚠ ";
            col = WarnColor;
            note = "（12 格放不下）";
        }

        var rowRt = UiFactory.Place(UiFactory.NewRect("Row", content, w, RowHeight), 0f, y, w, RowHeight);
        rows.Add(rowRt.gameObject);

        var iconRt = UiFactory.Place(UiFactory.NewRect("Icon", rowRt, 28f, 28f), 6f, -5f, 28f, 28f);
        var icon = iconRt.gameObject.AddComponent<Image>();
        if (proto != null)
        {
            icon.sprite = proto.iconSprite;
        }
        icon.raycastTarget = false;

        var nameText = UiFactory.MakeText("Name", rowRt, 40f, 0f, 140f, RowHeight, 13, TextAnchor.MiddleLeft);
        nameText.text = mark + name + note;
        nameText.color = col;

        var countText = UiFactory.MakeText("Count", rowRt, 184f, 0f, 88f, RowHeight, 12, TextAnchor.MiddleRight);
        // Crafted rows show both the consumed and the produced amount. Target and byproduct rows
        // show Count alone, and any other role is shown as an amount needed.
        if (line.Role == BuildingLogic.RoleTarget)
        {
            countText.text = "×" + line.Count;
        }
        else if (line.Role == BuildingLogic.RoleByproduct)
        {
            countText.text = "副产 ×" + line.Count;
        }
        else if (line.Role == BuildingLogic.RoleCrafted)
        {
            countText.text = "需 " + line.Consume + "/产 " + line.Produce;
        }
        else
        {
            countText.text = "需 ×" + line.Count;
        }

        // 配方选择：有多条就循环切换
        if (line.Producers != null && line.Producers.Count > 0)
        {
            string recipeLabel;
            if (line.Producers.Count == 1)
            {
                recipeLabel = "配方：" + line.Producers[0].Name;
            }
            else
            {
                // The index is clamped so the name lookup stays inside the list.
                int shown = Mathf.Clamp(line.Chosen, 0, line.Producers.Count - 1);
                recipeLabel = "配方：" + line.Producers[shown].Name + " (" + (line.Chosen + 1) + "/" + line.Producers.Count + ")";
            }
            // The values are copied into locals so each button's closure keeps this row's values
            // as they were when the row was built.
            int itemId = line.ItemId;
            int count = line.Producers.Count;
            int chosen = line.Chosen;
            // A click stores the next index and rebuilds the list, which recreates this row with
            // the new choice. With 3 recipes and Chosen 2, the next index is (2 + 1) % 3 = 0.
            UiFactory.MakeButton("Recipe", rowRt, 276f, -5f, 216f, 28f, recipeLabel, () => OnCycleRecipe(itemId, count, chosen));

            int rawId = line.ItemId;
            // Only rows with at least one producer get the raw toggle. Its colour shows the
            // current state.
            var rawButton = UiFactory.MakeButton("Raw", rowRt, 496f, -5f, 90f, 28f, line.IsRaw ? "原矿：是" : "原矿：否", () => OnToggleRaw(rawId));
            rawButton.color = line.IsRaw ? new Color(1f, 0.85f, 0.45f, 1f) : HintColor;
        }
        else
        {
            // Rows without producers get a plain note, worded for byproducts or for outside
            // inputs.
            var noRecipe = UiFactory.MakeText("Fixed", rowRt, 276f, 0f, 310f, RowHeight, 12, TextAnchor.MiddleLeft);
            noRecipe.text = line.Role == BuildingLogic.RoleByproduct ? "副产物（等物流机或分拣器拉走）" : "无配方（外部输入）";
            noRecipe.color = HintColor;
        }
    }

    /// <summary>
    /// Sets the expanded or folded height and shows the fold box only when expanded. The list
    /// itself is not rebuilt here.
    /// </summary>
    private void ApplyHeight()
    {
        if (root == null)
        {
            return;
        }
        var rt = (RectTransform)root.transform;
        rt.sizeDelta = new Vector2(PanelWidth, expanded ? RecipeHeight : PanelHeight);
        if (foldBox != null)
        {
            foldBox.SetActive(expanded);
        }
        if (foldText != null)
        {
            foldText.text = expanded ? "配方示意 ▲（点击折叠）" : "配方示意 ▼（点开可切配方 / 勾原矿）";
        }
    }

    /// <summary>
    /// Pulls every displayed value from BuildingLogic. A null targetText means Build did not
    /// finish.
    /// </summary>
    private void Refresh()
    {
        if (targetText == null)
        {
            return;
        }
        // A bad binding, an out-of-range id or a pool slot now holding another id closes the panel
        // instead of reading data for the wrong entity.
        if (factory == null || entityId <= 0 || factory.entityPool == null
            || entityId >= factory.entityPool.Length || factory.entityPool[entityId].id != entityId)
        {
            Close();
            return;
        }
        var settings = BuildingLogic.GetSettings(factory, entityId);
        if (logiText != null)
        {
            SetToggle(logiText, "物流：" + (settings.LogisticsOn ? "开" : "关"), settings.LogisticsOn);
        }
        if (workText != null)
        {
            SetToggle(workText, "制造：" + (settings.WorkOn ? "开" : "关"), settings.WorkOn);
        }

        int target = BuildingLogic.GetBlackboxTarget(factory, entityId);
        // A target change from any source triggers exactly one rebuild here, so the per-frame
        // refresh keeps the list in step without rebuilding every frame.
        if (target != lastTarget)
        {
            lastTarget = target;
            RebuildList();
        }
        if (target <= 0)
        {
            targetText.text = "未选择产物";
            recipeText.text = "点「选择产物」挑一个要生产的东西，本建筑会自动把它的整条配方链拆成原矿或中间产物。";
            stateText.text = "";
            SetProgress(0f, "", HintColor);
            machineText.text = "制造机槽：空";
            return;
        }
        var proto = LDB.items.Select(target);
        targetText.text = "目标：" + (proto != null ? proto.Name : target.ToString());
        recipeText.text = BuildingLogic.DescribeBlackbox(factory, entityId);

        float ratio;
        int total, remain;
        string label;
        // The call returns a state code and fills ratio, total and remain. Total and remain are
        // divided by 60 and shown in seconds, so remain 90 with total 300 reads 1.5s of 5.0s.
        int cycle = BuildingLogic.GetBlackboxProgress(factory, entityId, out ratio, out total, out remain, out label);
        string text;
        Color color;
        switch (cycle)
        {
            case BuildingLogic.BlackboxRunning:
                text = "生产中 · " + Mathf.RoundToInt(ratio * 100) + "% · 剩余 " + (remain / 60f).ToString("0.0") + "s（本批 " + (total / 60f).ToString("0.0") + "s）";
                color = UiFactory.TextColor;
                break;
            case BuildingLogic.BlackboxWorkOff:
                // When paused with work left, the frozen progress is shown; otherwise a plain off
                // message.
                bool busy = remain > 0 || ratio > 0f;
                text = busy ? "已暂停 · " + Mathf.RoundToInt(ratio * 100) + "% · 剩余 " + (remain / 60f).ToString("0.0") + "s（本批 " + (total / 60f).ToString("0.0") + "s）" : "制造已关闭（产物与原料都不会动）";
                color = HintColor;
                break;
            case BuildingLogic.BlackboxWaiting:
                text = string.IsNullOrEmpty(label) ? "等待中" : label;
                color = WarnColor;
                break;
            default:
                text = "";
                color = HintColor;
                break;
        }
        // Only the no-target state empties the bar. Other states keep the reported ratio, which
        // SetProgress clamps.
        SetProgress(cycle == BuildingLogic.BlackboxNoTarget ? 0f : ratio, text, color);

        int machineItem = BuildingLogic.GetMachineItem(factory, entityId);
        int machineCount = BuildingLogic.GetMachineCount(factory, entityId);
        var machineProto = machineItem > 0 ? LDB.items.Select(machineItem) : null;
        // A name is shown only when both a positive count and a known item exist.
        machineText.text = machineCount > 0 && machineProto != null
            ? "制造机槽：" + machineProto.Name + " × " + machineCount + "（点此全部取出）"
            : "制造机槽：空（手上拿着制造台，点此放入）";
        stateText.text = BuildingLogic.DescribeBoost(factory, entityId);
    }

    /// <summary>
    /// Clamps ratio to the range 0 to 1 so the fill never passes the bar. For ratio 0.25 and
    /// barWidth 592, the fill is 148 wide.
    /// </summary>
    private void SetProgress(float ratio, string label, Color color)
    {
        if (ratio < 0f)
        {
            ratio = 0f;
        }
        if (ratio > 1f)
        {
            ratio = 1f;
        }
        if (progressFillRt != null)
        {
            progressFillRt.sizeDelta = new Vector2(barWidth * ratio, 0);
        }
        if (progressText != null)
        {
            progressText.text = label;
            progressText.color = color;
        }
    }

    /// <summary>
    /// Writes the label and colours the parent Image, which is the button background, with
    /// ButtonOnColor when on.
    /// </summary>
    private void SetToggle(Text t, string label, bool on)
    {
        t.text = label;
        var bg = t.transform.parent != null ? t.transform.parent.GetComponent<Image>() : null;
        if (bg != null)
        {
            bg.color = on ? ButtonOnColor : UiFactory.ButtonColor;
        }
    }

    /// <summary>
    /// Only the height and the fold box change. The rows already built stay as they are.
    /// </summary>
    private void ToggleFold()
    {
        expanded = !expanded;
        ApplyHeight();
    }

    #endregion

    #region 事件

    /// <summary>
    /// 点机槽：手上拿着制造台 → 放进去（只收下能放的那部分）；手是空的 → 全部取出进背包。
    /// </summary>
    private void OnMachineClick()
    {
        if (factory == null || entityId <= 0)
        {
            return;
        }
        try
        {
            var player = GameMain.mainPlayer;
            if (player == null)
            {
                return;
            }
            // What the hand holds decides the action. Anything held goes to AddMachines, which
            // reports how many it accepted; with an empty hand the slot is emptied instead.
            int held = player.inhandItemId;
            int count = player.inhandItemCount;
            int have = BuildingLogic.GetMachineCount(factory, entityId);
            int item = BuildingLogic.GetMachineItem(factory, entityId);
            if (held > 0 && count > 0)
            {
                int taken = BuildingLogic.AddMachines(factory, entityId, held, count);
                // When nothing is accepted, the message depends on whether the slot was empty
                // before.
                if (taken <= 0)
                {
                    UIRealtimeTip.Popup(have <= 0
                        ? "只能放入制造台（最多 " + ProtoInjector.BlackboxMaxMachines + " 台）"
                        : "槽里已放满，或只能放同一种制造台", true, 0);
                }
                else
                {
                    ItemStack.TakeFromHand(player, taken);   // 只收下的那部分，剩的留在手上
                    Refresh();
                }
                return;
            }
            if (have > 0 && item > 0)
            {
                int added;
                // The returned value is used as the number that went into the package, and only
                // that many leave the slot. With 10 in the slot and 7 returned, 7 are notified and
                // shown and 3 remain.
                int back = player.package.AddItemStacked(item, have, 0, out added);
                if (back > 0)
                {
                    player.NotifyPackageAddItem(item, back, 0);
                }
                int left = have - back;
                // The remaining count is written back with the same item.
                BuildingLogic.SetMachine(factory, entityId, item, left);
                Refresh();
                if (back > 0)
                {
                    UIItemup.Up(item, back);
                }
                if (left > 0)
                {
                    UIRealtimeTip.Popup("背包空间不够，剩下 " + left + " 台留在槽里", true, 0);
                }
                return;
            }
            UIRealtimeTip.Popup("先把制造台拿在手上，再点这里放入", true, 0);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[EasyBuildings] 制造机槽操作失败：" + e.Message);
        }
    }

    private void OnPickClick()
    {
        if (factory == null || entityId <= 0)
        {
            return;
        }
        try
        {
            // 同一个按钮开了就关：这面板不是全屏遮罩，选择器要是只开不收当前还点不走
            var picker = UIRoot.instance != null && UIRoot.instance.uiGame != null
                ? UIRoot.instance.uiGame.itemPicker : null;
            if (picker != null && picker.active)
            {
                UIItemPicker.Close();
                return;
            }
            // 只列能「被生产出来」的产物（配方的 Results）。超级黑箱是生产器，列原料/燃料没意义
            ItemPickerFilter.Begin(ProducingItems(), new ItemPickerPolicy());
            UIItemPicker.Popup(Vector2.zero, OnPicked);
            // 选择器是全局单例，可能被本面板盖住看不见 —— 这里把它拉到最前
            if (picker != null && picker.active)
            {
                picker.transform.SetAsLastSibling();
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("[EasyBuildings] 打开产物选择器失败：" + e.Message);
        }
    }

    /// <summary>
    /// Collects each id that appears as a result of any recipe and resolves to an item. Recipes
    /// without results are skipped, and duplicates collapse in the set.
    /// </summary>
    private static HashSet<int> ProducingItems()
    {
        var set = new HashSet<int>();
        foreach (var recipe in LDB.recipes.dataArray)
        {
            if (recipe == null || recipe.Results == null || recipe.Results.Length == 0)
            {
                continue;
            }
            for (int i = 0; i < recipe.Results.Length; i++)
            {
                int id = recipe.Results[i];
                if (id > 0 && LDB.items.Select(id) != null)
                {
                    set.Add(id);
                }
            }
        }
        return set;
    }

    /// <summary>
    /// Stores the new target and sets lastTarget first, so the Refresh below sees no change and
    /// does not rebuild. The list is rebuilt once at the end, after the height is applied.
    /// </summary>
    private void OnPicked(ItemProto proto)
    {
        if (factory == null || entityId <= 0 || proto == null)
        {
            return;
        }
        BuildingLogic.SetBlackboxTarget(factory, entityId, proto.ID);
        lastTarget = proto.ID;
        expanded = true;   // 刚排上的目标最想看清楚
        Refresh();
        ApplyHeight();
        RebuildList();
    }

    /// <summary>
    /// Flips the stored flag from its current value, not from the button label.
    /// </summary>
    private void OnToggleWork()
    {
        if (factory == null || entityId <= 0)
        {
            return;
        }
        var settings = BuildingLogic.GetSettings(factory, entityId);
        BuildingLogic.SetWorkOn(factory, entityId, !settings.WorkOn);
        Refresh();
    }

    /// <summary>
    /// Same pattern as OnToggleWork, for the logistics flag.
    /// </summary>
    private void OnToggleLogistics()
    {
        if (factory == null || entityId <= 0)
        {
            return;
        }
        var settings = BuildingLogic.GetSettings(factory, entityId);
        BuildingLogic.SetLogisticsOn(factory, entityId, !settings.LogisticsOn);
        Refresh();
    }
    /// <summary>
    /// The list is rebuilt explicitly because Refresh rebuilds only when the target id differs.
    /// </summary>
    private void OnReset()
    {
        if (factory == null || entityId <= 0)
        {
            return;
        }
        BuildingLogic.ResetSettings(factory, entityId);
        Refresh();
        RebuildList();
    }

    /// <summary>
    /// Requiring count above 0 keeps the modulo from dividing by zero.
    /// </summary>
    private void OnCycleRecipe(int itemId, int count, int shown)
    {
        if (factory == null || entityId <= 0 || count <= 0)
        {
            return;
        }
        BuildingLogic.SetRecipeChoice(factory, entityId, itemId, (shown + 1) % count);
        RebuildList();
    }

    /// <summary>
    /// The list is rebuilt so the chain is described again after the raw setting flips.
    /// </summary>
    private void OnToggleRaw(int itemId)
    {
        if (factory == null || entityId <= 0)
        {
            return;
        }
        BuildingLogic.ToggleRaw(factory, entityId, itemId);
        RebuildList();
    }
    #endregion

    #region 样式

    /// <summary>
    /// Shared colours for the panel. ButtonOnColor replaces the default button colour on an enabled
    /// toggle.
    /// </summary>
    private static readonly Color HintColor = new Color(0.65f, 0.72f, 0.78f, 1f);    // 次要文字
    private static readonly Color ButtonOnColor = new Color(0.25f, 0.45f, 0.3f, 0.98f); // 开关按钮「开」
    private static readonly Color WarnColor = new Color(1f, 0.72f, 0.35f, 1f);          // 等资源/有故障
    private static readonly Color BarBackColor = new Color(0.05f, 0.07f, 0.09f, 0.95f); // 进度条底
    private static readonly Color BarFillColor = new Color(0.25f, 0.62f, 0.85f, 1f);     // 进度条填充

    #endregion
    /// <summary>
    /// Label of the fold button. Build creates it and ApplyHeight rewrites it to match the fold
    /// state.
    /// </summary>
    private Text foldText;
}
