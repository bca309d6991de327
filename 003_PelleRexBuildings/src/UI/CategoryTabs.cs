/*
 * Harmony patches add an extra type tab to the item picker, the recipe picker and the replicator
 * window, keeping one tab per window in ModTab's static fields. Each tab is built after the
 * window's _OnCreate and rebuilt before _OnOpen if the field is still null, and SyncHighlight runs
 * after every type-button click. Opening the item picker also shows or hides its tab according to
 * ItemPickerFilter. A prefix on the replicator's SetSelectedRecipe handles recipes placed on the
 * mod page: it switches to that page and selects the slot directly, skipping the game's own
 * selection.
 */
using PelleRex.Buildings.Protos;
using HarmonyLib;
using UnityEngine;

namespace PelleRex.Buildings.UI
{
	[HarmonyPatch(typeof(UIItemPicker), "_OnCreate")]
	internal static class Patch_ItemPickerTabCreate
	{
		private static void Postfix(UIItemPicker __instance)
		{
			// The window's two existing type buttons are passed in; a failure is only logged, and
			// the open patch can build the tab later.
			try { ModTab.ItemPickerTab = ModTab.EnsurePickerTab(__instance, typeof(UIItemPicker), __instance.typeButton1, __instance.typeButton2); }
			catch (System.Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 创建物品选择器专属页签失败：" + ex.Message); }
		}
	}

	[HarmonyPatch(typeof(UIItemPicker), "_OnOpen")]
	internal static class Patch_ItemPickerTabOpen
	{
		/// <summary>
		/// Field ref to the picker's private currentType, written from the open prefix.
		/// </summary>
		private static readonly AccessTools.FieldRef<UIItemPicker, int> CurrentTypeRef =
			AccessTools.FieldRefAccess<UIItemPicker, int>("currentType");

		private static void Prefix(UIItemPicker __instance)
		{
			try
			{
				if (ModTab.ItemPickerTab == null)
					ModTab.ItemPickerTab = ModTab.EnsurePickerTab(__instance, typeof(UIItemPicker), __instance.typeButton1, __instance.typeButton2);

				UIButton tab = ModTab.ItemPickerTab;
				if (tab == null || tab.gameObject == null) return;

				bool whitelist = PelleRex.Framework.UI.ItemPickerFilter.ShouldHideModTab;
				tab.gameObject.SetActive(!whitelist);
				// Because this runs before the original _OnOpen, the picker opens on type 1 rather
				// than on the hidden mod tab.
				if (whitelist) CurrentTypeRef(__instance) = 1;
			}
			catch (System.Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 物品选择器页签状态同步失败：" + ex.Message); }
		}
	}

	[HarmonyPatch(typeof(UIItemPicker), "OnTypeButtonClick")]
	internal static class Patch_ItemPickerTabHighlight
	{
		/// <summary>
		/// Runs after every type click, so the mod tab's highlight follows whichever page the
		/// window switched to.
		/// </summary>
		private static void Postfix(int type)
		{
			ModTab.SyncHighlight(ModTab.ItemPickerTab, type, ProtoInjector.ItemPage);
		}
	}

	[HarmonyPatch(typeof(UIRecipePicker), "_OnCreate")]
	internal static class Patch_RecipePickerTabCreate
	{
		private static void Postfix(UIRecipePicker __instance)
		{
			try { ModTab.RecipePickerTab = ModTab.EnsurePickerTab(__instance, typeof(UIRecipePicker), __instance.typeButton1, __instance.typeButton2); }
			catch (System.Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 创建配方选择器专属页签失败：" + ex.Message); }
		}
	}

	[HarmonyPatch(typeof(UIRecipePicker), "OnTypeButtonClick")]
	internal static class Patch_RecipePickerTabHighlight
	{
		private static void Postfix(int type)
		{
			ModTab.SyncHighlight(ModTab.RecipePickerTab, type, ProtoInjector.ItemPage);
		}
	}

