/*
 * Adds a mod category to the build menu whose items are the injected protos whose BuildIndex row
 * equals ProtoInjector.BuildCategory. Ensure fills that row of the menu's static protos table and
 * clones a category button next to the existing ones, storing it at index bc of categoryButtons.
 * BeginSwitch shows the row by copying it over row SourceRow, letting the game's
 * SetCurrentCategory build the child buttons, then restoring SourceRow and setting currentCategory
 * to bc. Tick runs repeatedly: it retries placement until the button row has a real width, enables
 * the button only when some item is unlocked, returns to category 0 when none is, and refreshes
 * icons and counts for each slot. Button, cachedProtos, anchorTemplate and placed are shared by
 * all these steps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using PelleRex.Framework;
using PelleRex.Buildings.Protos;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PelleRex.Buildings.UI
{
	internal static class ModBuildCategory
	{
		/// <summary>
		/// SourceRow is the vanilla row whose button is cloned and whose protos are temporarily
		/// overwritten; RowSlots is how many columns are swapped.
		/// </summary>
		private const int SourceRow = 8;
		private const int RowSlots = 13;

		private static readonly FieldInfo ProtosField = AccessTools.Field(typeof(UIBuildMenu), "protos");
		private static readonly AccessTools.FieldRef<UIBuildMenu, Player> PlayerRef = AccessTools.FieldRefAccess<UIBuildMenu, Player>("player");
		/// <summary>
		/// One builder shared by every slot; its length is reset before each count is written.
		/// </summary>
		private static readonly StringBuilder Number = new StringBuilder(16);

		internal static UIButton Button;
		private static ItemProto[,] cachedProtos;
		private static UIButton anchorTemplate;
		private static bool placed;

		private static ItemProto[,] Protos()
		{
			// Read once from the static protos field; a null result is not cached, so the next
			// call tries again.
			if (cachedProtos != null) return cachedProtos;
			if (ProtosField == null) return null;
			cachedProtos = ProtosField.GetValue(null) as ItemProto[,];
			return cachedProtos;
		}

		private static void EnsureRow(ItemProto[,] protos)
		{
			int bc = ProtoInjector.BuildCategory;
			if (protos == null || bc < 0 || bc >= protos.GetLength(0)) return;
			int cols = protos.GetLength(1);
			foreach (ItemProto p in ProtoInjector.itemProtos)
			{
				// BuildIndex splits as row*100 + column, e.g. 1403 puts the item in row 14, column
				// 3; columns outside the table are skipped.
				if (p == null || p.BuildIndex / 100 != bc) continue;
				int col = p.BuildIndex % 100;
				if (col < 0 || col >= cols) continue;
				protos[bc, col] = p;
			}
		}

		internal static void Ensure(UIBuildMenu menu)
		{
			int bc = ProtoInjector.BuildCategory;
			if (bc < ProtoInjector.MinFreeCategory || menu == null) return;

			EnsureRow(Protos());

			// An existing button is only reinserted into the array, since the menu's
			// categoryButtons may have been reassigned.
			if (Button != null && Button.gameObject != null)
			{
				AttachToMenu(menu);
				return;
			}
			// Drops a reference whose GameObject is gone so that a new clone is made.
			Button = null;

			UIButton[] arr = menu.categoryButtons;
			if (arr == null || arr.Length == 0) return;

			// Prefers the SourceRow button as template and otherwise falls back to the last
			// non-null button.
			UIButton template = arr.Length > SourceRow ? arr[SourceRow] : null;
			if (template == null)
			{
				for (int i = arr.Length - 1; i >= 0; i--)
				{
					if (arr[i] != null) { template = arr[i]; break; }
				}
			}
			if (template == null) return;

			UIButton created = ModTab.CloneFromTemplate(template, "PelleRex.BuildCategory", bc, "改版建筑", "PelleRex 超模建筑", ModTab.SuperMinerIcon(), "改版", _ => menu.OnCategoryButtonClick(bc));
			if (created == null) return;

			PlaceAtRowEdge(created, arr, template);
			anchorTemplate = template;
			// placed stays false while the parent has no width yet, which makes Tick redo the
			// placement later.
			placed = IsParentSized(template);
			Button = created;
			AttachToMenu(menu);
		}

		private static bool IsParentSized(UIButton template)
		{
			RectTransform p = template != null ? template.transform.parent as RectTransform : null;
			return p != null && p.rect.width > 1f;
		}

		// 摆在类别栏这一排按钮的最右侧（右侧放不下时改排最左侧）。
		private static void PlaceAtRowEdge(UIButton created, UIButton[] buttons, UIButton template)
		{
			// The new button and the template are left out, so spacing is measured only from the
			// remaining buttons.
			List<UIButton> others = new List<UIButton>(buttons.Length);
			for (int i = 0; i < buttons.Length; i++)
			{
				UIButton b = buttons[i];
				if (b != null && b != created && b != template) others.Add(b);
			}

			RectTransform mt = (RectTransform)created.transform;
			RectTransform parent = template.transform.parent as RectTransform;
			if (others.Count > 0)
			{
				others.Sort(delegate (UIButton a, UIButton b) { return X(a).CompareTo(X(b)); });

				UIButton first = others[0];
				float firstX = X(first);
				// Step is the gap between the two outermost buttons on each side, 52 when there is
				// only one button or the gap is under 1.
				float firstStep = others.Count > 1 ? X(others[1]) - firstX : 52f;

				UIButton last = others[others.Count - 1];
				float lastX = X(last);
				float lastStep = others.Count > 1 ? lastX - X(others[others.Count - 2]) : 52f;
				if (lastStep < 1f) lastStep = 52f;
				if (firstStep < 1f) firstStep = 52f;

				// Example: the last button at x 400 with its neighbour at 348 gives a step of 52,
				// so the new button goes to x 452 at the same y.
				mt.anchoredPosition = new Vector2(lastX + lastStep, ((RectTransform)last.transform).anchoredPosition.y);
				created.transform.SetSiblingIndex(last.transform.GetSiblingIndex() + 1);
				// A false result keeps the right-hand spot; a true result is treated as not
				// fitting, and the button moves one step left of the first button.
				if (!ModTab.ClampIntoParent(parent, mt))
				{
					Plugin.Log.LogInfo("[EasyBuildings] 「改版」类别按钮排在类别栏最右：" + mt.anchoredPosition);
					return;
				}

				mt.anchoredPosition = new Vector2(firstX - firstStep, ((RectTransform)first.transform).anchoredPosition.y);
				created.transform.SetSiblingIndex(first.transform.GetSiblingIndex());
				ModTab.ClampIntoParent(parent, mt);
				Plugin.Log.LogWarning("[EasyBuildings] 「改版」类别按钮右侧放不下，改排在类别栏最左：" + mt.anchoredPosition);
			}
			else
			{
				// With no other buttons to measure, ModTab positions it next to the template.
				ModTab.PlaceAfter(created, template, null, 1);
			}
		}

		private static float X(UIButton b) { return ((RectTransform)b.transform).anchoredPosition.x; }

		private static void AttachToMenu(UIBuildMenu menu)
		{
			int bc = ProtoInjector.BuildCategory;
			UIButton[] src = menu.categoryButtons;
			if (src == null || Button == null) return;
			// A short array is replaced by a copy of length bc+1, so index bc always holds the mod
			// button afterwards.
			if (src.Length <= bc)
			{
				UIButton[] copy = new UIButton[bc + 1];
				Array.Copy(src, copy, src.Length);
				copy[bc] = Button;
				menu.categoryButtons = copy;
			}
			else
			{
				src[bc] = Button;
			}
		}

		internal static bool BeginSwitch(UIBuildMenu menu, int category)
		{
			int bc = ProtoInjector.BuildCategory;
			// True lets the original switch run for every category except the mod one.
			if (bc < 12 || category != bc) return true;

			// Without a player the switch is cancelled and the menu stays where it was.
			if (PlayerRef(menu) == null) return false;

			ItemProto[,] protos = Protos();
			if (protos == null) return true;
			EnsureRow(protos);

			// Row SourceRow is saved and replaced by the mod row so the game's own category code
			// lays out the mod items.
			ItemProto[] save = new ItemProto[RowSlots];
			for (int i = 0; i < RowSlots; i++)
			{
				save[i] = protos[SourceRow, i];
				protos[SourceRow, i] = protos[bc, i];
			}

			try
			{
				menu.SetCurrentCategory(SourceRow);
			}
			finally
			{
				// Restored in finally, so row SourceRow is intact even if SetCurrentCategory
				// throws.
				for (int i = 0; i < RowSlots; i++) protos[SourceRow, i] = save[i];
			}
			// Set after the call so the menu reports the mod category, not SourceRow, as current.
			menu.currentCategory = bc;

			SyncCategoryHighlight(menu, bc);
			// The tip shown for SourceRow is hidden because it belongs to the vanilla row.
			HideRowTip(menu);

			return false;
		}

		/// <summary>
		/// With no factory under the player (off the planet) nothing can be built from the mod row,
		/// so an open mod category gives the menu back to category 0.
		/// </summary>
		internal static void GuardFactoryGone(UIBuildMenu menu)
		{
			int bc = ProtoInjector.BuildCategory;
			if (bc < 12 || menu == null || menu.currentCategory != bc) return;
			Player player = PlayerRef(menu);
			if (player != null && player.factory != null) return;
			menu.SetCurrentCategory(0);
		}

		internal static void Tick(UIBuildMenu menu)
		{
			int bc = ProtoInjector.BuildCategory;
			if (bc < ProtoInjector.MinFreeCategory || menu == null) return;

			Ensure(menu);
			// Placement is retried on each tick until the parent has a width over 1.
			if (!placed && Button != null)
			{
				PlaceAtRowEdge(Button, menu.categoryButtons, anchorTemplate != null ? anchorTemplate : Button);
				placed = IsParentSized(anchorTemplate != null ? anchorTemplate : Button);
			}

			Player player = PlayerRef(menu);
			if (player == null) return;
			ItemProto[,] protos = Protos();
			if (protos == null) return;

			// showButtonsAnyways enables the button outright; otherwise the loop stops at the
			// first unlocked item.
			bool any = menu.showButtonsAnyways;
			for (int col = 0; col < RowSlots && !any; col++)
			{
				ItemProto p = protos[bc, col];
				if (p != null && GameMain.history != null && GameMain.history.ItemUnlocked(p.ID))
					any = true;
			}

			UIButton cat = Button;
			if (cat != null && cat.button != null)
			{
				cat.button.interactable = any;
				cat.highlighted = menu.currentCategory == bc;
			}
			if (menu.currentCategory != bc) return;
			// If the mod category is open with nothing unlocked, the menu falls back to category
			// 0.
			if (!any) { menu.SetCurrentCategory(0); return; }

			RefreshRow(menu, protos, player, bc, menu.showButtonsAnyways);
			HideRowTip(menu);
		}

		private static void RefreshRow(UIBuildMenu menu, ItemProto[,] protos, Player player, int bc, bool showButtonsAnyways)
		{
			StorageComponent package = player.package;
			if (package == null) return;

			// Slot count is capped by 12 and by the shortest child array, so no index below runs
			// past any of them.
			int n = 12;
			if (menu.childButtons != null) n = Mathf.Min(n, menu.childButtons.Length);
			if (menu.childBgs != null) n = Mathf.Min(n, menu.childBgs.Length);
			if (menu.childIcons != null) n = Mathf.Min(n, menu.childIcons.Length);
			if (menu.childNumTexts != null) n = Mathf.Min(n, menu.childNumTexts.Length);
			if (menu.childTips != null) n = Mathf.Min(n, menu.childTips.Length);

			for (int i = 0; i < n; i++)
			{
				UIButton child = menu.childButtons[i];
				if (child == null || child.button == null) continue;

				ItemProto p = protos[bc, i];
				if (p == null) { ResetSlot(menu, child, i); continue; }

				menu.childBgs[i].sprite = menu.normalBg;

				bool unlocked = showButtonsAnyways || (GameMain.history != null && GameMain.history.ItemUnlocked(p.ID));
				if (!unlocked) { ResetSlot(menu, child, i); continue; }

				child.tips.itemId = p.ID;
				child.tips.itemInc = 0;
				child.tips.itemCount = 0;
				child.tips.corner = 8;
				child.tips.delay = 0.2f;
				child.tips.type = UIButton.ItemTipType.BuildMenu;
				child.tips.tipTitle = "";
				child.tips.tipText = "";
				child.button.gameObject.SetActive(true);

				int count = package.GetItemCount(p.ID);
				bool inhand = player.inhandItemId == p.ID;
				// The held stack is added, so the count includes items in hand.
				if (inhand) count += player.inhandItemCount;

				// The buffer is pre-filled with six spaces for WriteKMG and trimmed afterwards; a
				// count of 0 shows no text.
				Number.Length = 0;
				Number.Append(' ', 6);
				StringBuilderUtility.WriteKMG(Number, 5, count, false, '\u2009', ' ');
				menu.childNumTexts[i].text = count > 0 ? Number.ToString().Trim() : "";

				child.button.interactable = true;
				menu.childIcons[i].sprite = p.iconSprite;
				if (menu.childIcons[i].maskable) menu.childIcons[i].maskable = false;
				menu.childTips[i].color = menu.tipTextColor;
				// The slot is highlighted while its item is in hand.
				child.highlighted = inhand;
			}
		}

		private static void ResetSlot(UIBuildMenu menu, UIButton child, int i)
		{
			child.tips.itemId = 0;
			child.tips.itemInc = 0;
			child.tips.itemCount = 0;
			child.tips.type = UIButton.ItemTipType.BuildMenu;
			child.tips.tipTitle = "";
			child.tips.tipText = "";
			child.button.interactable = false;
			child.highlighted = false;
			child.button.gameObject.SetActive(false);
			// Each array is bounds- and null-checked here, as ResetSlot does not rely on the
			// caller's cap.
			if (menu.childBgs != null && i < menu.childBgs.Length && menu.childBgs[i] != null)
				menu.childBgs[i].sprite = menu.normalBg;
			if (menu.childIcons != null && i < menu.childIcons.Length && menu.childIcons[i] != null)
				menu.childIcons[i].sprite = null;
			if (menu.childNumTexts != null && i < menu.childNumTexts.Length && menu.childNumTexts[i] != null)
				menu.childNumTexts[i].text = "";
		}

		private static void SyncCategoryHighlight(UIBuildMenu menu, int bc)
		{
			UIButton[] buttons = menu.categoryButtons;
			if (buttons == null) return;
			for (int i = 0; i < buttons.Length; i++)
			{
				// Only index bc is highlighted; the mod button must already sit at that index in
				// the array.
				if (buttons[i] != null) buttons[i].highlighted = i == bc;
			}
		}

		private static void HideRowTip(UIBuildMenu menu)
		{
			// Does nothing unless the mod category is current, so the vanilla row keeps its tip
			// otherwise.
			if (menu.currentCategory != ProtoInjector.BuildCategory) return;
			Text[] tips = menu.categoryTips;
			if (tips == null || tips.Length <= SourceRow) return;
			Text tip = tips[SourceRow];
			if (tip != null) tip.gameObject.SetActive(false);
		}
	}
}
