// Stand-in for the game's pause menu (item odds tiles and tooltips), achievements menu (entries, template,
// exit button) and its tab strips, written from what the mod calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Hover texts registered for UI elements.</summary>
public class ItemTooltip : MonoBehaviour
{
    /// <summary>
    /// Reports the pause and achievements menus as printed text. Pause and Unpause flip a static
    /// flag and show or hide the panel; pausing relabels each odds tile from the item at the same
    /// index and registers a tooltip giving, per pool, that item's weight over the sum of all
    /// items' weights, so weights 2, 1 and 1 give the first item 50%. DescribeOdds reads child 1 of
    /// each tile and that tooltip back, skipping the tooltip's first line, the item name. Enabling
    /// the achievements menu fills one row per stock achievement, cloning the template only when a
    /// row is missing or destroyed.
    /// </summary>
    public readonly Dictionary<RectTransform, string> texts = new Dictionary<RectTransform, string>();

    public void RegisterTooltip(RectTransform target, string text, string header) => texts[target] = text;

    public string TextFor(RectTransform target) => target != null && texts.TryGetValue(target, out string text) ? text : null;
}

/// <summary>Puts a label in the player's language whenever it is enabled (this stand-in has one language).</summary>
public class LocalizeText : MonoBehaviour
{
    public string text;

    private void OnEnable()
    {
        TMP_Text label = GetComponent<TMP_Text>();
        if (label != null) label.text = text;
    }
}

/// <summary>A menu's row of tabs.</summary>
public class MenuTabs : MonoBehaviour
{
    public Button[] tabButtons;
    public Color selectedColor = new Color(1f, 0.85f, 0.3f);
    public Color unselectedColor = new Color(0.6f, 0.6f, 0.6f);
}

public class PauseMenu : SingletonBehaviour<PauseMenu>
{
    public GameObject panel;
    public GameObject[] allItemProbabilities;
    public string[] itemPoolLocStrings;
    public ItemTooltip itemProbabilityTooltip;
    public AchievementMenu achievementMenu;

    public static bool IsPaused { get; private set; }

    public static void Pause()
    {
        if (IsPaused || !HasInstance) return;
        IsPaused = true;
        Instance.panel.SetActive(true);
        Instance.UpdateItemProbabilites();
        GameScreen.Print("Game paused.");
    }

    public static void Unpause()
    {
        if (!IsPaused) return;
        IsPaused = false;
        if (HasInstance) Instance.panel.SetActive(false);
        GameScreen.Print("Game resumed.");
    }

    /// <summary>Each tile shows its item and, on hover, its odds in every pool.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemProbabilites()
    {
        MatchSetupRules rules = SingletonNetworkBehaviour<MatchSetupRules>.Instance;
        for (int i = 0; i < allItemProbabilities.Length; i++)
        {
            GameObject tile = allItemProbabilities[i];
            ItemData item = GameManager.AllItems.GetItemAtIndex(i);
            tile.transform.GetChild(1).GetComponent<TMP_Text>().text = item.LocalizedName.GetLocalizedString();
            tile.transform.GetChild(2).gameObject.SetActive(false);
            string text = item.LocalizedName.GetLocalizedString() + "\n";
            for (int pool = 0; pool < itemPoolLocStrings.Length; pool++)
            {
                float total = GameManager.AllItems.Count == 0 ? 0f
                    : Enumerable.Range(0, GameManager.AllItems.Count).Sum(j => rules.GetWeight(pool, GameManager.AllItems.GetItemAtIndex(j).Type));
                float percent = total > 0f ? rules.GetWeight(pool, item.Type) / total * 100f : 0f;
                text += $"{percent:0}% {itemPoolLocStrings[pool]}\n";
            }
            itemProbabilityTooltip.RegisterTooltip(tile.GetComponent<RectTransform>(), text, null);
        }
    }

    /// <summary>The odds tiles as the player sees them, one line per item.</summary>
    public string DescribeOdds()
    {
        var lines = new List<string> { "Item odds (hover each item):" };
        foreach (GameObject tile in allItemProbabilities)
        {
            CanvasGroup group = tile.GetComponent<CanvasGroup>();
            bool dimmed = group != null && group.alpha < 1f;
            bool marked = tile.transform.GetChild(2).gameObject.activeSelf;
            string tooltip = RichText.ToPlain(itemProbabilityTooltip.TextFor(tile.GetComponent<RectTransform>()) ?? string.Empty);
            string[] parts = tooltip.Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
            lines.Add($"  {UiKit.LabelOf(tile.transform.GetChild(1))}{(dimmed ? " (dimmed)" : "")}{(marked ? " (changed)" : "")}: "
                + string.Join(", ", parts.Skip(1)));
        }
        return string.Join("\n", lines);
    }
}

public enum AchievementId
{
    FirstHole,
    ChipIn,
    CourseComplete,
}

/// <summary>The achievements menu's colours.</summary>
public class AchievementMenuSettings : ScriptableObject
{
    public Color unlockedColor = new Color(0.3f, 0.8f, 0.3f);
    public Color lockedColor = new Color(0.5f, 0.5f, 0.5f);
}

