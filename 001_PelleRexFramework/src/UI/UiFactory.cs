/*
 * Builds uGUI elements in code. Each Make method creates a GameObject whose RectTransform is
 * placed by a top-left anchor and pivot, adds graphic and control components, and applies the
 * shared colors and the cached default font. CanvasCamera picks the camera to pass to
 * RectTransformUtility for a given element. DefaultFont lazily finds a font that is already
 * loaded.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace PelleRex.Framework.UI;

public static class UiFactory
{
    private static Font cachedFont;

    /// <summary>
    /// Runs the search again and replaces the cached font, even when one is already set.
    /// </summary>
    public static void EnsureFont()
    {
        cachedFont = FindFont();
    }

    /// <summary>
    /// Searches on first use and again for as long as the result stays null; the setter lets
    /// callers supply a font directly.
    /// </summary>
    public static Font DefaultFont
    {
        get
        {
            if (cachedFont == null)
            {
                cachedFont = FindFont();
            }

            return cachedFont;
        }

        set => cachedFont = value;
    }

    public static Font FindFont()
    {
        // FindObjectsOfTypeAll also returns inactive objects and assets, and the first Text with a
        // font in that list wins. The fallback is Unity's built-in LegacyRuntime.ttf, and null if
        // that load throws.
        var texts = Resources.FindObjectsOfTypeAll<Text>();
        for (int i = 0; i < texts.Length; i++)
        {
            if (texts[i] != null && texts[i].font != null)
            {
                return texts[i].font;
            }
        }

        try
        {
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }
        catch (Exception)
        {
            return null;
        }
    }

    // 整条链路只用这一个相机：指针取射线、点落不落在控件里、都第五参数传进去。
    // Overlay 给 null（标准约定）；Camera 和 WorldSpace 取 Canvas 的机位。
    public static Camera CanvasCamera(Component ui)
    {
        if (ui == null)
        {
            return null;
        }

        var canvas = ui.GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            return null;
        }

        if (canvas.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            return canvas.worldCamera;
        }

        return null;
    }

    /// <summary>
    /// Anchor and pivot sit at the parent's top-left, so x grows rightward and y upward from that
    /// corner, and items below the top need a negative y.
    /// </summary>
    public static RectTransform NewRect(string name, Transform parent,
                                        float w, float h)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = go.transform as RectTransform;
        rt.SetParent(parent, false);
        rt.anchorMin = new Vector2(0.0f, 1.0f);
        rt.anchorMax = new Vector2(0.0f, 1.0f);
        rt.pivot = new Vector2(0.0f, 1.0f);
        rt.anchoredPosition = Vector2.zero;
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    /// <summary>
    /// Overwrites the anchors, pivot, position and size of any RectTransform with the same top-left
    /// layout as NewRect, and returns it for chaining.
    /// </summary>
    public static RectTransform Place(RectTransform rt,
                                      float x, float y, float w, float h)
    {
        rt.anchorMin = new Vector2(0.0f, 1.0f);
        rt.anchorMax = new Vector2(0.0f, 1.0f);
        rt.pivot = new Vector2(0.0f, 1.0f);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        return rt;
    }

    /// <summary>
    /// Same as Place, without the return value.
    /// </summary>
    public static void Pos(RectTransform rt, float x, float y, float w, float h)
    {
        Place(rt, x, y, w, h);
    }

    public static Text MakeText(string name, Transform parent,
                                float x, float y, float w, float h,
                                int size, TextAnchor align)
    {
        var rt = NewRect(name, parent, w, h);
        Place(rt, x, y, w, h);
        var text = rt.gameObject.AddComponent<Text>();
        text.font = DefaultFont;
        text.fontSize = size;
        text.color = UiFactory.TextColor;
        text.alignment = align;
        // Text is not a raycast target, so clicks pass through to what lies behind it. Rich text
        // is off, so markup shows literally. Lines wrap at the width and may run past the height.
        text.raycastTarget = false;
        text.supportRichText = false;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        return text;
    }

    public static Text MakeButton(string name, Transform parent,
                                  float x, float y, float w, float h,
                                  string label, Action onClick)
    {
        var rt = NewRect(name, parent, w, h);
        Place(rt, x, y, w, h);
        var image = rt.gameObject.AddComponent<Image>();
        image.color = UiFactory.ButtonColor;
        image.raycastTarget = true;
        var button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        if (onClick != null)
        {
            // The wrapping lambda is added only when onClick is non-null.
            button.onClick.AddListener(() => onClick.Invoke());
        }

        // The label is placed and then re-anchored from 0 to 1 with zero offsets, so it covers the
        // whole button whatever size the button gets later; the returned Text is the label, not
        // the button.
        var text = MakeText(name + "Label", rt, 0, 0, w, h, 14, TextAnchor.MiddleCenter);
        var trt = text.rectTransform;
        trt.anchorMin = Vector2.zero;
        trt.anchorMax = Vector2.one;
        trt.offsetMin = Vector2.zero;
        trt.offsetMax = Vector2.zero;
        text.text = label;
        return text;
    }

    public static Image MakeImage(string name, Transform parent,
                                  float x, float y, float w, float h,
                                  Color color, Sprite sprite = null)
    {
        var rt = NewRect(name, parent, w, h);
        Place(rt, x, y, w, h);
        var img = rt.gameObject.AddComponent<Image>();
        img.color = color;
        img.sprite = sprite;
        img.raycastTarget = false;
        // preserveAspect is set only when there is a sprite; a plain color fill stretches to the
        // rect.
        if (sprite != null)
        {
            img.preserveAspect = true;
        }

        return img;
    }

    // 紧贴文本的输入框；纯数字，限 7 位
    public static InputField MakeInputField(string name, Transform parent,
                                            float x, float y, float w, float h,
                                            string placeholder, int fontSize)
    {
        var rt = NewRect(name, parent, w, h);
        Place(rt, x, y, w, h);
        var bg = rt.gameObject.AddComponent<Image>();
        bg.color = UiFactory.SliderBackColor;
        bg.raycastTarget = true;

        var input = rt.gameObject.AddComponent<InputField>();

        // The text and the placeholder are inset 6 units on each side (width w - 12); entered text
        // does not wrap but overflows horizontally.
        var textOut = MakeText(name + "Text", rt, 6, 0, w - 12f, h, fontSize, TextAnchor.MiddleLeft);
        textOut.raycastTarget = false;
        textOut.horizontalOverflow = HorizontalWrapMode.Overflow;

        var ph = MakeText(name + "Placeholder", rt, 6, 0, w - 12f, h, fontSize, TextAnchor.MiddleLeft);
        ph.raycastTarget = false;
        // The placeholder is white at 35% opacity, replacing the color that MakeText set.
        ph.color = new Color(1, 1, 1, 0.35f);
        ph.text = placeholder;

        input.textComponent = textOut;
        input.placeholder = ph;
        input.targetGraphic = bg;
        input.contentType = InputField.ContentType.IntegerNumber;
        input.characterLimit = 7;
        input.text = "";

        rt.anchorMin = new Vector2(0.0f, 1.0f);
        rt.anchorMax = new Vector2(0.0f, 1.0f);
        return input;
    }

    // 滑动条：0.85/0.93/1.0（按钮淡蓝）
    public static Slider MakeSlider(Transform parent, string name,
                                    float x, float y, float w, float h,
                                    float min, float max, bool wholeNumbers,
                                    float value, Action<float> onChange)
    {
        var rt = NewRect(name, parent, w, h);
        Place(rt, x, y, w, h);

        var slider = rt.gameObject.AddComponent<Slider>();

        // The track is anchored across the full width and centered vertically, and is 6 units high
        // whatever h is.
        var back = NewRect("Background", rt, w, 6);
        back.anchorMin = new Vector2(0.0f, 0.5f);
        back.anchorMax = new Vector2(1.0f, 0.5f);
        back.pivot = new Vector2(0.5f, 0.5f);
        back.anchoredPosition = Vector2.zero;
        back.sizeDelta = new Vector2(0.0f, 6.0f);
        var backImg = back.gameObject.AddComponent<Image>();
        backImg.color = UiFactory.SliderBackColor;
        backImg.raycastTarget = true;

        var fill = NewRect("Fill", rt, 0, h);
        var fillImg = fill.gameObject.AddComponent<Image>();
        fillImg.color = UiFactory.SliderFillColor;
        fillImg.raycastTarget = false;

        var handle = NewRect("Handle", rt, 14, h);
        var handleImg = handle.gameObject.AddComponent<Image>();
        handleImg.color = new Color(0.85f, 0.93f, 1.0f, 1.0f);
        handleImg.raycastTarget = true;

        // Slider positions the fill and the handle by setting their anchors from the current
        // value.
        slider.fillRect = fill;
        slider.handleRect = handle;
        slider.targetGraphic = handleImg;
        slider.direction = Slider.Direction.LeftToRight;
        slider.minValue = min;
        slider.maxValue = max;
        slider.wholeNumbers = wholeNumbers;
        // The value is set before the listener is attached, so onChange is not called for the
        // initial value.
        slider.value = value;

        slider.onValueChanged.AddListener((float v) =>
        {
            if (onChange != null)
            {
                onChange.Invoke(v);
            }
        });

        return slider;
    }

    /// <summary>
    /// Shared palette with RGBA components from 0 to 1; the Make methods use TextColor,
    /// ButtonColor, SliderBackColor and SliderFillColor.
    /// </summary>
    public static readonly Color PanelColor = new Color(0.1f, 0.12f, 0.15f, 0.97f);
    public static readonly Color TextColor = new Color(0.92f, 0.95f, 0.97f, 1.0f);
    public static readonly Color ButtonColor = new Color(0.17f, 0.24f, 0.30f, 0.98f);
    public static readonly Color SliderBackColor = new Color(0.12f, 0.16f, 0.19f, 1.0f);
    public static readonly Color SliderFillColor = new Color(0.35f, 0.75f, 0.95f, 1.0f);
    public static readonly Color HintColor = new Color(0.65f, 0.72f, 0.78f, 1.0f);
}