	[HarmonyPatch(typeof(UIRecipePicker), "_OnOpen")]
	internal static class Patch_RecipePickerTabOpen
	{
		private static void Prefix(UIRecipePicker __instance)
		{
			try
			{
				if (ModTab.RecipePickerTab == null)
					ModTab.RecipePickerTab = ModTab.EnsurePickerTab(__instance, typeof(UIRecipePicker), __instance.typeButton1, __instance.typeButton2);
			}
			catch (System.Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 补建配方选择器专属页签失败：" + ex.Message); }
		}
	}

	[HarmonyPatch(typeof(UIReplicatorWindow), "_OnCreate")]
	internal static class Patch_ReplicatorTabCreate
	{
		private static void Postfix(UIReplicatorWindow __instance)
		{
			try { ModTab.ReplicatorTab = ModTab.EnsurePickerTab(__instance, typeof(UIReplicatorWindow), __instance.typeButton1, __instance.typeButton2); }
			catch (System.Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 创建手搓窗口专属页签失败：" + ex.Message); }
		}
	}

	[HarmonyPatch(typeof(UIReplicatorWindow), "OnTypeButtonClick")]
	internal static class Patch_ReplicatorTabHighlight
	{
		private static void Postfix(int type)
		{
			ModTab.SyncHighlight(ModTab.ReplicatorTab, type, ProtoInjector.ItemPage);
		}
	}

	[HarmonyPatch(typeof(UIReplicatorWindow), "_OnOpen")]
	internal static class Patch_ReplicatorTabOpen
	{
		private static void Prefix(UIReplicatorWindow __instance)
		{
			try
			{
				if (ModTab.ReplicatorTab == null)
					ModTab.ReplicatorTab = ModTab.EnsurePickerTab(__instance, typeof(UIReplicatorWindow), __instance.typeButton1, __instance.typeButton2);
			}
			catch (System.Exception ex) { Plugin.Log.LogWarning("[EasyBuildings] 补建手搓窗口专属页签失败：" + ex.Message); }
		}
	}

	[HarmonyPatch(typeof(UIReplicatorWindow), "SetSelectedRecipe")]
	internal static class Patch_ReplicatorSelectRecipe
	{
		private static System.Reflection.MethodInfo onTypeClick;
		private static System.Reflection.MethodInfo selectIndex;

		private static bool Prefix(UIReplicatorWindow __instance, RecipeProto recipe, bool notify)
		{
			// Returning true lets the original method run, so null recipes and recipes on other
			// pages keep the game's behaviour.
			if (recipe == null) return true;

			// GridIndex encodes page, row and column as tab*1000 + (row+1)*100 + (column+1).
			int tab = recipe.GridIndex / 1000;
			if (tab < 3 || tab != ProtoInjector.ItemPage) return true;

			try
			{
				// A locked recipe outside instant mode returns false, which skips the original, so
				// nothing is selected.
				if (!__instance.isInstantItem && (GameMain.history == null || !GameMain.history.RecipeUnlocked(recipe.ID)))
					return false;

				// Example: GridIndex 5203 with ItemPage 5 gives page (203/100)-1 = 1 and pos 3-1 =
				// 2, so slot 1*14+2 = 16 is selected below.
				int page = (recipe.GridIndex - tab * 1000) / 100 - 1;
				int pos = recipe.GridIndex % 100 - 1;
				// Only 8 rows of 14 slots are addressable; anything outside that range is dropped
				// rather than passed to the original.
				if (page < 0 || pos < 0 || page >= 8 || pos >= 14) return false;

				// Reflection lookups are cached on first use and shared by all windows.
				if (onTypeClick == null)
					onTypeClick = AccessTools.Method(typeof(UIReplicatorWindow), "OnTypeButtonClick");
				if (selectIndex == null)
					selectIndex = AccessTools.Method(typeof(UIReplicatorWindow), "SetSelectedRecipeIndex");

				// The tab must be switched before the index is set, because the index refers to
				// slots on the current page.
				onTypeClick?.Invoke(__instance, new object[] { tab });
				selectIndex?.Invoke(__instance, new object[] { page * 14 + pos, notify });
				return false;
			}
			catch (System.Exception ex)
			{
				Plugin.Log.LogWarning("[EasyBuildings] 手搓窗口选中专属页配方失败：" + ex.Message);
				// On any exception the original SetSelectedRecipe still runs.
				return true;
			}
		}
	}
}
