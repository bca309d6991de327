/*
 * Thin shared helpers that both inspect panels use to get their host object, build a bottom-left
 * anchored frame, and show, hide and poll it through PanelHost.
 */
using System;
using PelleRex.Framework.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Buildings.UI;

// 自定义检查窗口的共享脚手架。
internal static class PanelScaffold
{
    // 拿（或建）一个名为 name 的 GameObject 并挂 T。
    public static T Ensure<T>(string name) where T : MonoBehaviour => PanelHost.Ensure<T>(name);

    // 标准外壳：内容框 + 标题/关闭按钮。
    public static PanelFrame BuildFrame(Transform parent, string name, string title,
        float width, float height, float titleWidth, Action onClose)
        => PanelFrame.Create(parent, name, width, height, PanelAnchor.BottomLeft, title, onClose, titleWidth: titleWidth);

    // 显式 Open：先 refresh 一次再显示。
    public static void Open(GameObject root, Action refresh)
    {
        if (root == null) return;
        // Refreshing before Show means the first visible frame already shows current data.
        refresh?.Invoke();
        PanelHost.Show(root);
    }

    public static void Close(GameObject root)
    {
        PanelHost.Hide(root);
    }

    // 轮询驱动：活跃时刷新，再交给 PanelHost 轮询。
    public static void Update(GameObject root, Action refresh)
    {
        // Hidden or unbuilt panels return here, so refresh runs only while the panel is active.
        if (root == null || !root.activeSelf) return;
        refresh?.Invoke();
        PanelHost.Poll(root);
    }
}
