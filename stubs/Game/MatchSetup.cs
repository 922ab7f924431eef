// Stand-in for the game's match setup: the rules (with their slider and dropdown controls and item odds)
// and the match setup menu (courses, start button), written from what the mod calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A rule's slider row.</summary>
public class SliderOption : MonoBehaviour
{
    public Slider Slider;

    public float value => Slider.value;

    public void SetValue(float newValue) => Slider.value = newValue;

    public void SetLimits(float min, float max)
    {
        Slider.minValue = min;
        Slider.maxValue = max;
    }
}

/// <summary>A rule's dropdown row.</summary>
public class DropdownOption : MonoBehaviour
{
    public string[] options = new string[0];
    public int value;

    public bool Interactable { get; set; } = true;

    public void SetValue(int newValue) => value = Mathf.Clamp(newValue, 0, options.Length - 1);

    public string Selected => options[value];
}

/// <summary>The match's rules as the lobby sets them; gameplay reads them through GetValue.</summary>
public class MatchSetupRules : SingletonNetworkBehaviour<MatchSetupRules>
{
    public enum Rule
    {
        Power,
        Wind,
        ParTime,
        Speed,
        Sidespin,
    }

    public const int MOBILITY_POOL = 5;

    public SliderOption swingPower;
    public SliderOption playerSpeed;
    public DropdownOption wind;
    public DropdownOption overchargeSideSpin;
    public DropdownOption maxTimeBasedOnPar;

    public ItemType[] itemOrder;
    public List<SliderOption> spawnChanceSliders = new List<SliderOption>();
    public Transform itemsParent;
    public ItemSpawnerSettings itemSpawnerSettings;
    public ItemSpawnerSettings mobilityItemSpawnerSettings;
    // The pool whose odds the item rows show.
    public int currentItemPool;
    // Limits of the player speed slider as read when the rules were initialized.
    public float cachedSpeedMin = 0.5f, cachedSpeedMax = 2f;

    /// <summary>A rule's value as gameplay reads it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetValue(Rule rule)
    {
        MatchSetupRules rules = Instance;
        if (rules == null) return rule == Rule.Power || rule == Rule.Speed ? 1f : 0f;
        return rule switch
        {
            Rule.Power => rules.swingPower.value,
            Rule.Wind => rules.wind.value,
            Rule.ParTime => rules.maxTimeBasedOnPar.value,
            Rule.Speed => rules.playerSpeed.value,
            _ => rules.overchargeSideSpin.value,
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetValue(Rule rule, float value)
    {
        switch (rule)
        {
            case Rule.Power: swingPower.SetValue(value); break;
            case Rule.Wind: wind.SetValue((int)value); break;
            case Rule.ParTime: maxTimeBasedOnPar.SetValue((int)value); break;
            // Held within the limits read when the rules were initialized.
            case Rule.Speed: playerSpeed.SetValue(Mathf.Clamp(value, cachedSpeedMin, cachedSpeedMax)); break;
            case Rule.Sidespin: overchargeSideSpin.SetValue((int)value); break;
        }
    }

    /// <summary>Loads the rules into the menu: reads the slider limits and shows the odds.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        cachedSpeedMin = playerSpeed.Slider.minValue;
        cachedSpeedMax = playerSpeed.Slider.maxValue;
        UpdateCurrentItemPool();
    }

    /// <summary>Writes the current pool's odds into the item rows' labels.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCurrentItemPool()
    {
        float total = itemOrder.Sum(type => GetWeight(currentItemPool, type));
        for (int i = 0; i < itemOrder.Length && i < spawnChanceSliders.Count; i++)
        {
            float percent = total > 0f ? GetWeight(currentItemPool, itemOrder[i]) / total * 100f : 0f;
            var label = spawnChanceSliders[i].transform.parent.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label != null) label.text = $"{NameOf(itemOrder[i])} {percent:0}%";
        }
    }

    private ItemPool PoolAt(int pool) => pool == MOBILITY_POOL
        ? mobilityItemSpawnerSettings.ItemPools[0].pool
        : itemSpawnerSettings.ItemPools[Mathf.Clamp(pool, 0, itemSpawnerSettings.ItemPools.Count - 1)].pool;

