// Stand-in for the game's UI: the root canvas, UIGame and the game windows the mod touches, and
// the performance monitor. Written from the mod's callers; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>A window the game opens and closes itself; _OnUpdate runs each frame while open.</summary>
public class ManualBehaviour : MonoBehaviour
{
    public bool active;

    public void _Create() => _OnCreate();

    public void _Open()
    {
        gameObject.SetActive(true);
        active = true;
        _OnOpen();
    }

    /// <summary>
    /// This stub only clears the flag and deactivates the object, while the game's ManualBehaviour
    /// also runs an _OnClose hook, which this stub does not declare.
    /// </summary>
    public void _Close()
    {
        active = false;
        gameObject.SetActive(false);
    }

    private void Update()
    {
        if (active) _OnUpdate();
    }

    protected virtual void _OnCreate() { }
    protected virtual void _OnOpen() { }
    protected virtual void _OnUpdate() { }
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    /// <summary>The overlay canvas's world space is screen space.</summary>
    public static Vector2 WorldToScreenPoint(Vector3 worldPoint) => worldPoint;

    /// <summary>Builds the overlay canvas, the event system, UIGame and its windows; the windows are
    /// created (_OnCreate) when the game starts.</summary>
    public static void Create()
    {
        var rootGo = new GameObject("UI Root", typeof(RectTransform), typeof(Canvas));
        var rt = (RectTransform)rootGo.transform;
        rt.anchorMin = rt.anchorMax = Vector2.zero;
        rt.sizeDelta = new Vector2(Screen.width, Screen.height);
        rt.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        new GameObject("EventSystem", typeof(EventSystem));
        instance = rootGo.AddComponent<UIRoot>();

        var gameGo = new GameObject("UIGame", typeof(RectTransform));
        var grt = (RectTransform)gameGo.transform;
        grt.SetParent(rt, false);
        grt.anchorMin = Vector2.zero;
        grt.anchorMax = Vector2.one;
        grt.sizeDelta = Vector2.zero;
        instance.uiGame = gameGo.AddComponent<UIGame>();
        UIGame g = instance.uiGame;
        g.buildMenu = g.Window<UIBuildMenu>(grt, "Build Menu", 760f, 150f);
        ((RectTransform)g.buildMenu.transform).anchorMin = ((RectTransform)g.buildMenu.transform).anchorMax = new Vector2(0.5f, 0f);
        ((RectTransform)g.buildMenu.transform).anchoredPosition = new Vector2(-380f, 150f);
        g.itemPicker = g.Window<UIItemPicker>(grt, "Item Picker", 660f, 420f);
        g.recipePicker = g.Window<UIRecipePicker>(grt, "Recipe Picker", 660f, 420f);
        g.replicator = g.Window<UIReplicatorWindow>(grt, "Replicator", 680f, 460f);
        g.stationWindow = g.Window<UIStationWindow>(grt, "Station Window", 480f, 500f);
        ((RectTransform)g.stationWindow.transform).anchoredPosition = new Vector2(380f, 530f);
        g.assemblerWindow = g.Window<UIAssemblerWindow>(grt, "Assembler Window", 480f, 200f);
        g.briefInfo = g.Window<UIEntityBriefInfo>(grt, "Entity Brief Info", 240f, 60f);
        g.performancePanel = g.Window<UIPerformancePanel>(grt, "Performance Panel", 560f, 400f);
        ((RectTransform)g.performancePanel.transform).anchoredPosition = new Vector2(400f, 530f);
    }
}

public class UIGame : MonoBehaviour
{
    public UIItemPicker itemPicker;
    public UIRecipePicker recipePicker;
    public UIReplicatorWindow replicator;
    public UIStationWindow stationWindow;
    public UIAssemblerWindow assemblerWindow;
    public UIEntityBriefInfo briefInfo;
    public UIBuildMenu buildMenu;
    public UIPerformancePanel performancePanel;
    private readonly List<ManualBehaviour> windows = new List<ManualBehaviour>();

    internal T Window<T>(RectTransform parent, string name, float w, float h) where T : ManualBehaviour
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(w, h);
        T window = go.AddComponent<T>();
        go.SetActive(false);
        windows.Add(window);
        return window;
    }

    /// <summary>Runs each window's _OnCreate; the build menu is part of the HUD and always open.</summary>
    internal void CreateWindows()
    {
        buildMenu._Open();
        foreach (ManualBehaviour w in windows) w._Create();
    }

    /// <summary>The player inspects an entity (or nothing): the game's window for it opens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerInspecteeChange(EObjectType objType, int objId)
    {
        PlanetFactory f = GameMain.mainPlayer.factory;
        stationWindow._Close();
        assemblerWindow._Close();
        briefInfo._Close();
        if (objType != EObjectType.Entity || f == null || objId <= 0 || objId >= f.entityCursor || f.entityPool[objId].id != objId) return;
        EntityData e = f.entityPool[objId];
        if (e.stationId > 0) stationWindow.OpenStation(f, e.stationId);
        if (e.assemblerId > 0) assemblerWindow.OpenAssembler(f, e.assemblerId);
        briefInfo.entityId = objId;
        briefInfo._Open();
    }
}

/// <summary>Tips that the game pops up on screen; here they go to the console.</summary>
public static class UIRealtimeTip
{
    public static int Popup(string text, bool sound = true, int priority = 0)
    {
        Console.WriteLine("[提示] " + text);
        return 0;
    }
}

