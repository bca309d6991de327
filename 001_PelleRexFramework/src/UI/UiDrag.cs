/*
 * Lets the user drag a UI window with the left mouse button. A press inside the grab area, while
 * the window is topmost under the pointer, records the pointer and the anchored position in parent
 * space. Each later frame moves the window by the pointer's offset from that start, optionally
 * clamped inside the parent. Releasing the button, disabling the component or losing the target
 * ends the drag.
 */
using UnityEngine;

namespace PelleRex.Framework.UI;

public class UiDrag : MonoBehaviour
{
    public RectTransform target;
    public RectTransform grabArea;

    public bool keepInsideParent = true;

    private bool dragging;
    private Camera cam;
    private RectTransform parentRt;
    private Vector2 beginLocal;
    private Vector2 beginAnchored;

    private void OnDisable()
    {
        dragging = false;
    }

    private void Update()
    {
        if (target == null)
        {
            dragging = false;
            return;
        }

        if (!Input.GetMouseButton(0))
        {
            dragging = false;
            return;
        }

        // A drag starts only on the frame the button goes down, so holding the button as the
        // pointer moves onto the window does nothing.
        if (!dragging)
        {
            if (!Input.GetMouseButtonDown(0)) return;
            if (!TryBegin()) return;
        }

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRt, Input.mousePosition, cam, out var local))
        {
            return;
        }

        // Both points are in the parent's local space, so the pointer's offset maps straight onto
        // anchoredPosition.
        target.anchoredPosition = beginAnchored + (local - beginLocal);

        if (keepInsideParent)
        {
            ClampInsideParent();
        }
    }

    private bool TryBegin()
    {
        parentRt = target.parent as RectTransform;
        if (parentRt == null) return false;

        // Without a grabArea, this object's own rect acts as the handle.
        var grabRect = grabArea != null ? grabArea : transform as RectTransform;
        cam = UiFactory.CanvasCamera(grabRect);

        var screen = (Vector2)Input.mousePosition;
        if (!RectTransformUtility.RectangleContainsScreenPoint(grabRect, screen, cam))   // 建立拖拽前先确认指针
        {
            return false;
        }

        if (!UiFocus.TopmostIs(target.gameObject)) return false;                          // 被别的窗口挡着就不接这一下

        if (!RectTransformUtility
              .ScreenPointToLocalPointInRectangle(parentRt, screen, cam, out var local))
        {
            return false;
        }

        beginLocal = local;
        beginAnchored = target.anchoredPosition;
        dragging = true;
        return true;
    }

    private void ClampInsideParent()                                                      // 整窗夹在父节点内，防甩出屏幕
    {
        var pr = parentRt.rect;
        var size = target.rect.size;
        var pivot = target.pivot;

        var pos = target.anchoredPosition;
        var anchorMin = target.anchorMin;
        var anchorMax = target.anchorMax;

        if (Mathf.Approximately(anchorMin.x, anchorMax.x))                                // 各自锚住同一侧就能夹；横跨容器的锚点值跟着容器大小走，夹了反过来拽着走
        {
            // Clamps only when the parent is more than 8 units wider than the window.
            if (pr.width > size.x + 8f)
            {
                // Left edge measured from the parent's left. E.g. parent width 800, window width
                // 300, anchor 0, pivot 0.5, pos.x 100: left is -50, it is clamped to 2, and pos.x
                // becomes 152; the right limit for left is 498.
                var left = anchorMin.x * pr.width + pos.x - pivot.x * size.x;
                var clamped = Mathf.Clamp(left, 2f, pr.width - size.x - 2f);
                pos.x += clamped - left;
            }
        }

        if (Mathf.Approximately(anchorMin.y, anchorMax.y))
        {
            if (pr.height > size.y + 8f)
            {
                var bottom = anchorMin.y * pr.height + pos.y - pivot.y * size.y;
                var clamped = Mathf.Clamp(bottom, 2f, pr.height - size.y - 2f);
                pos.y += clamped - bottom;
            }
        }

        target.anchoredPosition = pos;
    }
}
