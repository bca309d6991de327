// Stand-in for the game's windows that the buildings plug-in patches: the game's own button,
// the build menu, the station window and its storage rows, the recipe picker, the replicator,
// the assembler window and the entity brief info. Written from the mod's callers; their layout
// is plain rows of buttons and texts, nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public enum EObjectType { None, Entity }

public static class VFInput
{
    public static bool shift => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
    public static bool control => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
}

/// <summary>The "+N item" note the game shows when items reach the package.</summary>
public static class UIItemup
{
    public static void Up(int itemId, int count)
    {
        if (count > 0) Console.WriteLine("[获得] " + (LDB.items.Select(itemId)?.name ?? itemId.ToString()) + " ×" + count);
    }
}

public static class StringBuilderUtility
{
    /// <summary>Writes value right-aligned into the last width characters of sb, with K / M / G
    /// past four digits.</summary>
    public static void WriteKMG(StringBuilder sb, int width, long value, bool withSign, char groupSeparator, char padding)
    {
        string s = value < 10000 ? value.ToString() : value < 10000000 ? value / 1000 + "K" : value < 10000000000 ? value / 1000000 + "M" : value / 1000000000 + "G";
        if (withSign && value > 0) s = "+" + s;
        s = s.PadLeft(width, padding);
        int start = Math.Max(0, sb.Length - width);
        sb.Remove(start, sb.Length - start).Append(s.Length > width ? s.Substring(s.Length - width) : s);
    }
}

/// <summary>The game's own button: it answers a click with its data, when its Button is interactable.</summary>
public class UIButton : MonoBehaviour, IPointerClickHandler
{
    public enum ItemTipType { Text, BuildMenu }

    public struct TipSettings
    {
        public int itemId;
        public int itemInc;
        public int itemCount;
        public int corner;
        public float delay;
        public ItemTipType type;
        public string tipTitle;
        public string tipText;
    }

    [Serializable]
    public class Transition
    {
        public Graphic target;
        public float damp;
        public float mouseoverSize;
        public float pressedSize;
        public Color normalColor;
        public Color mouseoverColor;
        public Color pressedColor;
        public Color disabledColor;
        public Color highlightColorOverride;
        public float highlightSizeMultiplier;
        public float highlightColorMultiplier;
        public float highlightAlphaMultiplier;
    }

    public Button button;
    public bool highlighted;
    public int data;
    public TipSettings tips;
    public Transition[] transitions;

    public event Action<int> onClick;

    private void Awake()
    {
        if (button == null) button = GetComponent<Button>();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (button == null || button.interactable) onClick?.Invoke(data);
    }

    /// <summary>A button with an image, a Button, a UIButton and a label.</summary>
    internal static UIButton Make(Transform parent, string name, float x, float y, float w, float h, string label, int data = 0)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        Widgets.Place(rt, x, y, w, h);
        UIButton b = go.AddComponent<UIButton>();
        b.data = data;
        b.button.targetGraphic = go.GetComponent<Image>();
        Text t = Widgets.Label(rt, name + "-text", 0, 0, w, h);
        t.text = label;
        return b;
    }
}

/// <summary>Shared layout helpers of the game's windows: top-left anchored rects.</summary>
internal static class Widgets
{
    internal static void Place(RectTransform rt, float x, float y, float w, float h)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
    }

    internal static Text Label(Transform parent, string name, float x, float y, float w, float h)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Place((RectTransform)go.transform, x, y, w, h);
        Text t = go.AddComponent<Text>();
        t.raycastTarget = false;
        return t;
    }

    internal static Image Icon(Transform parent, string name, float x, float y, float size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Place((RectTransform)go.transform, x, y, size, size);
        Image i = go.AddComponent<Image>();
        i.raycastTarget = false;
        return i;
    }

    internal static string ItemName(int id) => id > 0 ? LDB.items.Select(id)?.name ?? id.ToString() : "空";
}

