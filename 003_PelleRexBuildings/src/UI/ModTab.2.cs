/*
 * Adds an extra tab to the game's item/recipe pickers by cloning a native tab button instead of
 * building Unity controls by hand. EnsurePickerTab is the entry point. It takes the super miner
 * icon, has CloneFromTemplate copy the second native tab with that icon and the accent colours,
 * and wires a press to SwitchPage. PlaceAfter then moves the clone further along the row and calls
 * ClampIntoParent to keep it inside the visible area. SwitchPage reaches the picker's
 * OnTypeButtonClick by reflection and caches the method per picker type in a static dictionary.
 * SyncHighlight is separate: callers must run it whenever the picker's current page changes.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;
using PelleRex.Buildings.Protos;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI
{
    // 「改版建筑」分页控制（挂在原版选择器上）。
    // 克隆原生分页按钮，不手搓 Unity 控件；图标取本体超级采矿机。
    internal static class ModTab
    {
        /// <summary>
        /// TabName becomes the tooltip title of the cloned tab and TabTipText its tooltip body.
        /// </summary>
        internal const string TabName = "改版建筑";
        internal const string TabTipText = "PelleRex 超模建筑";

        // 克隆出的分页按钮（首次克隆后常驻，复用而不销毁）
        internal static UIButton ItemPickerTab;
        internal static UIButton RecipePickerTab;
        internal static UIButton ReplicatorTab;

        // 本模组强调色：区分原版页
        internal static readonly Color Accent = new Color(0.25f, 0.62f, 0.85f, 1f);
        /// <summary>
        /// AccentHover serves both as the mouseover colour and as highlightColorOverride in the
        /// tab's transition, so the selected tab shows the same colour as a hovered one.
        /// </summary>
        internal static readonly Color AccentHover = new Color(0.36f, 0.76f, 1f, 1f);
        internal static readonly Color AccentPressed = new Color(0.17f, 0.46f, 0.68f, 1f);
        internal static readonly Color AccentDisabled = new Color(0.30f, 0.33f, 0.36f, 0.65f);

        /// <summary>超级采矿机的图标；取不到时返回 null。</summary>
        internal static Sprite SuperMinerIcon()
        {
            // Any exception during the lookup is swallowed and turned into null; EnsurePickerTab
            // then falls back to a text label.
            try
            {
                ItemProto enrichedMiner = LDB.items.Select(ProtoInjector.SuperMiner);
                return enrichedMiner != null ? enrichedMiner.iconSprite : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// 由原生分页按钮克隆出一个同构新标签；同名按钮已存在时直接复用。
        /// </summary>
        internal static UIButton CloneFromTemplate(UIButton template, string name, int data, string tipTitle, string tipText, Sprite icon, string label, Action<int> onPress)
        {
            // Both the template and its parent are required: the clone is created under that
            // parent and the name lookup below searches it.
            if (template == null) return null;
            Transform parent = template.transform.parent;
            if (parent == null) return null;

            // 克隆按「名字」幂等复用：撞重名时直接采纳那枚按钮而不叠加第二个页
            Transform existing = parent.Find(name);
            // An adopted button is returned as it is; the data, tips, icon and onPress passed on
            // this call are not applied to it.
            if (existing != null)
            {
                UIButton adopt = existing.GetComponent<UIButton>();
                if (adopt != null) return adopt;
                UnityEngine.Object.Destroy(existing.gameObject);   // 占名却不是按钮：清掉再建
            }

            // worldPositionStays is false, so the clone keeps the template's local layout values
            // under the same parent.
            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
            if (go == null) return null;
            go.name = name;
            // Placing the clone right after the template in sibling order keeps it drawn and
            // ordered next to the native tabs.
            go.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
            // The object stays inactive while it is reconfigured and is switched on only at the
            // end of this method.
            go.SetActive(false);   // 先隐藏：配置完成后再显示

            // 清空克隆来的点击监听
            Button btn = go.GetComponent<Button>();
            if (btn != null) btn.onClick.RemoveAllListeners();

            // 底色：统一换成本模组强调色
            Image bg = go.GetComponent<Image>();
            // The background stays a raycast target because it is the button's click area; the
            // icon added below opts out of raycasts.
            if (bg != null) { bg.color = Accent; bg.raycastTarget = true; }

            // Inactive children are included. With a label, only the first Text shows it and every
            // other Text is blanked and hidden; with a null label, all texts are hidden. For
            // example, two texts and label "改版" give texts[0] = "改版" and texts[1] hidden.
            Text[] texts = go.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (label != null && i == 0) { texts[i].text = label; texts[i].gameObject.SetActive(true); }
                else { texts[i].text = ""; texts[i].gameObject.SetActive(false); }
            }

            // 找原生图标 Image（排除背景本身：背景必须保留作为点击热区）
            Image iconImg = null;
            // The first child Image that has a sprite becomes the icon slot, and later
            // sprite-bearing images are hidden. The root Image and any sprite-less Images are
            // skipped and left untouched.
            Image[] imgs = go.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < imgs.Length; i++)
            {
                if (imgs[i] == null || imgs[i].gameObject == go) continue;
                if (imgs[i].sprite == null) continue;
                if (iconImg == null) { iconImg = imgs[i]; } else { imgs[i].gameObject.SetActive(false); }
            }
            // There are three cases. With an icon and an existing slot, the sprite is swapped.
            // With an icon and no slot, a new child is built. With no icon, the slot is hidden so
            // the text label stands alone.
            if (icon != null)
            {
                if (iconImg != null)
                {
                    // 直接换掉原生图标 Image 的 sprite
                    iconImg.sprite = icon;
                    iconImg.enabled = true;
                }
                else
                {
                    GameObject iconGo = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                    RectTransform iconRt = iconGo.transform as RectTransform;
                    iconRt.SetParent(go.transform, false);
                    // The anchors inset the icon by 14% on every side, and the zero offsets make
                    // it stretch to 72% of the button. A 40-pixel button gets a 28.8-pixel icon
                    // area.
                    iconRt.anchorMin = new Vector2(0.14f, 0.14f);
                    iconRt.anchorMax = new Vector2(0.86f, 0.86f);
                    iconRt.offsetMin = Vector2.zero;
                    iconRt.offsetMax = Vector2.zero;
                    Image iconImage = iconGo.GetComponent<Image>();
                    iconImage.sprite = icon;
                    iconImage.preserveAspect = true;
                    iconImage.raycastTarget = false;   // 图标自己不抢点击，热区归背景 Image
                    iconImg = iconImage;
                }
            }
            else if (iconImg != null)
            {
                iconImg.gameObject.SetActive(false);
            }

            UIButton comp = go.GetComponent<UIButton>();
            // The clone normally carries the template's UIButton; AddComponent covers a template
            // without one.
            if (comp == null) comp = go.AddComponent<UIButton>();
            // data holds the page number that this tab switches to.
            comp.data = data;
            // The tip is edited on a local copy and written back in one assignment. The item
            // fields are zeroed and the type is set to Text, so the tooltip shows only the title
            // and text.
            UIButton.TipSettings tips = comp.tips;
            tips.itemId = 0; tips.itemCount = 0; tips.itemInc = 0; tips.corner = 8; tips.delay = 0.2f;
            tips.type = UIButton.ItemTipType.Text;
            tips.tipTitle = tipTitle;
            tips.tipText = tipText;
            comp.tips = tips;

            if (bg != null)
            {
                // Any cloned transitions are replaced by a single one on the background. With both
                // size factors at 1 there is no scaling, only a colour fade with damp 0.15.
                comp.transitions = new[]
                {
                    new UIButton.Transition
                    {
                        target = bg, damp = 0.15f, mouseoverSize = 1f, pressedSize = 1f,
                        normalColor = Accent, mouseoverColor = AccentHover,
                        pressedColor = AccentPressed, disabledColor = AccentDisabled,
                        highlightColorOverride = AccentHover, highlightSizeMultiplier = 1f,
                        highlightColorMultiplier = 1f, highlightAlphaMultiplier = 1f
                    }
                };
            }
            // onPress is added only to freshly cloned buttons; the adopt path returns before
            // reaching this line.
            if (onPress != null) comp.onClick += onPress;

            go.SetActive(true);
            return comp;
        }

        /// <summary>
        /// 把克隆件摆到模板按钮之后第 steps 格：格距取模板与 previous 的实际坐标差（默认水平 52），
        /// 再夹进父节点的视口，避免被裁掉。
        /// </summary>
        internal static void PlaceAfter(UIButton clone, UIButton template, UIButton previous, int steps)
        {
            if (clone == null || template == null) return;
            RectTransform rt = clone.transform as RectTransform;
            RectTransform tr = template.transform as RectTransform;

            // 格距：沿模板与前一按钮的实际坐标差前进
            Vector2 step = new Vector2(52f, 0f);
            // The spacing follows the real gap between previous and template once it exceeds 1
            // pixel (sqrMagnitude > 1). For example, first at (0,0) and second at (60,0) give step
            // (60,0), so steps 3 puts the clone at second + (180,0).
            if (previous != null)
            {
                RectTransform pr = previous.transform as RectTransform;
                Vector2 delta = tr.anchoredPosition - pr.anchoredPosition;
                if (delta.sqrMagnitude > 1f) step = delta;
            }
            // Steps below 1 are raised to 1, so the clone never lands on top of the template.
            if (steps < 1) steps = 1;
            rt.anchoredPosition = tr.anchoredPosition + step * steps;

            // 夹进模板的直接父节点（与模板按钮处于同一父下，视口裁剪以它为准）
            RectTransform parent = tr.parent as RectTransform;
            // The clamp uses the template's direct parent, the same parent the clone was created
            // under.
            if (parent != null) ClampIntoParent(parent, rt);
        }

        /// <summary>把 child（相对 parent 测量的边界）水平夹进 parent 的 rect 内。</summary>
        internal static bool ClampIntoParent(RectTransform parent, RectTransform child)
        {
            if (parent == null || child == null) return false;
            try
            {
                Rect field = parent.rect;
                // A parent 1 pixel wide or narrower is skipped and false is returned.
                if (field.width <= 1f) return false;

                // The child's bounds are measured in the parent's local space, so they compare
                // directly with parent.rect.
                Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(parent, child);
                float deltaX = 0f;
                // A 2-pixel inner margin is kept, and right overflow is checked first. With xMax
                // 300 and a child max.x of 330, deltaX = 298 − 330 = −32, which shifts the child
                // left. A child wider than the field only gets its right edge corrected.
                if (b.max.x > field.xMax - 2f) deltaX = (field.xMax - 2f) - b.max.x;
                else if (b.min.x < field.xMin + 2f) deltaX = (field.xMin + 2f) - b.min.x;

                if (deltaX != 0f)
                {
                    child.anchoredPosition += new Vector2(deltaX, 0f);
                    return true;
                }
                return false;
            }
            catch (Exception) { return false; }
        }

        /// <summary>刷新我们页按钮的激活态。</summary>
        internal static void SyncHighlight(UIButton tab, int currentPage, int ourPage)
        {
            if (tab == null) return;
            tab.highlighted = (currentPage == ourPage);
            // The active tab is also made non-interactable, so clicking the page already shown
            // does nothing; a null tab.button skips only this step.
            if (tab.button != null) tab.button.interactable = !(currentPage == ourPage);
        }

        /// <summary>
        /// The cache is keyed by picker type and shared by all pickers. A null result is stored
        /// too, but the lookup below retries whenever the cached entry is null.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> SwitchMethods = new Dictionary<Type, MethodInfo>();

        /// <summary>
        /// 切换专属页：反射调用选择器的 OnTypeButtonClick(page)，方法按选择器类型缓存。
        /// </summary>
        internal static void SwitchPage(object picker, Type pickerType, int page)
        {
            try
            {
                if (picker == null || pickerType == null) return;

                if (!SwitchMethods.TryGetValue(pickerType, out MethodInfo mi) || mi == null)
                {
                    mi = AccessTools.Method(pickerType, "OnTypeButtonClick");
                    SwitchMethods[pickerType] = mi;
                }
                if (mi == null)
                {
                    Plugin.Log.LogWarning("[EasyBuildings] 找不到 " + pickerType.Name + ".OnTypeButtonClick，无法切换专属页。");
                    return;
                }
                // The page is passed as a boxed int. A mismatched signature, or an exception
                // thrown inside the method (wrapped by reflection as TargetInvocationException),
                // ends in the catch below.
                mi.Invoke(picker, new object[] { page });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[EasyBuildings] 切换专属页失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 在第二个原生分页按钮旁克隆一个「改版建筑」按钮，点击后切到专属页（ProtoInjector.ItemPage）。
        /// </summary>
        internal static UIButton EnsurePickerTab(object picker, Type pickerType, UIButton first, UIButton second)
        {
            int page = ProtoInjector.ItemPage;
            // With a page number below 3, no tab is created and null is returned.
            if (page < 3) return null;   // 页码小于 3 时不建专属页

            Sprite icon = SuperMinerIcon();
            // A text label is given only when no icon was found. The handler captures picker,
            // pickerType and page. PlaceAfter below moves page − 2 steps beyond the second tab, so
            // page 3 sits one step after it and page 5 three steps. A null clone passes through
            // PlaceAfter harmlessly.
            UIButton clone = CloneFromTemplate(second, "PelleRex.ModPageTab", page, TabName, TabTipText, icon,
                icon == null ? "改版" : null,   // 没图标时给文字兜底
                _ => { SwitchPage(picker, pickerType, page); });

            // 摆到模板按钮之后
            PlaceAfter(clone, second, first, page - 2);
            return clone;
        }
    }
}