/// <summary>Icon grid of items to pick from, one tab of items at a time (GridIndex / 1000 = tab).</summary>
public class UIItemPicker : ManualBehaviour
{
    public const int Cols = 14, Rows = 8;
    public const float Cell = 46f, GridLeft = 14f, GridTop = 50f;

    public static bool showAll;

    private ItemProto[] protoArray;
    private uint[] indexArray;
    private ComputeBuffer indexBuffer;
    private int currentType = 1;
    private Action<ItemProto> onReturn;
    public UIButton typeButton1;
    public UIButton typeButton2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Popup(Vector2 pos, Action<ItemProto> _onReturn)
    {
        UIItemPicker picker = UIRoot.instance.uiGame.itemPicker;
        picker.onReturn = _onReturn;
        ((RectTransform)picker.transform).anchoredPosition = pos;
        picker._Open();
        picker.transform.SetAsLastSibling();
    }

    public static void Close() => UIRoot.instance.uiGame.itemPicker._Close();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnCreate()
    {
        protoArray = new ItemProto[Cols * Rows];
        indexArray = new uint[Cols * Rows];
        indexBuffer = new ComputeBuffer(Cols * Rows, 4);
        typeButton1 = UIButton.Make(transform, "type-1", 14f, -10f, 48f, 32f, "物品", 1);
        typeButton2 = UIButton.Make(transform, "type-2", 66f, -10f, 48f, 32f, "建筑", 2);
        typeButton1.onClick += OnTypeButtonClick;
        typeButton2.onClick += OnTypeButtonClick;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnOpen() => RefreshIcons();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTypeButtonClick(int type)
    {
        currentType = type;
        RefreshIcons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshIcons()
    {
        Array.Clear(protoArray, 0, protoArray.Length);
        Array.Clear(indexArray, 0, indexArray.Length);
        foreach (ItemProto item in LDB.items.dataArray)
        {
            if (item.GridIndex / 1000 != currentType) continue;
            if (!showAll && !GameMain.history.ItemUnlocked(item.ID)) continue;
            int row = item.GridIndex / 100 % 10, col = item.GridIndex % 100;
            int i = (row - 1) * Cols + (col - 1);
            if (row < 1 || col < 1 || col > Cols || i >= protoArray.Length) continue;
            protoArray[i] = item;
            indexArray[i] = GameMain.iconSet.itemIconIndex[item.ID];
        }
        indexBuffer.SetData(indexArray);
    }

    /// <summary>A left click on a filled cell returns its item and closes the picker.</summary>
    protected override void _OnUpdate()
    {
        if (!Input.GetMouseButtonDown(0)) return;
        Vector2 local = Input.mousePosition - transform.position;
        int col = (int)Math.Floor((local.x - GridLeft) / Cell), row = (int)Math.Floor((-local.y - GridTop) / Cell);
        if (col < 0 || col >= Cols || row < 0 || row >= Rows) return;
        ItemProto picked = protoArray[row * Cols + col];
        if (picked == null) return;
        _Close();
        onReturn?.Invoke(picked);
    }
}

/// <summary>Frame costs the host measures, and the switches of the performance panel.</summary>
public static class PerformanceMonitor
{
    public static bool CpuProfilerOn;
    public static long aveFrame;
    public static bool showCompleteEngineCost;
    public static double totalTimeCostsShowing;
    public static double totalTimeCostsShowingComplete;
    internal static readonly Dictionary<string, double> Costs = new Dictionary<string, double>();

    /// <summary>Records the seconds one part of the frame took, smoothed.</summary>
    public static void Record(string part, double seconds)
    {
        Costs.TryGetValue(part, out double old);
        Costs[part] = old + (seconds - old) * 0.1;
        double total = 0;
        foreach (double v in Costs.Values) total += v;
        totalTimeCostsShowing = totalTimeCostsShowingComplete = total;
    }
}

public static class PerformanceCounter
{
    public static long Frequency => Stopwatch.Frequency;
    public static long Counter => Stopwatch.GetTimestamp();
}

/// <summary>The CPU stats: a name column and two value columns (ms, %), one line per row.</summary>
public class UIPerformancePanel : ManualBehaviour
{
    public Text cpuLabelText;
    public Text cpuValueText1;
    public Text cpuValueText2;
    public RectTransform cpuContentTrans;

    protected override void _OnCreate()
    {
        cpuContentTrans = (RectTransform)new GameObject("cpu-content", typeof(RectTransform)).transform;
        cpuContentTrans.SetParent(transform, false);
        cpuLabelText = Column("cpu-label");
        cpuValueText1 = Column("cpu-value-1");
        cpuValueText2 = Column("cpu-value-2");
    }

    private Text Column(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(cpuContentTrans, false);
        return go.AddComponent<Text>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshCpuStatTexts()
    {
        string l = "", m = "", r = "";
        double total = PerformanceMonitor.totalTimeCostsShowing;
        foreach (KeyValuePair<string, double> kv in PerformanceMonitor.Costs)
        {
            l += (l.Length > 0 ? "\r\n" : "") + kv.Key;
            m += (m.Length > 0 ? "\r\n" : "") + (kv.Value * 1000).ToString("0.000") + " ms";
            r += (r.Length > 0 ? "\r\n" : "") + (total > 0 ? kv.Value / total * 100 : 0).ToString("0.00") + " %";
        }
        cpuLabelText.text = l;
        cpuValueText1.text = m;
        cpuValueText2.text = r;
    }
}
