// Stand-in helper of the game stand-in: builds the small UI hierarchies its menus are made of.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class UiKit
{
    /// <summary>A UI object (RectTransform) of the given size under <paramref name="parent"/>.</summary>
    public static GameObject Node(string name, Transform parent, float width = 100f, float height = 100f)
    {
        var node = new GameObject(name);
        RectTransform rect = node.AddComponent<RectTransform>();
        rect.sizeDelta = new Vector2(width, height);
        if (parent != null) node.transform.SetParent(parent, false);
        return node;
    }

    public static TextMeshProUGUI Label(string name, Transform parent, string text)
    {
        TextMeshProUGUI label = Node(name, parent, 160f, 40f).AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    public static Image Picture(string name, Transform parent, float width = 40f, float height = 40f) =>
        Node(name, parent, width, height).AddComponent<Image>();

    /// <summary>A button whose child 0 is its selected marker and child 1 its label, as the game's tabs are laid out.</summary>
    public static Button Button(string name, Transform parent, string text, float width = 200f, float height = 60f)
    {
        GameObject node = Node(name, parent, width, height);
        node.AddComponent<Image>();
        Button button = node.AddComponent<Button>();
        Picture("Selected", node.transform).gameObject.SetActive(false);
        Label("Label", node.transform, text);
        return button;
    }

    public static string LabelOf(Component control)
    {
        TMP_Text label = control.GetComponentInChildren<TMP_Text>(true);
        return label != null ? RichText.ToPlain(label.text) : control.name;
    }
}

/// <summary>Turns TextMeshPro rich text into what a reader sees: its tags dropped, noparse kept verbatim,
/// anything else in angle brackets shown as typed (as TextMeshPro does).</summary>
public static class RichText
{
    private static readonly System.Text.RegularExpressions.Regex Tag = new System.Text.RegularExpressions.Regex(
        "<noparse>(.*?)</noparse>|</?(b|i|u|s|color|size|sup|sub|mark|alpha|font|link|align|style|nobr|lowercase|uppercase|smallcaps)(=[^>]*)?>",
        System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    public static string ToPlain(string text) =>
        string.IsNullOrEmpty(text) ? text ?? string.Empty : Tag.Replace(text, match => match.Groups[1].Value);
}
