/*
 * Decides which window is frontmost under the mouse by raycasting through the current EventSystem.
 * It raises a window by making it the last sibling, so it draws above its siblings.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PelleRex.Framework.UI;

public static class UiFocus
{
    /// <summary>
    /// Reused and cleared on each Topmost call.
    /// </summary>
    private static readonly List<RaycastResult> Hits = new List<RaycastResult>(16);

    public static void BringToFront(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        root.transform.SetAsLastSibling();
    }

    // 自管型窗口（自己用 Input.GetMouse* 轮询点击、而不是靠 IPointerDown 控件事件）挂的 root 拿不到
    // Unity 控件那套“焦点”状态。这里补一个最小的“后来者在上”：每帧轮询，按下左键时若窗口处在鼠标下方那堆
    // 控件的最顶层，就把自己摆到同级兄弟里的最前。

    public static void Poll(GameObject root)
    {
        if (root == null || !root.activeInHierarchy)
        {
            return;
        }

        if (!Input.GetMouseButtonDown(0))
        {
            return;
        }

        if (TopmostIs(root))
        {
            root.transform.SetAsLastSibling();
        }
    }

    public static bool TopmostIs(GameObject root)
    {
        if (root == null)
        {
            return false;
        }

        var top = Topmost();
        // True when the first hit is the root or any of its descendants; false when there is no
        // EventSystem or no hit.
        return top != null && (top == root.transform || top.IsChildOf(root.transform));
    }

    private static Transform Topmost()
    {
        var es = EventSystem.current;
        if (es == null)
        {
            return null;
        }

        var ped = new PointerEventData(es) { position = Input.mousePosition };
        Hits.Clear();
        es.RaycastAll(ped, Hits);
        if (Hits.Count == 0)
        {
            return null;
        }

        // RaycastAll sorts hits front to back, so index 0 is the object nearest the viewer.
        var go = Hits[0].gameObject;
        return go != null ? go.transform : null;
    }
}
