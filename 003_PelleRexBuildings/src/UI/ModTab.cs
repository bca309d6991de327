/*
 * Adds an extra page tab to the game's item picker, recipe picker and replicator window by cloning
 * the window's second type button, recolouring it with an accent palette and placing it along the
 * row of type buttons. Each EnsureTabs overload keeps its button in a static field and builds it
 * only when that is missing, through EnsurePickerTab. EnsurePickerTab chains CloneFromTemplate,
 * then PlaceAfter, and attaches a press handler that calls SwitchPage. SwitchPage and SelectRecipe
 * find the window's own methods by name through reflection and cache the MethodInfo per type, so
 * later calls skip the lookup. HideTabs reads a filter flag and, when hiding, forces the item
 * picker's currentType field back to 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PelleRex.Buildings.Protos;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI
{
    internal static class ModTab
    {
        internal const string TabName = "改版建筑";
        internal const string TabTipText = "PelleRex 超模建筑";

        /// <summary>
        /// Normal fill of the tab; the hover, pressed and disabled variants below feed the button
        /// transition, so the tab keeps this palette in every state.
        /// </summary>
        internal static readonly Color Accent = new Color(0.25f, 0.62f, 0.85f, 1f);
        internal static readonly Color AccentHover = new Color(0.36f, 0.76f, 1f, 1f);
        internal static readonly Color AccentPressed = new Color(0.17f, 0.46f, 0.68f, 1f);
        internal static readonly Color AccentDisabled = new Color(0.30f, 0.33f, 0.36f, 0.65f);

        /// <summary>
        /// One cached tab per window type; EnsureTabs rebuilds a tab when the field is null or its
        /// GameObject compares equal to null, which Unity's overloaded == also reports for
        /// destroyed objects.
        /// </summary>
        internal static UIButton ItemPickerTab;
        internal static UIButton RecipePickerTab;
        internal static UIButton ReplicatorTab;

        /// <summary>
        /// Reflected method caches keyed by window type; a cached null entry is looked up again on
        /// the next call because the TryGetValue check also tests the value for null.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> SwitchMethods = new Dictionary<Type, MethodInfo>();
        private static readonly Dictionary<Type, MethodInfo> SelectIndexMethods = new Dictionary<Type, MethodInfo>();
        /// <summary>
        /// Ref accessor to the picker's currentType field, created on the first HideTabs call that
        /// hides the tab.
        /// </summary>
        private static AccessTools.FieldRef<UIItemPicker, int> itemPickerCurrentType;

        // 页签图标取超级矿机的图标；拿不到就回退 null，由调用方改用纯文字。
        internal static Sprite SuperMinerIcon()
        {
            // Any exception from the proto lookup returns null, the same result as a missing
            // proto.
            try
            {
                ItemProto proto = LDB.items.Select(ProtoInjector.SuperMiner);
                return proto != null ? proto.iconSprite : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 从模板复制一个按钮。label 非 null 时模板里的第一个文字标签显示成它。
        internal static UIButton CloneFromTemplate(UIButton template, string name, int data,
            string tipTitle, string tipText, Sprite icon, string label, Action<int> onPress)
        {
            if (template == null)
                return null;

            Transform parent = template.transform.parent;
            if (parent == null)
                return null;

            // Looking for an existing child by name keeps repeated calls from stacking duplicates:
            // an earlier clone is returned as is, while a same-named child without a UIButton is
            // destroyed and rebuilt.
            Transform existing = parent.Find(name);
            if (existing != null)
            {
                UIButton reused = existing.GetComponent<UIButton>();
                if (reused != null)
                    return reused;
                UnityEngine.Object.Destroy(existing.gameObject);
            }

            // With worldPositionStays set to false, the clone keeps the template's local layout
            // values under the shared parent.
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            if (go == null)
                return null;

            go.name = name;
            // The clone sits directly after the template in sibling order and stays inactive until
            // it is fully configured and activated at the end of the method.
            go.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
            go.SetActive(false);

            Button button = go.GetComponent<Button>();
            // Runtime listeners on the Unity Button are cleared; the press handler is attached
            // later through UIButton.onClick instead.
            if (button != null)
                button.onClick.RemoveAllListeners();

            Image outer = go.GetComponent<Image>();
            if (outer != null)
            {
                outer.color = Accent;
                outer.raycastTarget = true;
            }

            // Inactive children are included. With a label, only the first text shows it and all
            // others are blanked and hidden; without a label every text is hidden, so a template
            // with three texts ends up with at most one visible.
            UnityEngine.UI.Text[] templateTexts = go.GetComponentsInChildren<UnityEngine.UI.Text>(true);
            for (int t = 0; t < templateTexts.Length; t++)
            {
                if (label != null && t == 0)
                {
                    templateTexts[t].text = label;
                    templateTexts[t].gameObject.SetActive(true);
                }
                else
                {
                    templateTexts[t].text = "";
                    templateTexts[t].gameObject.SetActive(false);
                }
            }

            // 保留第一个带精灵的子图像，其余的一律关掉。
            Image iconImg = null;
            // The outer image and sprite-less images are skipped, so the first child image that
            // has a sprite becomes the icon slot.
            foreach (Image childImage in go.GetComponentsInChildren<Image>(true))
            {
                if (childImage == null || childImage.gameObject == go || childImage.sprite == null)
                    continue;
                if (iconImg == null)
                {
                    iconImg = childImage;
                    continue;
                }
                childImage.gameObject.SetActive(false);
            }

            if (icon != null)
            {
                if (iconImg != null)
                {
                    iconImg.sprite = icon;
                    iconImg.enabled = true;
                }
                else
                {
                    // No child icon image exists, so a new icon is inset 14% from each edge.
                    // It ignores raycasts so clicks still land on the outer image.
                    GameObject iconRoot = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                    RectTransform iconTrans = (RectTransform)iconRoot.transform;
                    iconTrans.SetParent(go.transform, false);
                    iconTrans.anchorMin = new Vector2(0.14f, 0.14f);
                    iconTrans.anchorMax = new Vector2(0.86f, 0.86f);
                    iconTrans.offsetMin = Vector2.zero;
                    iconTrans.offsetMax = Vector2.zero;
                    Image iconImage = iconRoot.GetComponent<Image>();
                    iconImage.sprite = icon;
                    iconImage.preserveAspect = true;
                    iconImage.raycastTarget = false;
                    iconImg = iconImage;
                }
            }
            else if (iconImg != null)
            {
                iconImg.gameObject.SetActive(false);
            }

            UIButton tab = go.GetComponent<UIButton>();
            if (tab == null)
                tab = go.AddComponent<UIButton>();

            tab.data = data;
            // The tip settings are read, edited and assigned back; zeroing the item fields and
            // choosing the Text type makes the tooltip show only the title and text.
            UIButton.TipSettings tips = tab.tips;
            tips.itemId = 0;
            tips.itemCount = 0;
            tips.itemInc = 0;
            tips.corner = 8;
            tips.delay = 0.2f;
            tips.type = UIButton.ItemTipType.Text;
            tips.tipTitle = tipTitle;
            tips.tipText = tipText;
            tab.tips = tips;

            if (outer != null)
            {
                // Built only when the clone has an outer image. It replaces the template's
                // transitions; sizes of 1 mean hover and press change only the colour, not the
                // scale.
                tab.transitions = new UIButton.Transition[]
                {
                    new UIButton.Transition
                    {
                        target = outer,
                        damp = 0.15f,
                        mouseoverSize = 1f,
                        pressedSize = 1f,
                        normalColor = Accent,
                        mouseoverColor = AccentHover,
                        pressedColor = AccentPressed,
                        disabledColor = AccentDisabled,
                        highlightColorOverride = AccentHover,
                        highlightSizeMultiplier = 1f,
                        highlightColorMultiplier = 1f,
                        highlightAlphaMultiplier = 1f
                    }
                };
            }

            // The handler receives an int argument, which EnsurePickerTab's handler ignores.
            if (onPress != null)
                tab.onClick += onPress;

            go.SetActive(true);
            return tab;
        }

        // 按数量摆放：以模板与左/上一个按钮的相对位置为准线走整数步长。
        internal static void PlaceAfter(UIButton clone, UIButton template, UIButton previous, int steps)
        {
            if (clone == null || template == null)
                return;

            RectTransform cloneRt = (RectTransform)clone.transform;
            RectTransform templateRt = (RectTransform)template.transform;
            // The default step is 52 px to the right. When the offset from previous to template
            // exceeds 1 px (sqrMagnitude above 1), that offset is used instead: with previous at
            // x=0, template at x=50 and steps 2, the clone lands at 50 + 50×2 = 150.
            Vector2 step = new Vector2(52f, 0f);
            if (previous != null)
            {
                RectTransform prevRt = (RectTransform)previous.transform;
                Vector2 delta = templateRt.anchoredPosition - prevRt.anchoredPosition;
                if (delta.sqrMagnitude > 1f)
                    step = delta;
            }

            // Clamping to at least one step keeps the clone from landing on top of the template.
            if (steps < 1)
                steps = 1;

            cloneRt.anchoredPosition = templateRt.anchoredPosition + step * steps;

            RectTransform parent = templateRt.parent as RectTransform;
            if (parent != null)
                ClampIntoParent(parent, cloneRt);
        }

        // 包围盒包括子对象，不只看自身的矩形。
        internal static bool ClampIntoParent(RectTransform parent, RectTransform child)
        {
            if (parent == null || child == null)
                return false;

            try
            {
                Rect parentRect = parent.rect;
                // A parent 1 px wide or less is not measured and nothing moves.
                if (parentRect.width <= 1f)
                    return false;

                // The bounds are in the parent's local space and include the child's descendants.
                // The right edge is checked first: with parent xMax 200 and child max.x 230, dx =
                // 198 − 230 = −32 and the child shifts 32 px left.
                Bounds childBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(parent, child);
                const float inset = 2f;
                float dx = 0f;
                if (childBounds.max.x > parentRect.xMax - inset)
                    dx = (parentRect.xMax - inset) - childBounds.max.x;
                else if (childBounds.min.x < parentRect.xMin + inset)
                    dx = (parentRect.xMin + inset) - childBounds.min.x;

                if (dx != 0f)
                {
                    child.anchoredPosition += new Vector2(dx, 0f);
                    return true;
                }
            }
            catch (Exception)
            {
            }

            // Returns true only when the child was moved; a failure inside the try also returns
            // false.
            return false;
        }

        internal static void SyncHighlight(UIButton tab, int currentPage, int ourPage)
        {
            if (tab == null)
                return;

            // While its own page is showing, the tab is highlighted and not interactable, so
            // pressing it again does nothing; for example, currentPage 3 and ourPage 3 give
            // highlighted true and interactable false.
            tab.highlighted = (currentPage == ourPage);
            if (tab.button != null)
                tab.button.interactable = (currentPage != ourPage);
        }

        // 切到专属页统一走原版的 OnTypeButtonClick。
        internal static void SwitchPage(object picker, Type pickerType, int page)
        {
            try
            {
                if (picker == null || pickerType == null)
                    return;

                if (!SwitchMethods.TryGetValue(pickerType, out MethodInfo method) || method == null)
                {
                    method = AccessTools.Method(pickerType, "OnTypeButtonClick");
                    SwitchMethods[pickerType] = method;
                }

                if (method == null)
                {
                    Plugin.Log.LogWarning("[EasyBuildings] 找不到 " + pickerType.Name + ".OnTypeButtonClick，无法切换专属页。");
                    return;
                }

                // The page is passed as the single argument. Exceptions from the lookup or from
                // the invoked method are caught below, and only their message is logged.
                method.Invoke(picker, new object[] { page });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[EasyBuildings] 切换专属页失败：" + e.Message);
            }
        }

        internal static UIButton EnsurePickerTab(object picker, Type pickerType, UIButton first, UIButton second)
        {
            // Below page 3 no tab is built and null is returned. Page 3 puts the tab one step
            // after the second button and page 4 puts it two steps after, leaving a slot for each
            // page in between.
            int page = ProtoInjector.ItemPage;
            if (page < 3)
                return null;

            Sprite icon = SuperMinerIcon();
            // The text label is used only when the icon could not be loaded.
            UIButton result = CloneFromTemplate(second, "PelleRex.ModPageTab", page, TabName, TabTipText,
                icon, icon == null ? "改版" : null,
                _ => SwitchPage(picker, pickerType, page));
            PlaceAfter(result, second, first, page - 2);
            return result;
        }

        internal static UIButton EnsureTabs(UIItemPicker picker)
        {
            if (ItemPickerTab == null || ItemPickerTab.gameObject == null)
                ItemPickerTab = EnsurePickerTab(picker, typeof(UIItemPicker), picker.typeButton1, picker.typeButton2);
            return ItemPickerTab;
        }

        internal static UIButton EnsureTabs(UIRecipePicker picker)
        {
            if (RecipePickerTab == null || RecipePickerTab.gameObject == null)
                RecipePickerTab = EnsurePickerTab(picker, typeof(UIRecipePicker), picker.typeButton1, picker.typeButton2);
            return RecipePickerTab;
        }

        internal static UIButton EnsureTabs(UIReplicatorWindow picker)
        {
            if (ReplicatorTab == null || ReplicatorTab.gameObject == null)
                ReplicatorTab = EnsurePickerTab(picker, typeof(UIReplicatorWindow), picker.typeButton1, picker.typeButton2);
            return ReplicatorTab;
        }

        // 页签的可见性由 ItemPickerFilter 决定；隐藏时把选择器切回第 1 页。
        internal static void HideTabs(UIItemPicker picker)
        {
            // The tab is built here if needed before its visibility is set, and a missing tab ends
            // the call.
            UIButton tab = EnsureTabs(picker);
            if (tab == null || tab.gameObject == null)
                return;

            bool hide = Framework.UI.ItemPickerFilter.ShouldHideModTab;
            tab.gameObject.SetActive(!hide);
            if (!hide)
                return;

            if (itemPickerCurrentType == null)
                itemPickerCurrentType = AccessTools.FieldRefAccess<UIItemPicker, int>("currentType");
            // The field is written directly rather than through SwitchPage.
            itemPickerCurrentType(picker) = 1;
        }

        // 先切到专属页，再按索引选中配方。
        internal static void SelectRecipe(object window, Type windowType, int page, int index, bool notify)
        {
            // The page switch comes first, so the index refers to the dedicated page. Unlike
            // SwitchPage, exceptions from the lookup or Invoke below are not caught here.
            SwitchPage(window, windowType, page);

            if (!SelectIndexMethods.TryGetValue(windowType, out MethodInfo method) || method == null)
            {
                method = AccessTools.Method(windowType, "SetSelectedRecipeIndex");
                SelectIndexMethods[windowType] = method;
            }

            if (method == null)
            {
                Plugin.Log.LogWarning("[EasyBuildings] 找不到 " + windowType.Name + ".SetSelectedRecipeIndex，无法选中专属页配方。");
                return;
            }

            method.Invoke(window, new object[] { index, notify });
        }
    }
}