/// <summary>The build menu: a row of category buttons and, for the current category, a row of
/// building buttons filled from the constructable items table.</summary>
public class UIBuildMenu : ManualBehaviour
{
    public static ItemProto[,] protos;

    private Player player;
    public UIButton[] categoryButtons;
    public Text[] categoryTips;
    public UIButton[] childButtons;
    public Image[] childBgs;
    public Image[] childIcons;
    public Text[] childNumTexts;
    public Text[] childTips;
    public Sprite normalBg;
    public Color tipTextColor = Color.white;
    public int currentCategory;
    public bool showButtonsAnyways;

    protected override void _OnCreate()
    {
        normalBg = new Sprite { name = "build-menu-bg" };
        var cats = new GameObject("categories", typeof(RectTransform));
        cats.transform.SetParent(transform, false);
        Widgets.Place((RectTransform)cats.transform, 10f, -10f, 640f, 44f);
        categoryButtons = new UIButton[11];
        categoryTips = new Text[11];
        for (int i = 1; i <= 10; i++)
        {
            categoryButtons[i] = UIButton.Make(cats.transform, "category-" + i, 8f + 52f * (i - 1), -2f, 48f, 40f, i.ToString(), i);
            categoryButtons[i].onClick += OnCategoryButtonClick;
            categoryTips[i] = Widgets.Label(transform, "category-tip-" + i, 10f, -56f, 400f, 20f);
            categoryTips[i].gameObject.SetActive(false);
        }
        childButtons = new UIButton[13];
        childBgs = new Image[13];
        childIcons = new Image[13];
        childNumTexts = new Text[13];
        childTips = new Text[13];
        for (int i = 0; i < 13; i++)
        {
            UIButton b = UIButton.Make(transform, "child-" + i, 10f + 56f * i, -80f, 52f, 52f, "", i);
            b.onClick += OnChildButtonClick;
            childButtons[i] = b;
            childBgs[i] = b.GetComponent<Image>();
            childIcons[i] = Widgets.Icon(b.transform, "icon", 6f, -6f, 40f);
            childNumTexts[i] = Widgets.Label(b.transform, "count", 0f, -36f, 52f, 16f);
            childTips[i] = Widgets.Label(b.transform, "tip", 0f, 0f, 52f, 16f);
            b.gameObject.SetActive(false);
        }
    }

    public void OnCategoryButtonClick(int category) => SetCurrentCategory(category == currentCategory ? 0 : category);

    /// <summary>Shows the buildings of a category, or none for category 0.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCurrentCategory(int category)
    {
        currentCategory = category;
        for (int i = 1; i < categoryButtons.Length; i++)
        {
            if (categoryButtons[i] != null) categoryButtons[i].highlighted = i == category;
            if (i < categoryTips.Length && categoryTips[i] != null)
            {
                categoryTips[i].gameObject.SetActive(i == category);
                categoryTips[i].text = "类别 " + i;
            }
        }
        RefreshChildren();
    }

    private void RefreshChildren()
    {
        for (int i = 0; i < childButtons.Length; i++)
        {
            ItemProto p = currentCategory > 0 && protos != null ? protos[currentCategory, i] : null;
            bool show = p != null && (showButtonsAnyways || GameMain.history.ItemUnlocked(p.ID));
            childButtons[i].gameObject.SetActive(show);
            if (!show) continue;
            childButtons[i].tips.itemId = p.ID;
            childIcons[i].sprite = p.iconSprite;
            childTips[i].text = p.name;
            int count = player != null ? player.package.GetItemCount(p.ID) : 0;
            childNumTexts[i].text = count > 0 ? count.ToString() : "";
        }
    }