/// <summary>The player's progress toward the stock achievements.</summary>
public static class AchievementStats
{
    public static int HolesCompleted, ChipIns, CoursesCompleted;

    public static void Reset() => HolesCompleted = ChipIns = CoursesCompleted = 0;
}

/// <summary>One row of the achievements list.</summary>
public class AchievementEntryUi : MonoBehaviour
{
    public TMP_Text title;
    public TMP_Text description;
    public TMP_Text progress;
    public Image icon;
    public Image emblem;
    public Image checkbox;
    public Image progressBar;
    public Image progressBarStripes;
    public Image progressBarBackground;

    public void Initialize(AchievementId id, string titleText, string descriptionText, Texture2D iconTexture, bool isUnlocked,
        bool isHidden, bool showProgress, int current, int required, AchievementMenuSettings settings)
    {
        title.text = titleText;
        description.text = isHidden && !isUnlocked ? "???" : descriptionText;
        title.color = isUnlocked ? settings.unlockedColor : settings.lockedColor;
        icon.enabled = true;
        emblem.enabled = isUnlocked;
        checkbox.enabled = isUnlocked;
        progress.enabled = showProgress;
        progress.text = showProgress ? $"{current}/{required}" : string.Empty;
        progressBar.enabled = progressBarStripes.enabled = showProgress;
        progressBarBackground.gameObject.SetActive(showProgress);
    }

    public string Describe()
    {
        string line = RichText.ToPlain(title.text);
        if (!string.IsNullOrEmpty(description.text)) line += " - " + RichText.ToPlain(description.text);
        if (progress.enabled && !string.IsNullOrEmpty(progress.text)) line += $" ({progress.text})";
        if (checkbox.enabled) line += " [done]";
        return line;
    }
}

/// <summary>The achievements screen: a list of entries built from a template, and an exit button.</summary>
public class AchievementMenu : MonoBehaviour
{
    public Dictionary<AchievementId, AchievementEntryUi> achievementEntries = new Dictionary<AchievementId, AchievementEntryUi>();
    public Button exitMenuButton;
    public Transform root;
    public AchievementEntryUi template;
    public AchievementMenuSettings settings;
    // What was last printed, and what the last frame showed: a page prints once it has held for a
    // frame (rows destroyed this frame are gone by the next), and again whenever it changes.
    private string shown, pending;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        exitMenuButton.onClick.AddListener(ExitMenu);
    }

    private void OnEnable() => UpdateAchievements();

    private void OnDisable()
    {
        if (shown != null) GameScreen.Print("Achievements menu closed.");
        shown = pending = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { }

    /// <summary>Fills the list with the stock achievements and the player's progress.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAchievements()
    {
        Fill(AchievementId.FirstHole, "First Hole", "Hole out on any hole.", AchievementStats.HolesCompleted, 1);
        Fill(AchievementId.ChipIn, "Chip Shot", "Chip in from off the green three times.", AchievementStats.ChipIns, 3);
        Fill(AchievementId.CourseComplete, "Course Regular", "Finish every course.", AchievementStats.CoursesCompleted, GameManager.AllCourses.Courses.Length);
    }

    private void Fill(AchievementId id, string titleText, string descriptionText, int current, int required)
    {
        if (!achievementEntries.TryGetValue(id, out AchievementEntryUi entry) || entry == null)
        {
            entry = Instantiate(template, root);
            achievementEntries[id] = entry;
        }
        entry.gameObject.SetActive(true);
        entry.Initialize(id, titleText, descriptionText, null, current >= required, false, true, System.Math.Min(current, required), required, settings);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExitMenu()
    {
        gameObject.SetActive(false);
    }

    /// <summary>The tab buttons on the screen (not the exit button), in the order they show.</summary>
    public List<Button> Tabs() => GetComponentsInChildren<Button>()
        .Where(button => button != exitMenuButton).ToList();

    public string Describe()
    {
        var lines = new List<string>();
        List<Button> tabs = Tabs();
        if (tabs.Count > 0)
            lines.Add("Tabs: " + string.Join(" | ", tabs.Select(tab =>
                tab.transform.childCount > 1 && tab.transform.GetChild(0).gameObject.activeSelf ? $"[{UiKit.LabelOf(tab)}]" : UiKit.LabelOf(tab))));
        for (int i = 0; i < root.childCount; i++)
        {
            GameObject row = root.GetChild(i).gameObject;
            AchievementEntryUi entry = row.GetComponent<AchievementEntryUi>();
            if (row.activeSelf && entry != null) lines.Add("  " + entry.Describe());
        }
        return "Achievements menu\n" + string.Join("\n", lines);
    }

    private void Update()
    {
        string snapshot = Describe();
        if (snapshot == pending && snapshot != shown)
        {
            shown = snapshot;
            GameScreen.Print(snapshot);
        }
        pending = snapshot;
    }
}