    /// <summary>The item's spawn chance multiplier as the lobby set it (1 is the game's default).</summary>
    public float GetSpawnChanceFactor(ItemType type)
    {
        int index = System.Array.IndexOf(itemOrder, type);
        return index >= 0 && index < spawnChanceSliders.Count ? spawnChanceSliders[index].value : 1f;
    }

    public float GetWeight(int pool, ItemType type) => PoolAt(pool).GetSpawnChanceWeight(type) * GetSpawnChanceFactor(type);

    /// <summary>The item's share (0-1) of the pool at the game's default weights.</summary>
    public float GetDefaultItemFactor(int pool, ItemType type)
    {
        ItemPool itemPool = PoolAt(pool);
        return itemPool.TotalWeight > 0f ? itemPool.GetSpawnChanceWeight(type) / itemPool.TotalWeight : 0f;
    }

    public static string NameOf(ItemType type) =>
        GameManager.AllItems.TryGetItemData(type, out ItemData data) ? data.LocalizedName.GetLocalizedString() : type.ToString();
}

/// <summary>The host's match setup menu: course choice and the start button.</summary>
public class MatchSetupMenu : SingletonNetworkBehaviour<MatchSetupMenu>
{
    public GameObject panel;
    public Transform courseList;
    public List<Button> courseButtons;
    public Button startMatchButton;
    public int activeCourse;
    public bool isOpen;
    // The holes the chosen course plays, in order.
    public List<HoleData> holeOrder = new List<HoleData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnabled(bool enabled)
    {
        isOpen = enabled;
        panel.SetActive(enabled);
        if (!enabled) return;
        if (courseButtons == null) InitializeCourses();
        if (SingletonNetworkBehaviour<MatchSetupRules>.HasInstance) SingletonNetworkBehaviour<MatchSetupRules>.Instance.Initialize();
        OnHoleOrderChanged();
        RefreshStartMatchButton();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeCourses()
    {
        courseButtons = new List<Button>();
        foreach (CourseData course in GameManager.AllCourses.Courses)
        {
            int index = courseButtons.Count;
            Button button = UiKit.Button("Course " + (index + 1), courseList, string.Empty);
            button.onClick.AddListener(() => SetCourse(index, false));
            courseButtons.Add(button);
        }
        UpdateCourses();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCourses()
    {
        CourseData[] courses = GameManager.AllCourses.Courses;
        for (int i = 0; i < courseButtons.Count && i < courses.Length; i++)
            courseButtons[i].GetComponentInChildren<TMPro.TMP_Text>(true).text = courses[i].LocalizedName.GetLocalizedString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCourse(int courseIndex, bool fromSerialization)
    {
        activeCourse = Mathf.Clamp(courseIndex, 0, GameManager.AllCourses.Courses.Length - 1);
        OnHoleOrderChanged();
        RefreshStartMatchButton();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoleOrderChanged()
    {
        holeOrder = GameManager.AllCourses.Courses[activeCourse].Holes.ToList();
    }

    /// <summary>The host may start while no match runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshStartMatchButton()
    {
        if (startMatchButton != null) startMatchButton.interactable = isOpen && CourseManager.MatchState == MatchState.None;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartOrCancelMatch()
    {
        if (CourseManager.MatchState != MatchState.None)
        {
            CourseManager.EndCourse();
            return;
        }
        SetEnabled(false);
        CourseManager.Instance.StartCourse(activeCourse);
    }

    /// <summary>The menu as the player sees it.</summary>
    public string Describe()
    {
        var lines = new List<string> { "Match setup:" };
        for (int i = 0; i < courseButtons.Count; i++)
            lines.Add($"  {(i == activeCourse ? ">" : " ")} {i + 1}. {UiKit.LabelOf(courseButtons[i])}");
        lines.Add("  Holes: " + string.Join(", ", holeOrder.Select(h => $"{h.LocalizedName.GetLocalizedString()} (par {h.Par})")));
        lines.Add($"  Start button: {(startMatchButton.interactable ? "enabled" : "disabled")}");
        return string.Join("\n", lines);
    }
}
