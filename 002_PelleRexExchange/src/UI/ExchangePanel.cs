/*
 * Builds and runs an in-game exchange window under the game's uiGame for buying and selling items
 * for EMC. Ensure creates the single host component, and Open builds the widget tree once,
 * refreshes it, shows it and brings it to the front. While the window is open, Update runs every
 * frame: it locks the buttons and sells on a body click when the player holds an item, then
 * redraws the balance and sand labels only when their values change. Buy and sell actions,
 * including row clicks, chips, the Buy button and the sand button, all go through DoTrade. DoTrade
 * reports the result, refreshes the window, and rebuilds the two item and building columns when a
 * trade unlocks something or sell mode changed the bag. The columns reuse their row objects while
 * their id list is unchanged and only restyle the rows.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using PelleRex.Framework;
using PelleRex.Framework.Diagnostics;
using PelleRex.Framework.UI;
using PelleRex.Exchange.Pricing;
using PelleRex.Exchange.Trade;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Exchange.UI
{
    /// <summary>
    /// The Mod's own EMC exchange window, built from scratch under the game's uiGame.
    ///
    /// Layout (620 × 590):
    /// title bar (also the drag strip) with 关闭 ── balance row and sand row ── picker row
    /// ── quantity field + Buy ── quick-buy chips ── list-mode toggle ── two independently
    /// scrolling columns side by side: left 物品, right 建筑.
    ///
    /// While an item is held, the panel's buttons are disabled and a left click on the panel body
    /// (not the title bar) sells the held stack.
    /// </summary>
    internal class ExchangePanel : MonoBehaviour
    {
        public static ExchangePanel Instance { get; private set; }

        /// <summary>
        /// Panel geometry in UI units. Rows are placed with growing negative y, so the values below
        /// are distances down from the panel top.
        /// </summary>
        private const float PanelWidth = 620f;
        private const float PanelHeight = 590f;
        private const float HeaderHeight = 34f;
        private const float RowHeight = 30f;
        private const float SidePad = 14f;
        private const float ColumnGap = 10f;
        private const float ColumnWidth = 291f;       // (PanelWidth - 2 * SidePad - ColumnGap) / 2
        private const float ColumnLabelTop = 200f;
        private const float ColumnLabelHeight = 18f;
        /// <summary>
        /// ViewTop is ColumnLabelTop 200 plus the 18-unit caption plus a 4-unit gap. ViewTop plus
        /// ViewHeight is 578, which leaves 12 units of margin above the 590-high panel bottom.
        /// </summary>
        private const float ViewTop = 222f;           // below the action row at y=172
        private const float ViewHeight = 356f;
        /// <summary>
        /// PickerFitsOnRight compares this width against the screen width.
        /// </summary>
        private const float PickerWidth = 660f;       // the picker's own width; only used for fit checks

        /// <summary>
        /// Row text palette. StyleRow picks among these to show affordability, and SelColor marks a
        /// picked unit price.
        /// </summary>
        private static readonly Color HintColor = new Color(0.65f, 0.72f, 0.78f, 1f);
        private static readonly Color DimColor = new Color(0.55f, 0.58f, 0.62f, 1f);
        private static readonly Color PriceColor = new Color(0.98f, 0.85f, 0.45f, 1f);
        private static readonly Color SelColor = new Color(0.45f, 0.8f, 0.6f, 1f);
        private static readonly Color HeaderColor = new Color(0.16f, 0.21f, 0.26f, 0.98f);
        private static readonly Color RowColor = new Color(0.14f, 0.18f, 0.22f, 0.95f);

        /// <summary>
        /// Root of the whole panel. It is null until Build succeeds and is reset to null if Build
        /// throws; Opened and Refresh both check it.
        /// </summary>
        private GameObject root;
        private RectTransform rootRt;
        private RectTransform headerRt;
        /// <summary>
        /// Camera of the enclosing canvas, used for every screen-point hit test in HandleSellClick.
        /// </summary>
        private Camera uiCam;
        private readonly Column[] columns = new Column[2];   // [0] 物品 (items), [1] 建筑 (buildings)

        private Text balanceText;
        private Text sandText;
        private Text selectedText;
        private Text hintText;
        private Text pickLabel;
        private InputField countField;
        private Button buyButton;
        /// <summary>
        /// A value of -1 makes the first RefreshLive write both labels, since no real balance or
        /// sand count compares equal to it.
        /// </summary>
        private long lastSandText = -1;
        private long lastBalanceText = -1;

        /// <summary>
        /// Selected item proto ID for Buy and the quick-buy chips. Zero means nothing is selected.
        /// </summary>
        private int selectedItem;
        private bool built;
        private bool sellMode;
        private Text modeLabel;

        /// <summary>
        /// Holding state from the previous frame. SetInteractable runs only when this flips, and
        /// new rows and the Buy button take their locked state from it.
        /// </summary>
        private bool lastHolding;
        /// <summary>
        /// Fixed panel buttons that are locked while an item is held. Row buttons are kept per
        /// column instead.
        /// </summary>
        private readonly List<Button> blockable = new List<Button>();

        /// <summary>
        /// True only when the body exists and is active. A failed or skipped Build therefore reads
        /// as closed.
        /// </summary>
        public bool Opened => root != null && root.activeSelf;

        /// <summary>
        /// Returns the existing instance, or creates a host GameObject under uiGame and attaches
        /// the component to it. Returns null when UIRoot or uiGame does not exist yet, so callers
        /// must handle null.
        /// </summary>
        public static ExchangePanel Ensure()
        {
            if (Instance != null) return Instance;
            UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
            if (uiGame == null) return null;
            var go = new GameObject("PelleRex.ExchangePanel");
            go.transform.SetParent(uiGame.transform, false);
            Instance = go.AddComponent<ExchangePanel>();
            return Instance;
        }

        public void Open()
        {
            // Build runs at most once per successful attempt. Its catch clears built, so a later
            // Open retries after a failure.
            if (!built) Build();
            if (root == null) return;
            // Refresh runs before SetActive so the window appears already filled.
            Refresh();
            root.SetActive(true);
            UiFocus.BringToFront(root);
        }

        public void Close()
        {
            if (root != null) root.SetActive(false);
        }

        public void Toggle()
        {
            if (Opened) Close();
            else Open();
        }

        private void Update()
        {
            // Nothing runs while the window is closed, so a hidden panel costs no per-frame work.
            if (!Opened) return;
            // The using block times the frame's click handling, label refresh and focus polling as
            // one scope.
            using (ExchangeStats.MeasurePanelRefresh())
            {
                HandleSellClick();
                RefreshLive();
                UiFocus.Poll(root);
            }
        }

        /// <summary>
        /// While something is held the panel's buttons are locked (SetInteractable) and a left click
        /// on the panel body sells the held stack. A click on the title bar keeps the hold so the
        /// panel can still be dragged; clicks outside the panel are left to the game.
        /// </summary>
        private void HandleSellClick()
        {
            Player player = GameMain.mainPlayer;
            // Holding counts only when both the item id and the count are positive.
            bool holding = player != null && player.inhandItemId > 0 && player.inhandItemCount > 0;

            // Holding disables the panel's buttons, so the click below goes to the sale instead.
            if (holding != lastHolding)
            {
                lastHolding = holding;
                // SetInteractable runs only on the frame the state changes, not every frame.
                SetInteractable(!holding);
            }
            if (!holding) return;                    // nothing held → clicks are handled by Buttons

            // Left-click only: a right-click must not dump the held stack.
            if (!Input.GetMouseButtonDown(0)) return;
            Vector2 mouse = Input.mousePosition;
            // The title bar sits inside the root rect, so it is tested first. Otherwise a drag
            // start on the title bar would count as a body click and sell the stack.
            if (headerRt != null && RectTransformUtility.RectangleContainsScreenPoint(headerRt, mouse, uiCam)) return;
            if (!RectTransformUtility.RectangleContainsScreenPoint(rootRt, mouse, uiCam)) return;   // outside the panel keeps the hold
            // A null result from SellHeld is ignored by DoTrade. A failed result is shown as a
            // warning.
            DoTrade(TradeService.SellHeld(), "回收");
        }

        private void SetInteractable(bool on)
        {
            // Null entries are skipped because row buttons are destroyed together with their rows.
            for (int i = 0; i < blockable.Count; i++)
            {
                if (blockable[i] != null) blockable[i].interactable = on;
            }
            for (int c = 0; c < columns.Length; c++)
            {
                Column col = columns[c];
                if (col == null) continue;
                for (int i = 0; i < col.buttons.Count; i++)
                {
                    if (col.buttons[i] != null) col.buttons[i].interactable = on;
                }
            }
        }

        // --- Build ------------------------------------------------------------------------------

        private void Build()
        {
            // The flag is set before the attempt so a re-entrant Open cannot start a second build.
            // The catch clears it again.
            built = true;
            try
            {
                UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (uiGame == null)
                {
                    Plugin.Log.LogWarning("[EasyExchange] UIGame 尚未创建，无法构建 EMC 面板");
                    return;
                }
                UiFactory.EnsureFont();

                // The panel body is parented straight to uiGame, not to this component's
                // GameObject. Its Image acts as the backdrop and as a raycast target.
                var rootGo = new GameObject("PelleRex.ExchangePanelBody", typeof(RectTransform), typeof(Image));
                rootRt = (RectTransform)rootGo.transform;
                rootRt.SetParent(uiGame.transform, false);
                // Anchor and pivot sit at the left middle of the parent, so the panel is
                // vertically centred and 8 units in from the left screen edge.
                rootRt.anchorMin = rootRt.anchorMax = new Vector2(0f, 0.5f);
                rootRt.pivot = new Vector2(0f, 0.5f);
                rootRt.anchoredPosition = new Vector2(8f, 0f);
                rootRt.sizeDelta = new Vector2(PanelWidth, PanelHeight);
                root = rootGo;
                uiCam = UiFactory.CanvasCamera(rootRt);

                Image backdrop = rootGo.GetComponent<Image>();
                backdrop.color = UiFactory.PanelColor;
                backdrop.sprite = null;
                backdrop.raycastTarget = true;

                // Title bar (also the drag strip).
                headerRt = UiFactory.Place(UiFactory.NewRect("TitleBar", root.transform, 528f, HeaderHeight),
                                           0f, 0f, 528f, HeaderHeight);
                // Dragging this strip moves rootRt, the whole panel, through UiDrag.
                var headerImg = headerRt.gameObject.AddComponent<Image>();
                headerImg.color = HeaderColor;
                headerImg.raycastTarget = true;
                headerRt.gameObject.AddComponent<UiDrag>().target = rootRt;

                Text title = UiFactory.MakeText("Title", headerRt, 12f, -2f, 220f, RowHeight, 17, TextAnchor.MiddleLeft);
                title.text = "EMC 兑换";

                Text dragHint = UiFactory.MakeText("DragHint", headerRt, 118f, -2f, 260f, RowHeight, 11, TextAnchor.MiddleLeft);
                dragHint.text = "按住标题栏可拖动";
                dragHint.color = HintColor;

                // The close button sits to the right of the 528-wide title bar (536 to 606),
                // outside the drag strip. MakeButton returns the label Text, so the Button is
                // fetched from its parent.
                Text close = UiFactory.MakeButton("Close", root.transform, 536f, -4f, 70f, 26f, "关闭", Close);
                blockable.Add(close.GetComponentInParent<Button>());

                // Balance row
                balanceText = UiFactory.MakeText("Balance", root.transform, SidePad, -42f, 320f, 24f, 14, TextAnchor.MiddleLeft);
                balanceText.text = "余额：0 EMC";

                // Sand row
                sandText = UiFactory.MakeText("Sand", root.transform, SidePad, -74f, 470f, 24f, 12, TextAnchor.MiddleLeft);
                sandText.color = HintColor;
                Text sellSand = UiFactory.MakeButton("SellSand", root.transform, 496f, -74f, 110f, 26f, "卖出沙土", OnSellSandClick);
                blockable.Add(sellSand.GetComponentInParent<Button>());

                // Picker + count row
                Text pick = UiFactory.MakeButton("Pick", root.transform, SidePad, -106f, 150f, RowHeight, "选择物品 ▾", OnPickClick);
                blockable.Add(pick.GetComponentInParent<Button>());
                pickLabel = pick;
                pick.fontSize = 13;
                selectedText = UiFactory.MakeText("Selected", root.transform, 172f, -106f, 210f, RowHeight, 12, TextAnchor.MiddleLeft);
                selectedText.color = HintColor;
                // The count field is read by OnBuyClick and RefreshBuyButton. The quick-buy chips
                // also write into it.
                countField = UiFactory.MakeInputField("Count", root.transform, 390f, -106f, 80f, RowHeight, "个数", 13);
                Text buy = UiFactory.MakeButton("Buy", root.transform, 480f, -106f, 126f, RowHeight, "购买", OnBuyClick);
                buyButton = buy.GetComponentInParent<Button>();
                blockable.Add(buyButton);

                // One-click chips below the count field.
                Text buyOne = UiFactory.MakeButton("BuyOne", root.transform, SidePad, -140f, 62f, 26f, "买×1", () => OnQuickBuy(0));
                buyOne.fontSize = 12;
                blockable.Add(buyOne.GetComponentInParent<Button>());
                Text buyStack = UiFactory.MakeButton("BuyStack", root.transform, 84f, -140f, 74f, 26f, "买×一组", () => OnQuickBuy(1));
                buyStack.fontSize = 12;
                blockable.Add(buyStack.GetComponentInParent<Button>());
                Text buyMax = UiFactory.MakeButton("BuyMax", root.transform, 166f, -140f, 78f, 26f, "买×MAX", () => OnQuickBuy(2));
                buyMax.fontSize = 12;
                blockable.Add(buyMax.GetComponentInParent<Button>());
                Text quickHint = UiFactory.MakeText("QuickHint", root.transform, 254f, -140f, 352f, 26f, 11, TextAnchor.MiddleLeft);
                quickHint.text = "快捷买入：按当前单价，MAX 受余额与背包空位限制";
                quickHint.color = HintColor;

                // Mode/hint row (y=172) sits above the column captions and scroll viewports.
                modeLabel = UiFactory.MakeButton("Mode", root.transform, SidePad, -172f, 122f, 24f, "列表：可购买", OnToggleMode);
                blockable.Add(modeLabel.GetComponentInParent<Button>());
                modeLabel.fontSize = 12;
                hintText = UiFactory.MakeText("Hint", root.transform, 146f, -172f, 460f, 24f, 11, TextAnchor.MiddleLeft);
                hintText.color = HintColor;

                columns[0] = BuildColumn(0, "物品", buildings: false);
                columns[1] = BuildColumn(1, "建筑", buildings: true);

                // The panel starts hidden. Open activates it after the first Refresh.
                root.SetActive(false);
                Plugin.Log.LogInfo("[EasyExchange] EMC 面板已创建（font=" + (UiFactory.DefaultFont != null) + "）");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[EasyExchange] 构建 EMC 面板失败：" + ex);
                built = false;
                // A partly built tree is destroyed and both columns are cleared. SetInteractable
                // and RefreshRows then see null columns instead of half-made ones.
                if (root != null) Destroy(root);
                root = null;
                columns[0] = null;
                columns[1] = null;
            }
        }

        /// <summary>Two-column layout: two independently scrolling lists side by side — 物品
        /// (items) on the left, 建筑 (buildings) on the right. Each viewport masks its own rows;
        /// rows are added and removed by CreateRow / ClearColumn.</summary>
        private Column BuildColumn(int index, string label, bool buildings)
        {
            // Column x positions: index 0 is at 14 and index 1 at 14 + 301 = 315, so the right
            // column ends at 606, which is the panel width minus SidePad.
            float x = SidePad + index * (ColumnWidth + ColumnGap);
            var col = new Column { buildings = buildings };

            col.label = UiFactory.MakeText("ColLabel" + index, root.transform, x, -ColumnLabelTop, ColumnWidth, ColumnLabelHeight, 12, TextAnchor.MiddleLeft);
            col.label.text = label;

            col.viewport = UiFactory.Place(UiFactory.NewRect("Viewport" + index, root.transform, ColumnWidth, ViewHeight), x, -ViewTop, ColumnWidth, ViewHeight);
            Image backdrop = col.viewport.gameObject.AddComponent<Image>();
            backdrop.color = new Color(0f, 0f, 0f, 0.18f);
            backdrop.raycastTarget = true;
            // RectMask2D clips rows that scroll outside the viewport. The backdrop Image gives the
            // ScrollRect a raycast surface for wheel and drag input.
            col.viewport.gameObject.AddComponent<RectMask2D>();

            col.content = UiFactory.NewRect("Content" + index, col.viewport, ColumnWidth, 1f);
            // Content is pinned to the viewport's top-left with a top pivot. FillColumn grows its
            // height downward, one RowHeight per row.
            col.content.anchorMin = col.content.anchorMax = new Vector2(0f, 1f);
            col.content.pivot = new Vector2(0f, 1f);
            col.content.anchoredPosition = Vector2.zero;
            col.content.sizeDelta = new Vector2(ColumnWidth, 1f);

            col.scroll = col.viewport.gameObject.AddComponent<ScrollRect>();
            col.scroll.content = col.content;
            col.scroll.viewport = col.viewport;
            col.scroll.horizontal = false;
            col.scroll.vertical = true;
            col.scroll.movementType = ScrollRect.MovementType.Clamped;
            // Each scroll-wheel step is scaled by one row height.
            col.scroll.scrollSensitivity = RowHeight;

            // The empty-state text is a child of the viewport, not the content. It stays put while
            // scrolling and ClearColumn does not destroy it.
            col.empty = UiFactory.MakeText("Empty" + index, col.viewport, 8f, -8f, ColumnWidth - 16f, 90f, 11, TextAnchor.UpperLeft);
            col.empty.color = HintColor;
            col.empty.gameObject.SetActive(false);
            return col;
        }

        // --- Picker -----------------------------------------------------------------------------

        private void OnPickClick()
        {
            if (rootRt == null || UIRoot.instance == null) return;
            // The picker is placed in uiGame's local space, so the position is converted from
            // panel space to world space and then into that parent.
            RectTransform parent = (RectTransform)UIRoot.instance.uiGame.transform;
            // Sits just right of this panel when the screen has room, else inside the panel's
            // upper area.
            Vector3 worldPos = PickerFitsOnRight()
                ? new Vector3(PanelWidth + ColumnGap, -8f, 0f)
                : new Vector3(ColumnGap, -120f, 0f);
            Vector2 localInParent = parent.InverseTransformPoint(rootRt.TransformPoint(worldPos));
            ExchangePicker.Open(localInParent, OnPicked);
        }

        /// <summary>True when the picker fits to the right of the panel (right edge of the panel
        /// + the picker's own 660-px width still on-screen). Checked live — the screen resolution
        /// can change — and fails safe to false when UIRoot/screen aren't usable.</summary>
        private bool PickerFitsOnRight()
        {
            if (rootRt == null || UIRoot.instance == null) return false;
            try
            {
                Vector2 rightEdge = UIRoot.WorldToScreenPoint(rootRt.TransformPoint(new Vector3(PanelWidth, 0f, 0f)));
                // Example: if the panel's right edge maps to screen x 628, the picker needs 628 +
                // 660 = 1288 pixels, which fits on a 1920-wide screen but not on a 1280-wide one.
                return rightEdge.x + PickerWidth <= Screen.width;
            }
            catch (Exception) { return false; }
        }

        private void OnPicked(ItemProto proto)
        {
            // A null pick, such as a cancelled picker, leaves the current selection unchanged.
            if (proto == null) return;
            selectedItem = proto.ID;
            if (pickLabel != null) pickLabel.text = proto.name;
            if (selectedText != null)
            {
                // The unit price is read once at pick time. The label is not updated if prices
                // change afterwards.
                long each = EmcPricing.Table.Get(proto.ID);
                selectedText.text = "单价 " + EmcUnit.Format(each) + " EMC";
                selectedText.color = SelColor;
            }
            // A fresh pick may already make Buy usable if the count field holds a positive number.
            RefreshBuyButton();
        }

        // --- Lists ------------------------------------------------------------------------------

        private List<int> CurrentList()
        {
            // Sell mode lists bag item ids in PackageItems order. Buy mode uses the id list
            // returned by BuyableItems.
            var ids = new List<int>();
            if (sellMode)
            {
                List<TradeService.PackageEntry> held = TradeService.PackageItems();
                for (int i = 0; i < held.Count; i++) ids.Add(held[i].ItemId);
            }
            else
            {
                ids = TradeService.BuyableItems();
            }
            return ids;
        }

        private static bool IsBuilding(int itemId)
        {
            // Items whose GridIndex lies on the second grid page count as buildings.
            ItemProto proto = LDB.items.Select(itemId);
            // Integer division selects the page. Example: GridIndex 2105 gives 2, a building,
            // while 1105 gives 1 and 0 gives 0, both items.
            return proto != null && proto.GridIndex / 1000 == 2;
        }

        private void RefreshRows()
        {
            // The method does nothing until Build has made both columns.
            if (columns[0] == null || columns[1] == null) return;
            if (EmcPricing.Table == null)
            {
                // Both columns show a placeholder until the pricing table exists. StyleRow needs
                // the table for every row.
                SetColumnMessage(columns[0], "定价表生成中…");
                SetColumnMessage(columns[1], "定价表生成中…");
                return;
            }

            // Split the item source by building-ness. Package counts are fetched once for both.
            List<int> ids = CurrentList();
            Dictionary<int, int> held = null;
            if (sellMode)
            {
                // Bag counts are gathered only in sell mode. In buy mode held stays null and
                // HeldOf returns 0. Repeated ids keep the last entry's count.
                held = new Dictionary<int, int>();
                List<TradeService.PackageEntry> package = TradeService.PackageItems();
                for (int i = 0; i < package.Count; i++) held[package[i].ItemId] = package[i].Count;
            }

            // The two columns get the ids in the same order as the source list, split by
            // IsBuilding.
            var items = new List<int>(ids.Count);
            var buildings = new List<int>(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                if (IsBuilding(ids[i])) buildings.Add(ids[i]);
                else items.Add(ids[i]);
            }

            FillColumn(columns[0], items, held);
            FillColumn(columns[1], buildings, held);

            // A selection that is no longer purchasable goes away.
            if (selectedItem > 0 && !TradeService.IsPurchasable(selectedItem))
            {
                selectedItem = 0;
                if (pickLabel != null) pickLabel.text = "选择物品 ▾";
                if (selectedText != null) selectedText.text = "";
            }
        }

        /// <summary>
        /// Rewrites a column's rows in place when its id list is unchanged, instead of Destroying
        /// and re-instantiating every row. A changed list rebuilds the column from scratch.
        /// </summary>
        private void FillColumn(Column col, List<int> ids, Dictionary<int, int> held)
        {
            // Only the same ids in the same order count as unchanged. A reorder or a single added
            // or removed id triggers a full rebuild.
            bool sameOrder = col.items.Count == ids.Count;
            if (sameOrder)
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    if (col.items[i] != ids[i]) { sameOrder = false; break; }
                }
            }

            if (sameOrder)
            {
                // The unchanged path restyles the rows in place. Names, held counts, prices and
                // colors are refreshed, while icons and buttons are kept.
                for (int i = 0; i < col.rows.Count && i < col.items.Count; i++)
                    StyleRow(col.rows[i], col.items[i], HeldOf(held, col.items[i]));
            }
            else
            {
                // A rebuild destroys every row, recreates one row per id, and resets the scroll to
                // the top.
                ClearColumn(col);
                for (int i = 0; i < ids.Count; i++) CreateRow(col, i, ids[i], HeldOf(held, ids[i]));
                // Content height is rows times 30, at least 1. Example: 12 rows give 360, just
                // over the 356 viewport, so the list starts to scroll.
                col.content.sizeDelta = new Vector2(ColumnWidth, Mathf.Max(1f, ids.Count * RowHeight));
                col.content.anchoredPosition = Vector2.zero;
                if (col.scroll != null) col.scroll.verticalNormalizedPosition = 1f;
            }

            // Captions stay even while a column is empty, so the two panels are always legibly
            // "物品" and "建筑".
            col.label.text = (col.buildings ? "建筑" : "物品") + "（" + ids.Count + "）";
            // The placeholder shows only for an empty list. Its text is recomputed then because
            // the mode or unlock state may have changed.
            col.empty.gameObject.SetActive(ids.Count == 0);
            if (ids.Count == 0) col.empty.text = EmptyText(col);
        }

        /// <summary>Reapplies a row's name, price and affordability coloring in place, without
        /// recreating its icon or Button.</summary>
        private void StyleRow(GameObject row, int itemId, int held)
        {
            // Rows are found by the child Text names set in CreateRow, which are Name and Price.
            // Other Texts in the row are left alone.
            if (row == null) return;
            ItemProto proto = LDB.items.Select(itemId);
            long each = EmcPricing.Table.Get(itemId);
            // Sell mode treats every row as affordable, so only buy mode dims rows by balance.
            bool canAfford = sellMode || EmcAccount.CanAfford(each);
            bool canPlace = proto != null && proto.GridIndex > 0;

            Text[] texts = row.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                Text txt = texts[i];
                if (txt == null) continue;
                if (txt.name == "Name")
                {
                    string nameText = proto == null ? "物品 " + itemId : proto.name;
                    if (sellMode && held > 0) nameText += "  ×" + held;
                    txt.text = nameText;
                    // Name color: dim when unaffordable, normal text color when the proto has a
                    // positive GridIndex, otherwise the hint color. A missing proto also falls to
                    // the hint color.
                    txt.color = !canAfford ? DimColor
                                : canPlace ? UiFactory.TextColor
                                : HintColor;
                }
                else if (txt.name == "Price")
                {
                    txt.text = EmcUnit.Format(each) + " EMC";
                    txt.color = canAfford ? PriceColor : DimColor;
                }
            }
        }

        private static int HeldOf(Dictionary<int, int> held, int itemId)
        {
            int count;
            // Returns 0 for a null map, as in buy mode, or for an id not in the bag.
            return held != null && held.TryGetValue(itemId, out count) ? count : 0;
        }

        private string EmptyText(Column col)
        {
            // The message depends on the list mode, then on whether everything is already
            // unlocked, and finally on which column it is for.
            if (sellMode)
                return col.buildings
                    ? "背包里没有可回收的建筑（未定价/禁止交易的不会列出）。"
                    : "背包里没有可回收的物品（未定价/禁止交易的不会列出）。";
            if (TradeService.AllUnlocked)
                return col.buildings ? "没有可购买的建筑。" : "没有可购买的物品。";
            return col.buildings
                ? "还没解锁建筑。卖一个同类建筑就会解锁。"
                : "还没解锁物品。先在「我的物品」里卖点东西。";
        }

        private void RebuildRows()
        {
            // Emptying every column first makes FillColumn see a changed list and recreate all
            // rows, unless the new list is also empty.
            for (int c = 0; c < columns.Length; c++) { if (columns[c] != null) ClearColumn(columns[c]); }
            RefreshRows();
        }

        private void ClearColumn(Column col)
        {
            // The rows, items and buttons lists are cleared together. StyleRow and SetInteractable
            // rely on rows and items staying index-aligned.
            for (int i = 0; i < col.rows.Count; i++) if (col.rows[i] != null) Destroy(col.rows[i]);
            col.rows.Clear();
            col.items.Clear();
            col.buttons.Clear();
        }

        private void SetColumnMessage(Column col, string message)
        {
            // Removes the rows but keeps the caption and placeholder, with a zero count in the
            // caption.
            ClearColumn(col);
            col.label.text = (col.buildings ? "建筑" : "物品") + "（0）";
            col.empty.text = message;
            col.empty.gameObject.SetActive(true);
        }

        private void CreateRow(Column col, int index, int itemId, int held)
        {
            // Rows step 30 units down while each is 28 high, which leaves a 2-unit gap. The row's
            // root is the button rect, which is the parent of the returned label.
            float y = -index * RowHeight;
            // Only itemId is captured: StyleRow changes the shown count in place, so OnRowClick
            // reads the held count at click time.
            Text row = UiFactory.MakeButton("Row" + index, col.content, 0f, y, ColumnWidth, 28f, "", () => OnRowClick(itemId));
            row.fontSize = 12;
            row.alignment = TextAnchor.MiddleLeft;
            RectTransform rowRt = (RectTransform)row.transform.parent;
            col.rows.Add(rowRt.gameObject);
            col.items.Add(itemId);
            // Cached so SetInteractable needs no per-toggle GetComponentInChildren across every row.
            Button rowBtn = rowRt.GetComponent<Button>();
            if (rowBtn != null)
            {
                rowBtn.targetGraphic.color = RowColor;
                // A row created while an item is held starts locked. Otherwise a rebuild during a
                // hold would leave clickable rows.
                rowBtn.interactable = !lastHolding;
                col.buttons.Add(rowBtn);
            }

            // Item icon inside the row, when the proto has one.
            ItemProto proto = LDB.items.Select(itemId);
            if (proto != null && proto.iconSprite != null)
                UiFactory.MakeImage("Icon", rowRt, 2f, -3f, 24f, 24f, Color.white, proto.iconSprite);

            // The Name field starts at x 30 and ends at 196, after the 24-wide icon. Price spans
            // 198 to 286, right-aligned inside the 291-wide row. StyleRow fills both.
            UiFactory.MakeText("Name", rowRt, RowHeight, 0f, 166f, 28f, 12, TextAnchor.MiddleLeft);
            Text price = UiFactory.MakeText("Price", rowRt, 198f, 0f, 88f, 28f, 11, TextAnchor.MiddleRight);
            price.color = PriceColor;

            StyleRow(rowRt.gameObject, itemId, held);
        }

        private void OnRowClick(int itemId)
        {
            // Either Shift key switches to bulk mode.
            bool bulk = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (sellMode)
            {
                Player player = GameMain.mainPlayer;
                // The bag count is read live at click time, not from the count shown on the row.
                int held = player != null && player.package != null ? player.package.GetItemCount(itemId) : 0;
                int stack = TradeService.StackSizeOf(itemId);
                // Example: 250 held with a stack of 100 sells 100 on a plain click and 250 with
                // Shift. If the stack size is 0, the minimum is 0 and the fallback sells
                // everything held.
                int count = bulk ? held : Math.Min(stack, held);
                if (count <= 0) count = held;
                DoTrade(TradeService.SellFromPackage(itemId, count), "回收");
                return;
            }
            // Buying takes one unit, or a full stack with Shift.
            int buyCount = bulk ? TradeService.StackSizeOf(itemId) : 1;
            DoTrade(TradeService.Buy(itemId, buyCount), "购买");
        }

        // --- Trade / toast ----------------------------------------------------------------------

        private static string lastWarning;

        private void OnToggleMode()
        {
            sellMode = !sellMode;
            if (modeLabel != null) modeLabel.text = sellMode ? "列表：我的物品" : "列表：可购买";
            // The rows are rebuilt because the source list changes completely between buyable and
            // owned items. Refresh then updates labels, the Buy button and the hint.
            RebuildRows();
            Refresh();
        }

        private void OnBuyClick()
        {
            if (selectedItem <= 0)
            {
                Warn("先点「选择物品」挑一个要买的东西");
                return;
            }
            int count;
            // The quantity must parse as a positive Int32. Empty text, text that is not a number,
            // zero, negative values and overflow all fail here.
            if (!int.TryParse(countField.text, out count) || count <= 0)
            {
                Warn("先填购买数量");
                return;
            }
            DoTrade(TradeService.Buy(selectedItem, count), "购买");
        }

        /// <summary>Quick-buy chips: one unit, one stack, or the most the current balance and bag
        /// free space allow. The chosen count is written into the quantity field and bought
        /// through TradeService.Buy.</summary>
        private void OnQuickBuy(int mode)
        {
            if (selectedItem <= 0)
            {
                Warn("先点「选择物品」挑一个要买的东西");
                return;
            }
            int count;
            if (mode == 0) count = 1;
            else if (mode == 1) count = TradeService.StackSizeOf(selectedItem);
            else count = MaxAffordable(selectedItem);
            // A zero or negative count stops silently. MaxAffordable has already warned for its
            // own failures.
            if (count <= 0) return;
            // Writing the count first keeps the field consistent with what was bought, and lets
            // RefreshBuyButton enable Buy for that amount.
            countField.text = count.ToString();
            DoTrade(TradeService.Buy(selectedItem, count), "购买");
        }

        /// <summary>MAX = min(floor(balance / unitPrice), free bag space for the item) — "不超过
        /// 余额与背包空位". Clamped to int.MaxValue so the count field always carries a valid
        /// Int32.</summary>
        private static int MaxAffordable(int itemId)
        {
            EmcTable table = EmcPricing.Table;
            if (table == null || !table.IsPriced(itemId))
            {
                Warn("「" + TradeService.ItemName(itemId) + "」没有 EMC 价");
                return 0;
            }
            long each = table.Get(itemId);
            // A price of zero or less yields 0 and takes the not-enough-EMC branch. Example: a
            // balance of 1000 at 30 each gives 33.
            long byMoney = each > 0 ? EmcAccount.Balance / each : 0L;
            if (byMoney <= 0L)
            {
                Warn("EMC 不足：现有 " + EmcAccount.BalanceText);
                return 0;
            }
            // Sand is limited by money alone; every other item is also capped by free bag
            // space.
            long bySpace = itemId == EmcPricing.SandItemId ? byMoney : FreeSpaceFor(itemId);
            // Example: 33 affordable but only 20 free bag slots for the item gives 20.
            long max = Math.Min(byMoney, bySpace);
            if (max <= 0L)
            {
                Warn("背包已满，放不下「" + TradeService.ItemName(itemId) + "」");
                return 0;
            }
            // The cap keeps a large balance with a cheap item from overflowing the int cast.
            return max > int.MaxValue ? int.MaxValue : (int)max;
        }

        private static long FreeSpaceFor(int itemId)
        {
            Player player = GameMain.mainPlayer;
            // A missing player, package or grid array means no space.
            if (player == null || player.package == null || player.package.grids == null) return 0L;
            int stack = TradeService.StackSizeOf(itemId);
            long space = 0;
            StorageComponent.GRID[] grids = player.package.grids;
            for (int i = 0; i < grids.Length; i++)
            {
                // A grid holding this item adds its remaining room, at least 0. An empty grid adds
                // a full stack, and grids holding other items add nothing. Example: a stack of 100
                // with one grid of 70 and two empty grids gives 30 + 200 = 230.
                if (grids[i].itemId == itemId) space += Math.Max(0, stack - grids[i].count);
                else if (grids[i].count <= 0) space += stack;
            }
            return space;
        }

        private void OnSellSandClick()
        {
            DoTrade(TradeService.SellSand(), "沙土");
        }

        private void DoTrade(TradeResult? maybe, string tag)
        {
            // A null result ends the call without a toast or a log line.
            if (maybe == null) return;
            TradeResult result = maybe.Value;
            if (!result.Ok)
            {
                if (!string.IsNullOrEmpty(result.Message)) Warn(result.Message);
                return;
            }
            // The success line includes the balance and unlock count as they stand after the
            // trade.
            string line = "[EMC] " + tag + "：" + result.Message
                          + "（余额 " + EmcAccount.BalanceText + "，已解锁 " + EmcAccount.UnlockedCount + " 项）";
            // Per-trade success lines are debug-level unless verbose trade logging is on.
            if (Plugin.VerboseTradeLog != null && Plugin.VerboseTradeLog.Value)
                Plugin.Log.LogInfo(line);
            else
                Plugin.Log.LogDebug(line);
            // The popup shows only on success with a non-empty message. Failures already toast
            // through Warn.
            if (!string.IsNullOrEmpty(result.Message)) UIRealtimeTip.Popup(result.Message, false, 0);
            // Rows are rebuilt when a trade unlocked something, which changes the buyable list, or
            // in sell mode, where the owned counts changed.
            if (result.Unlocked || sellMode) RebuildRows();
            Refresh();
        }

        /// <summary>
        /// Toast through the game's own UIRealtimeTip and a log line. The log is deduplicated:
        /// the same message repeated back to back is logged only once.
        /// </summary>
        private static void Warn(string message)
        {
            // Only consecutive repeats are suppressed from the log. The popup shows every time.
            if (message != lastWarning)
            {
                lastWarning = message;
                Plugin.Log.LogWarning("[EMC] " + message);
            }
            UIRealtimeTip.Popup(message, false, 0);
        }

        // --- Live refresh -----------------------------------------------------------------------

        private void RefreshLive()
        {
            Player player = GameMain.mainPlayer;
            // Without a player nothing updates, including the Buy button state.
            if (player == null) return;
            if (balanceText != null && EmcAccount.Balance != lastBalanceText)
            {
                lastBalanceText = EmcAccount.Balance;
                balanceText.text = "余额：" + EmcAccount.BalanceText + " EMC";
            }
            if (sandText != null && player.sandCount != lastSandText)
            {
                lastSandText = player.sandCount;
                // Sand is formatted with thousands separators. The label redraws only when the
                // count changes.
                sandText.text = "沙土：" + player.sandCount.ToString("#,0") + "（每 " + 100 + " 沙土 = 1 EMC）";
            }
            // The row lists are rebuilt only where a trade or mode toggle changes them.
            RefreshBuyButton();
        }

        private void Refresh()
        {
            if (root == null) return;
            RefreshLive();
            RefreshRows();
            RefreshBuyButton();
            // The hint describes row clicks for the current mode: single versus Shift-click
            // behavior for selling or buying.
            if (hintText != null) hintText.text = sellMode ? "点一下卖一组，Shift+点卖光这一类。"
                                                           : "点一下买 1 个，Shift+点买一组。";
        }

        private void RefreshBuyButton()
        {
            if (buyButton == null) return;
            bool ready = selectedItem > 0;
            int count = 0;
            // Buy is enabled only with a selection, a count that parses to a positive Int32, and
            // no held item. Examples: "0" and "abc" both disable it.
            if (ready && !int.TryParse(countField.text, out count)) ready = false;
            if (ready && count <= 0) ready = false;
            buyButton.interactable = ready && !lastHolding;
        }

        /// <summary>
        /// Per-column widget references and row bookkeeping. The rows and items lists share
        /// indexes. The buttons list holds only rows that had a Button, and only SetInteractable
        /// uses it.
        /// </summary>
        private sealed class Column
        {
            public bool buildings;
            public Text label;
            public RectTransform viewport;
            public RectTransform content;
            public ScrollRect scroll;
            public Text empty;
            public readonly List<GameObject> rows = new List<GameObject>();
            public readonly List<int> items = new List<int>();
            public readonly List<Button> buttons = new List<Button>();
        }
    }
}
