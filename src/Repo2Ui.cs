/*
 * Builds an overlay canvas the first time it is updated, then on every frame shows or hides its
 * two cards and copies the runtime's text into them. Repo2Runtime.Update passes itself in, and all
 * state is read from it rather than stored here. The top-left HUD card shows the header and status
 * text, and the bottom-center continue card shows the vote prompt. The continue card can only
 * appear while the HUD is visible, so hiding the HUD with F12 also hides the prompt.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Repo2Mod;

internal sealed class Repo2Ui
{
    /// <summary>
    /// Colors are RGBA in 0..1; card alphas below 1 let the scene show through.
    /// </summary>
    private static readonly Color MenuCardColor = new Color(0.035f, 0.055f, 0.07f, 0.84f);
    private static readonly Color HudCardColor = new Color(0.03f, 0.045f, 0.055f, 0.82f);
    private static readonly Color AccentWarm = new Color(0.92f, 0.48f, 0.16f, 0.96f);
    private static readonly Color AccentCool = new Color(0.46f, 0.82f, 1f, 0.96f);
    private static readonly Color TextPrimary = new Color(0.97f, 0.98f, 1f, 0.98f);
    private static readonly Color TextSecondary = new Color(0.72f, 0.86f, 0.97f, 0.95f);
    private static readonly Color TextMuted = new Color(0.82f, 0.85f, 0.89f, 0.82f);

    /// <summary>
    /// Root of the overlay. A null root makes Ensure rebuild everything, so the child references
    /// below are only meaningful while it exists.
    /// </summary>
    private GameObject root;
    private GameObject hudCard;
    private GameObject continueCard;
    private Text hudHeaderText;
    private Text statusText;
    private Text continueTitleText;
    private Text continueBodyText;

    internal void Update(Repo2Runtime runtime)
    {
        Ensure();

        // The HUD needs both the F12 visibility toggle and an active run.
        bool showHud = runtime.HudVisible && runtime.IsRepo2RunActiveInstance;

        bool showContinue = runtime.ContinuePromptActive && showHud;

        if (hudCard != null)
        {
            hudCard.SetActive(showHud);
        }

        if (continueCard != null)
        {
            continueCard.SetActive(showContinue);
        }

        // Texts are refreshed even while their cards are hidden, so a card shows current values on
        // the frame it reappears.
        if (hudHeaderText != null)
        {
            hudHeaderText.text = runtime.BuildHudHeaderText();
        }

        if (statusText != null)
        {
            statusText.text = runtime.BuildStatusText();
        }

        if (continueTitleText != null)
        {
            continueTitleText.text = runtime.ContinuePromptText;
        }

        if (continueBodyText != null)
        {
            continueBodyText.text = runtime.ContinuePromptSubtext;
        }
    }

    /// <summary>
    /// Builds the whole hierarchy once. Like the runtime, root is hidden and kept across scene
    /// loads, so the UI survives level changes; if root is destroyed anyway, the next Update
    /// rebuilds it.
    /// </summary>
    private void Ensure()
    {
        if (root != null)
        {
            return;
        }

        root = new GameObject("Repo2Ui");
        root.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(root);

        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above canvases with lower orders.
        canvas.sortingOrder = 5000;

        CanvasScaler scaler = root.AddComponent<CanvasScaler>();
        // Sizes are authored for 1920×1080 and scaled, with 0.5 weighting width and height
        // equally; at 3840×2160 every size doubles.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;
        root.AddComponent<GraphicRaycaster>();

        // Anchored to the top-left corner with a top-left pivot, so the 426×180 card sits 22 units
        // in from the left edge and 22 down from the top.
        hudCard = CreateCard(
            "HudCard",
            root.transform,
            new Vector2(0f, 1f),
            new Vector2(0f, 1f),
            new Vector2(0f, 1f),
            new Vector2(22f, -22f),
            new Vector2(426f, 180f),
            HudCardColor);

        // Anchors span the card's full height along its left edge, so a sizeDelta of 7×0 gives a
        // 7-unit strip exactly as tall as the card.
        CreateSolid(
            "HudAccentWarm",
            hudCard.transform,
            new Vector2(0f, 0f),
            new Vector2(0f, 1f),
            new Vector2(0f, 0.5f),
            new Vector2(0f, 0f),
            new Vector2(7f, 0f),
            AccentWarm);

        // Same idea along the top edge: full width and 2 units tall.
        CreateSolid(
            "HudAccentCool",
            hudCard.transform,
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
            new Vector2(0.5f, 1f),
            new Vector2(0f, 0f),
            new Vector2(0f, 2f),
            AccentCool * 0.9f);

        hudHeaderText = CreateText(
            "HudHeader",
            hudCard.transform,
            16,
            FontStyle.Bold,
            TextAnchor.UpperLeft,
            new Vector2(0f, 1f),
            new Vector2(0f, 1f),
            new Vector2(0f, 1f),
            new Vector2(20f, -14f),
            new Vector2(360f, 22f),
            AccentCool);

        // Stretches horizontally, so the negative width acts as a margin: 426 − 40 = 386 wide,
        // starting at x 20 and leaving 20 units on each side.
        statusText = CreateText(
            "Status",
            hudCard.transform,
            17,
            FontStyle.Normal,
            TextAnchor.UpperLeft,
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
            new Vector2(0f, 1f),
            new Vector2(20f, -42f),
            new Vector2(-40f, 132f),
            TextPrimary);

        // Anchored at the horizontal center, 12% up from the bottom, with a centered pivot, so the
        // 520×90 card is centered on that point.
        continueCard = CreateCard(
            "ContinueCard",
            root.transform,
            new Vector2(0.5f, 0.12f),
            new Vector2(0.5f, 0.12f),
            new Vector2(0.5f, 0.5f),
            new Vector2(0f, 0f),
            new Vector2(520f, 90f),
            new Color(0.04f, 0.06f, 0.08f, 0.88f));

        CreateSolid(
            "ContinueAccent",
            continueCard.transform,
            new Vector2(0f, 0f),
            new Vector2(0f, 1f),
            new Vector2(0f, 0.5f),
            new Vector2(0f, 0f),
            new Vector2(6f, 0f),
            AccentCool);

        // Title and body also stretch: 520 − 32 = 488 wide from x 18, ending 14 units short of the
        // right edge.
        continueTitleText = CreateText(
            "ContinueTitle",
            continueCard.transform,
            18,
            FontStyle.Bold,
            TextAnchor.UpperLeft,
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
            new Vector2(0f, 1f),
            new Vector2(18f, -12f),
            new Vector2(-32f, 24f),
            TextPrimary);

        continueBodyText = CreateText(
            "ContinueBody",
            continueCard.transform,
            14,
            FontStyle.Normal,
            TextAnchor.UpperLeft,
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
            new Vector2(0f, 1f),
            new Vector2(18f, -40f),
            new Vector2(-32f, 38f),
            TextSecondary);
    }

    /// <summary>
    /// Creates a child panel with a translucent fill, a thin outline and a drop shadow offset 8
    /// units down. SetParent with false keeps the local values set here instead of preserving a
    /// world position.
    /// </summary>
    private static GameObject CreateCard(
        string name,
        Transform parent,
        Vector2 anchorMin,
        Vector2 anchorMax,
        Vector2 pivot,
        Vector2 anchoredPosition,
        Vector2 sizeDelta,
        Color color)
    {
        GameObject card = new GameObject(name);
        card.transform.SetParent(parent, false);
        // Adding a RectTransform to a new GameObject replaces its plain Transform, and the anchor
        // settings below need it.
        RectTransform rect = card.AddComponent<RectTransform>();
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = sizeDelta;
        Image image = card.AddComponent<Image>();
        image.color = color;
        Outline outline = card.AddComponent<Outline>();
        outline.effectDistance = new Vector2(1f, -1f);
        outline.effectColor = new Color(0f, 0f, 0f, 0.32f);
        Shadow shadow = card.AddComponent<Shadow>();
        shadow.effectDistance = new Vector2(0f, -8f);
        shadow.effectColor = new Color(0f, 0f, 0f, 0.22f);
        return card;
    }

    /// <summary>
    /// Same layout as CreateCard but only a flat colored Image, used for the accent strips.
    /// </summary>
    private static GameObject CreateSolid(
        string name,
        Transform parent,
        Vector2 anchorMin,
        Vector2 anchorMax,
        Vector2 pivot,
        Vector2 anchoredPosition,
        Vector2 sizeDelta,
        Color color)
    {
        GameObject accent = new GameObject(name);
        accent.transform.SetParent(parent, false);
        RectTransform rect = accent.AddComponent<RectTransform>();
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = sizeDelta;
        Image image = accent.AddComponent<Image>();
        image.color = color;
        return accent;
    }

    /// <summary>
    /// Creates a Text label in Unity's built-in Arial font; it wraps at the rect's width but can
    /// draw past its height instead of clipping.
    /// </summary>
    private static Text CreateText(
        string name,
        Transform parent,
        int fontSize,
        FontStyle fontStyle,
        TextAnchor alignment,
        Vector2 anchorMin,
        Vector2 anchorMax,
        Vector2 pivot,
        Vector2 anchoredPosition,
        Vector2 sizeDelta,
        Color color)
    {
        GameObject textObject = new GameObject(name);
        textObject.transform.SetParent(parent, false);
        RectTransform rect = textObject.AddComponent<RectTransform>();
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.anchoredPosition = anchoredPosition;
        rect.sizeDelta = sizeDelta;
        Text text = textObject.AddComponent<Text>();
        text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        text.fontSize = fontSize;
        text.fontStyle = fontStyle;
        text.alignment = alignment;
        text.horizontalOverflow = HorizontalWrapMode.Wrap;
        text.verticalOverflow = VerticalWrapMode.Overflow;
        text.color = color;
        // Starts empty; Update fills it on the same frame Ensure runs.
        text.text = string.Empty;
        Outline outline = textObject.AddComponent<Outline>();
        outline.effectDistance = new Vector2(1f, -1f);
        outline.effectColor = new Color(0f, 0f, 0f, 0.38f);
        return text;
    }
}