    /// <summary>A click on a building with none in the package opens the replicator on its recipe.</summary>
    private void OnChildButtonClick(int index)
    {
        ItemProto p = protos[currentCategory, index];
        if (p == null || player == null) return;
        if (player.package.GetItemCount(p.ID) > 0)
        {
            Console.WriteLine("[游戏] 手上拿起 " + p.name);
            return;
        }
        UIReplicatorWindow replicator = UIRoot.instance.uiGame.replicator;
        replicator._Open();
        replicator.SetSelectedRecipe(p.handcraft ?? p.maincraft, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnUpdate()
    {
        player = GameMain.mainPlayer;
        if (protos != null && currentCategory > 0 && currentCategory < protos.GetLength(0)) RefreshChildren();
    }
}

/// <summary>One storage slot row of the station window.</summary>
public class UIStationStorage : MonoBehaviour
{
    public StationComponent station;
    public UIStationWindow stationWindow;
    public int index;
    private Text itemText;
    private Text countText;
    private UIButton logicButton;

    public void _Create()
    {
        UIButton select = UIButton.Make(transform, "select-item", 0f, 0f, 120f, 30f, "选择物品");
        select.onClick += _ => OnSelectItemButtonClick(0);
        UIButton put = UIButton.Make(transform, "slot-icon", 124f, 0f, 40f, 40f, "放入");
        put.onClick += _ => OnItemIconMouseDown();
        itemText = Widgets.Label(transform, "slot-item", 170f, 0f, 120f, 20f);
        countText = Widgets.Label(transform, "slot-count", 170f, -22f, 120f, 20f);
        logicButton = UIButton.Make(transform, "slot-logic", 300f, 0f, 80f, 30f, "");
        logicButton.onClick += _ => OnLogicButtonClick();
    }

    /// <summary>Opens the item picker; the picked item becomes the slot's item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectItemButtonClick(int whichOne)
    {
        if (station == null) return;
        UIItemPicker.Popup(new Vector2(-300f, 238f), proto =>
        {
            if (proto == null || station == null) return;
            ItemProto building = LDB.items.Select(stationWindow.factory.entityPool[station.entityId].protoId);
            station.storage[index] = new StationStore
            {
                itemId = proto.ID, max = building.prefabDesc.stationMaxItemCount, localLogic = ELogisticStorage.Supply,
            };
            stationWindow.factory.transport.RefreshStationTraffic(0);
        });
    }

    /// <summary>A click with items in hand puts them into the slot (setting it if empty).</summary>
    private void OnItemIconMouseDown()
    {
        Player player = GameMain.mainPlayer;
        if (station == null || player.inhandItemId <= 0 || player.inhandItemCount <= 0) return;
        ref StationStore s = ref station.storage[index];
        if (s.itemId != 0 && s.itemId != player.inhandItemId)
        {
            UIRealtimeTip.Popup("物品不符");
            return;
        }
        if (s.itemId == 0)
        {
            s.itemId = player.inhandItemId;
            s.max = LDB.items.Select(stationWindow.factory.entityPool[station.entityId].protoId).prefabDesc.stationMaxItemCount;
        }
        s.count += player.inhandItemCount;
        s.inc += player.inhandItemInc;
        player.SetHandItems(0, 0, 0);
    }

    private void OnLogicButtonClick()
    {
        if (station == null) return;
        ref StationStore s = ref station.storage[index];
        s.localLogic = (ELogisticStorage)(((int)s.localLogic + 1) % 3);
        stationWindow.factory.transport.RefreshStationTraffic(0);
    }

    internal void Refresh()
    {
        if (station == null || index >= station.storage.Length) return;
        StationStore s = station.storage[index];
        itemText.text = Widgets.ItemName(s.itemId);
        countText.text = s.count + " / " + s.max;
        logicButton.GetComponentInChildren<Text>().text = s.localLogic == ELogisticStorage.Supply ? "供应" : s.localLogic == ELogisticStorage.Demand ? "需求" : "仓储";
    }
}

/// <summary>The station window: the drone icon and one row per storage slot.</summary>
public class UIStationWindow : ManualBehaviour
{
    public PlanetFactory factory;
    public PlanetTransport transport;
    public RectTransform windowTrans;
    private int _stationId;
    private UIStationStorage[] storageUIs;
    private UIStationStorage storageUIPrefab;
    private Text droneText;

    protected override void _OnCreate()
    {
        windowTrans = (RectTransform)transform;
        windowTrans.sizeDelta = new Vector2(480f, 90f + 76f * 5 + 20f);
        UIButton drones = UIButton.Make(transform, "drone-icon", 20f, -40f, 40f, 40f, "运输机");
        drones.onClick += _ => OnDroneIconClick(0);
        droneText = Widgets.Label(transform, "drone-count", 70f, -40f, 200f, 30f);
        var prefabGo = new GameObject("storage-prefab", typeof(RectTransform));
        prefabGo.transform.SetParent(transform, false);
        Widgets.Place((RectTransform)prefabGo.transform, 40f, -90f, 400f, 70f);
        storageUIPrefab = prefabGo.AddComponent<UIStationStorage>();
        prefabGo.SetActive(false);
        storageUIs = new UIStationStorage[5];
        for (int i = 0; i < storageUIs.Length; i++)
        {
            UIStationStorage row = Instantiate(storageUIPrefab, storageUIPrefab.transform.parent);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(40f, -90f - 76f * i);
            row.stationWindow = this;
            row._Create();
            storageUIs[i] = row;
        }
    }

    /// <summary>Opens the window on a station of the factory.</summary>
    public void OpenStation(PlanetFactory f, int stationId)
    {
        factory = f;
        transport = f.transport;
        _stationId = stationId;
        _Open();
        RefreshTrans(transport.stationPool[stationId]);
    }

    /// <summary>One row per storage slot of the station; the window is as tall as its rows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshTrans(StationComponent station)
    {
        int rows = Math.Min(station.storage.Length, storageUIs.Length);
        windowTrans.sizeDelta = new Vector2(windowTrans.sizeDelta.x, 90f + 76f * rows + 20f);
        for (int i = 0; i < storageUIs.Length; i++)
        {
            UIStationStorage row = storageUIs[i];
            row.name = "storage-" + i;
            row.gameObject.SetActive(i < rows);
            row.station = station;
            row.index = i;
        }
    }

    /// <summary>Held drones go into the station; with an empty hand the idle ones come out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDroneIconClick(int whichOne)
    {
        StationComponent st = transport.stationPool[_stationId];
        Player player = GameMain.mainPlayer;
        int max = LDB.items.Select(factory.entityPool[st.entityId].protoId).prefabDesc.stationMaxDroneCount;
        if (player.inhandItemId == 5001 && player.inhandItemCount > 0)
        {
            int enter = Math.Min(player.inhandItemCount, max - st.idleDroneCount - st.workDroneCount);
            if (enter <= 0) return;
            st.idleDroneCount += enter;
            player.SetHandItems(5001, player.inhandItemCount - enter, 0);
        }
        else if (player.inhandItemCount <= 0 && st.idleDroneCount > 0)
        {
            player.SetHandItems(5001, st.idleDroneCount, 0);
            st.idleDroneCount = 0;
        }
    }

    protected override void _OnUpdate()
    {
        StationComponent st = transport?.stationPool[_stationId];
        if (st == null)
        {
            _Close();
            return;
        }
        droneText.text = "运输机 " + st.idleDroneCount + " 空闲 / " + st.workDroneCount + " 工作";
        foreach (UIStationStorage row in storageUIs)
            if (row != null && row.gameObject.activeSelf) row.Refresh();
    }
}

/// <summary>Icon grid of recipes, one tab at a time, limited to one recipe type unless None.</summary>
public class UIRecipePicker : ManualBehaviour
{
    public const int Cols = 14, Rows = 8;
    public const float Cell = 46f, GridLeft = 14f, GridTop = 50f;

    public static bool isOpened;
    public UIButton typeButton1;
    public UIButton typeButton2;
    private RecipeProto[] protoArray;
    private int currentType = 1;
    private ERecipeType filter;
    private Action<RecipeProto> onReturn;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Popup(Vector2 pos, Action<RecipeProto> _onReturn, ERecipeType filter)
    {
        UIRecipePicker picker = UIRoot.instance.uiGame.recipePicker;
        picker.onReturn = _onReturn;
        picker.filter = filter;
        ((RectTransform)picker.transform).anchoredPosition = pos;
        picker._Open();
        picker.transform.SetAsLastSibling();
    }

    public static void Close()
    {
        UIRoot.instance.uiGame.recipePicker._Close();
        isOpened = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnCreate()
    {
        protoArray = new RecipeProto[Cols * Rows];
        typeButton1 = UIButton.Make(transform, "type-1", 14f, -10f, 48f, 32f, "物品", 1);
        typeButton2 = UIButton.Make(transform, "type-2", 66f, -10f, 48f, 32f, "建筑", 2);
        typeButton1.onClick += OnTypeButtonClick;
        typeButton2.onClick += OnTypeButtonClick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnOpen()
    {
        isOpened = true;
        RefreshIcons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTypeButtonClick(int type)
    {
        currentType = type;
        RefreshIcons();
    }

    internal RecipeProto[] Cells => protoArray;

    private void RefreshIcons()
    {
        Array.Clear(protoArray, 0, protoArray.Length);
        foreach (RecipeProto r in LDB.recipes.dataArray)
        {
            if (r.GridIndex / 1000 != currentType || (filter != ERecipeType.None && r.Type != filter)) continue;
            if (!GameMain.history.RecipeUnlocked(r.ID)) continue;
            int row = r.GridIndex / 100 % 10, col = r.GridIndex % 100;
            int i = (row - 1) * Cols + (col - 1);
            if (row >= 1 && col >= 1 && col <= Cols && i < protoArray.Length) protoArray[i] = r;
        }
    }

    protected override void _OnUpdate()
    {
        if (!Input.GetMouseButtonDown(0)) return;
        Vector2 local = Input.mousePosition - transform.position;
        int col = (int)Math.Floor((local.x - GridLeft) / Cell), row = (int)Math.Floor((-local.y - GridTop) / Cell);
        if (col < 0 || col >= Cols || row < 0 || row >= Rows || protoArray[row * Cols + col] == null) return;
        RecipeProto picked = protoArray[row * Cols + col];
        Close();
        onReturn?.Invoke(picked);
    }
}

/// <summary>The replicator: recipes of its two tabs (items, buildings) by page and position.</summary>
public class UIReplicatorWindow : ManualBehaviour
{
    public UIButton typeButton1;
    public UIButton typeButton2;
    public bool isInstantItem;
    private int currentType = 1;
    private RecipeProto[] recipeArray;
    private RecipeProto selectedRecipe;
    private Text selectedText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnCreate()
    {
        recipeArray = new RecipeProto[8 * 14];
        typeButton1 = UIButton.Make(transform, "type-1", 14f, -10f, 48f, 32f, "物品", 1);
        typeButton2 = UIButton.Make(transform, "type-2", 66f, -10f, 48f, 32f, "建筑", 2);
        typeButton1.onClick += OnTypeButtonClick;
        typeButton2.onClick += OnTypeButtonClick;
        selectedText = Widgets.Label(transform, "selected-recipe", 14f, -420f, 400f, 24f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnOpen() => OnTypeButtonClick(currentType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTypeButtonClick(int type)
    {
        currentType = type;
        Array.Clear(recipeArray, 0, recipeArray.Length);
        foreach (RecipeProto r in LDB.recipes.dataArray)
        {
            if (r.GridIndex / 1000 != type) continue;
            int page = r.GridIndex % 1000 / 100 - 1, pos = r.GridIndex % 100 - 1;
            if (page >= 0 && page < 8 && pos >= 0 && pos < 14) recipeArray[page * 14 + pos] = r;
        }
    }

    /// <summary>Selects a recipe of the item or building tab where its GridIndex puts it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelectedRecipe(RecipeProto recipe, bool notify)
    {
        int tab = recipe != null ? recipe.GridIndex / 1000 : 0;
        if (tab != 1 && tab != 2) return;
        OnTypeButtonClick(tab);
        SetSelectedRecipeIndex((recipe.GridIndex % 1000 / 100 - 1) * 14 + recipe.GridIndex % 100 - 1, notify);
    }

    private void SetSelectedRecipeIndex(int index, bool notify)
    {
        selectedRecipe = index >= 0 && index < recipeArray.Length ? recipeArray[index] : null;
        selectedText.text = selectedRecipe != null ? "已选配方：" + selectedRecipe.name + "（第 " + currentType + " 页 " + index + " 格）" : "";
    }
}

/// <summary>The assembler window: the recipe button opens the recipe picker for its machine's type.</summary>
public class UIAssemblerWindow : ManualBehaviour
{
    private PlanetFactory factory;
    private FactorySystem factorySystem;
    private RectTransform windowTrans;
    private Text stateText;

    private int assemblerId { get; set; }

    protected override void _OnCreate()
    {
        windowTrans = (RectTransform)transform;
        UIButton pick = UIButton.Make(transform, "select-recipe", 20f, -40f, 140f, 32f, "选择配方");
        pick.onClick += _ => OnSelectRecipeClick();
        stateText = Widgets.Label(transform, "assembler-state", 20f, -80f, 400f, 60f);
    }

    public void OpenAssembler(PlanetFactory f, int id)
    {
        factory = f;
        factorySystem = f.factorySystem;
        assemblerId = id;
        _Open();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectRecipeClick()
    {
        if (UIRecipePicker.isOpened)
        {
            UIRecipePicker.Close();
            return;
        }
        ref AssemblerComponent a = ref factorySystem.assemblerPool[assemblerId];
        PrefabDesc desc = LDB.items.Select(factory.entityPool[a.entityId].protoId).prefabDesc;
        UIRecipePicker.Popup(windowTrans.anchoredPosition + new Vector2(-300f, -135f), OnRecipePickerReturn, desc.assemblerRecipeType);
    }

    private void OnRecipePickerReturn(RecipeProto recipe)
    {
        if (recipe != null) factorySystem.assemblerPool[assemblerId].SetRecipe(recipe.ID);
    }

    protected override void _OnUpdate()
    {
        AssemblerComponent a = factorySystem.assemblerPool[assemblerId];
        if (a.id != assemblerId)
        {
            _Close();
            return;
        }
        RecipeProto r = LDB.recipes.Select(a.recipeId);
        stateText.text = "配方：" + (r != null ? r.name : "无") + "，速度 " + (a.speed / 10000f).ToString("0.0#") + "x";
    }
}

/// <summary>Brief info of the inspected entity: for a station one icon per storage slot.</summary>
public class UIEntityBriefInfo : ManualBehaviour
{
    private Image[] icons;
    internal int entityId;

    protected override void _OnCreate()
    {
        icons = new Image[5];
        for (int i = 0; i < icons.Length; i++) icons[i] = Widgets.Icon(transform, "icon-" + i, 10f + 44f * i, -10f, 40f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnUpdate()
    {
        PlanetFactory f = GameMain.mainPlayer.factory;
        if (f == null || entityId <= 0 || entityId >= f.entityCursor || f.entityPool[entityId].id != entityId)
        {
            _Close();
            return;
        }
        int sid = f.entityPool[entityId].stationId;
        if (sid <= 0) return;
        StationStore[] storage = f.transport.stationPool[sid].storage;
        for (int i = 0; i < storage.Length; i++) icons[i].sprite = LDB.items.Select(storage[i].itemId)?.iconSprite;
    }
}
