using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Framework.UI;

/// <summary>面板外壳贴在 UIGame 的哪个角。</summary>
public enum PanelAnchor
{
    BottomLeft,
}

/// <summary>
/// 自建面板的宿主：每个面板类型一个挂在 UIGame 下的 GameObject。
/// </summary>
public static class PanelHost
{
    private static readonly Dictionary<Type, MonoBehaviour> Panels = new Dictionary<Type, MonoBehaviour>();

    /// <summary>
    /// Returns the panel of type T, creating its host object named name under UIGame first; null
    /// while UIGame does not exist yet.
    /// </summary>
    public static T Ensure<T>(string name) where T : MonoBehaviour
    {
        T existing = Get<T>();
        if (existing != null)
        {
            return existing;
        }

        UIGame uiGame = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
        if (uiGame == null)
        {
            return null;
        }

        var go = new GameObject(name);
        go.transform.SetParent(uiGame.transform, false);
        T panel = go.AddComponent<T>();
        Panels[typeof(T)] = panel;
        return panel;
    }

    /// <summary>只查不建；面板没建或已销毁时为 null。</summary>
    public static T Get<T>() where T : MonoBehaviour
    {
        return Panels.TryGetValue(typeof(T), out MonoBehaviour panel) && panel != null ? (T)panel : null;
    }

    public static void Show(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        root.SetActive(true);
        UiFocus.BringToFront(root);
    }

    public static void Hide(GameObject root)
    {
        if (root != null)
        {
            root.SetActive(false);
        }
    }

    public static void Poll(GameObject root)
    {
        UiFocus.Poll(root);
    }
}

/// <summary>
/// 标准面板外壳：底板、可拖动的标题栏（标题文字）和关闭按钮。子控件按左上角为原点摆放。
/// </summary>
public sealed class PanelFrame
{
    private static readonly Color TitleBarColor = new Color(0.16f, 0.21f, 0.26f, 0.98f);

    public GameObject Root { get; private set; }
    public RectTransform Rect { get; private set; }
    public Text Title { get; private set; }

    public static PanelFrame Create(Transform parent, string name, float width, float height, PanelAnchor anchor,
                                    string title, Action onClose, float titleWidth)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        if (anchor == PanelAnchor.BottomLeft)
        {
            // 8 px in from the bottom-left corner; UiDrag keeps it inside the parent afterwards.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = new Vector2(8f, 8f);
        }

        rt.sizeDelta = new Vector2(width, height);
        var backdrop = go.GetComponent<Image>();
        backdrop.color = UiFactory.PanelColor;
        // The backdrop catches rays, so clicks on empty panel areas do not reach the game behind.
        backdrop.raycastTarget = true;

        var bar = UiFactory.Place(UiFactory.NewRect("TitleBar", rt, titleWidth, 34f), 0f, 0f, titleWidth, 34f);
        var barImage = bar.gameObject.AddComponent<Image>();
        barImage.color = TitleBarColor;
        barImage.raycastTarget = true;
        bar.gameObject.AddComponent<UiDrag>().target = rt;

        var text = UiFactory.MakeText("Title", bar, 12f, -2f, titleWidth - 24f, 30f, 16, TextAnchor.MiddleLeft);
        text.text = title;
        if (onClose != null)
        {
            UiFactory.MakeButton("Close", rt, width - 78f, -4f, 70f, 26f, "关闭", onClose);
        }

        return new PanelFrame { Root = go, Rect = rt, Title = text };
    }
}
