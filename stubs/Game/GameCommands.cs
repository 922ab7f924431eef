// Stand-in for the player's actions in the game, as console commands of the game stand-in: each is a thin
// call of the game method the mod hooks, printing what the player would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class GameCommands
{
    private static PlayerInfo Me => GameManager.LocalPlayerInfo;

    [CCommand("menu", "Open the match setup menu and show its courses and start button: menu [close].", false, false)]
    private static void Menu(string action = "")
    {
        MatchSetupMenu menu = SingletonNetworkBehaviour<MatchSetupMenu>.Instance;
        bool close = action.Trim().Equals("close", StringComparison.OrdinalIgnoreCase);
        if (close || !menu.isOpen) menu.SetEnabled(!close);
        if (!close) GameScreen.Print(menu.Describe());
    }

    [CCommand("course", "Pick a course in the match setup menu: course <number|name>.", false, false)]
    private static void Course(string which = "")
    {
        MatchSetupMenu menu = SingletonNetworkBehaviour<MatchSetupMenu>.Instance;
        if (!menu.isOpen)
        {
            GameScreen.Print("Open the match setup menu first (menu).");
            return;
        }
        CourseData[] courses = GameManager.AllCourses.Courses;
        int index = int.TryParse(which, out int number) ? number - 1
            : Array.FindIndex(courses, c => c.LocalizedName.GetLocalizedString().Equals(which.Trim(), StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index >= menu.courseButtons.Count)
        {
            GameScreen.Print($"No course '{which}'.");
            return;
        }
        menu.courseButtons[index].onClick.Invoke();
        GameScreen.Print(menu.Describe());
    }

    [CCommand("start", "Start the match on the chosen course, or cancel the running match.", false, false)]
    private static void Start()
    {
        MatchSetupMenu menu = SingletonNetworkBehaviour<MatchSetupMenu>.Instance;
        if (!menu.isOpen && CourseManager.MatchState == MatchState.None)
        {
            GameScreen.Print("Open the match setup menu first (menu).");
            return;
        }
        menu.StartOrCancelMatch();
    }

    [CCommand("rules", "Show the match rules: each control, the value gameplay reads, and the item odds rows.", false, false)]
    private static void Rules()
    {
        MatchSetupRules rules = SingletonNetworkBehaviour<MatchSetupRules>.Instance;
        var lines = new List<string> { "Match rules:" };
        lines.Add(SliderLine("Swing Power", rules.swingPower, MatchSetupRules.Rule.Power));
        lines.Add(SliderLine("Player Speed", rules.playerSpeed, MatchSetupRules.Rule.Speed));
        lines.Add(DropdownLine("Wind", rules.wind, MatchSetupRules.Rule.Wind));
        lines.Add(DropdownLine("Overcharge Sidespin", rules.overchargeSideSpin, MatchSetupRules.Rule.Sidespin));
        lines.Add(DropdownLine("Par Time", rules.maxTimeBasedOnPar, MatchSetupRules.Rule.ParTime));
        lines.Add($"  Item odds ({GameWorldPoolName(rules.currentItemPool)} pool):");
        for (int i = 0; i < rules.spawnChanceSliders.Count; i++)
        {
            Transform row = rules.spawnChanceSliders[i].transform.parent;
            CanvasGroup group = row.GetComponent<CanvasGroup>();
            string state = group == null ? "" : (group.alpha < 1f ? " (dimmed)" : "") + (group.interactable ? "" : " (locked)");
            lines.Add($"    {UiKit.LabelOf(row)}{state}");
        }
        GameScreen.Print(string.Join("\n", lines));
    }

    private static string GameWorldPoolName(int pool) =>
        SingletonBehaviour<PauseMenu>.HasInstance ? SingletonBehaviour<PauseMenu>.Instance.itemPoolLocStrings[pool] : pool.ToString();

    private static string SliderLine(string label, SliderOption option, MatchSetupRules.Rule rule) =>
        $"  {label}: {option.value:0.##} (range {option.Slider.minValue:0.##}-{option.Slider.maxValue:0.##}"
        + $"{(option.Slider.interactable ? "" : ", locked")}); gameplay reads {MatchSetupRules.GetValue(rule):0.##}";

    private static string DropdownLine(string label, DropdownOption option, MatchSetupRules.Rule rule)
    {
        int read = (int)MatchSetupRules.GetValue(rule);
        return $"  {label}: {option.Selected}{(option.Interactable ? "" : " (locked)")}; gameplay reads "
            + (read >= 0 && read < option.options.Length ? option.options[read] : read.ToString());
    }

    [CCommand("setrule", "Change a match rule in the menu: setrule <power|speed|wind|sidespin|partime> <value or option>.", false, false)]
    private static void SetRule(string rule = "", string value = "")
    {
        MatchSetupRules rules = SingletonNetworkBehaviour<MatchSetupRules>.Instance;
        (MatchSetupRules.Rule Rule, Selectable Slider, DropdownOption Dropdown)? target = rule.Trim().ToLowerInvariant() switch
        {
            "power" => (MatchSetupRules.Rule.Power, rules.swingPower.Slider, null),
            "speed" => (MatchSetupRules.Rule.Speed, rules.playerSpeed.Slider, null),
            "wind" => (MatchSetupRules.Rule.Wind, null, rules.wind),
            "sidespin" => (MatchSetupRules.Rule.Sidespin, null, rules.overchargeSideSpin),
            "partime" => (MatchSetupRules.Rule.ParTime, null, rules.maxTimeBasedOnPar),
            _ => null,
        };
        if (target == null)
        {
            GameScreen.Print("Use: setrule <power|speed|wind|sidespin|partime> <value>.");
            return;
        }
        var (which, slider, dropdown) = target.Value;
        if ((slider != null && !slider.interactable) || (dropdown != null && !dropdown.Interactable))
        {
            GameScreen.Print($"The {rule} control is locked.");
            return;
        }
        float number;
        if (dropdown != null && Array.FindIndex(dropdown.options, o => o.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase)) is int option && option >= 0)
            number = option;
        else if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
        {
            GameScreen.Print($"'{value}' is not a value for {rule}.");
            return;
        }
        rules.SetValue(which, number);
        Rules();
    }

    [CCommand("aim", "Aim the swing: aim <degrees> (0-60).", false, false)]
    private static void Aim(string degrees = "")
    {
        if (!float.TryParse(degrees, NumberStyles.Float, CultureInfo.InvariantCulture, out float pitch))
        {
            GameScreen.Print("Use: aim <degrees>, for example aim 45.");
            return;
        }
        Me.AsGolfer.SetPitch(pitch);
    }

    [CCommand("swing", "Charge and release a swing: swing [power %] (100 is a full bar; overcharge goes to 125).", false, false)]
    private static void Swing(string percent = "100")
    {
        if (!float.TryParse(percent, NumberStyles.Float, CultureInfo.InvariantCulture, out float power))
        {
            GameScreen.Print("Use: swing [power %], for example swing 80.");
            return;
        }
        PlayerGolfer golfer = Me.AsGolfer;
        if (!golfer.TryStartChargingSwing()) return;
        golfer.ChargeSwing(power / 100f);
        golfer.ReleaseSwingChargeInternal(false);
    }

    [CCommand("hole", "Hole out: hole [strokes] [chipin] [speedrun] (strokes default to those played).", false, false)]
    private static void Hole(string first = "", string rest = "")
    {
        int? strokes = null;
        bool chipIn = false, speedrun = false;
        foreach (string word in (first + " " + rest).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (int.TryParse(word, out int count) && count > 0) strokes = count;
            else if (word.Replace("-", "").Equals("chipin", StringComparison.OrdinalIgnoreCase)) chipIn = true;
            else if (word.Equals("speedrun", StringComparison.OrdinalIgnoreCase)) speedrun = true;
            else
            {
                GameScreen.Print("Use: hole [strokes] [chipin] [speedrun].");
                return;
            }
        }
        CourseManager.Instance.HoleOut(Me.AsGolfer, strokes, chipIn, speedrun);
    }

    [CCommand("range", "Leave the match for the driving range.", false, false)]
    private static void Range()
    {
        if (CourseManager.MatchState == MatchState.None) GameScreen.Print("You are already at the driving range.");
        else CourseManager.EndCourse();
    }

    [CCommand("jump", "Press jump.", false, false)]
    private static void Jump()
    {
        if (!Me.Input.Jump()) GameScreen.Print("You stay on the ground.");
    }

    [CCommand("dive", "Press dive.", false, false)]
    private static void Dive()
    {
        if (!Me.Movement.TryDiveInternal(DiveType.Dive)) GameScreen.Print("You do not dive.");
    }

    [CCommand("walk", "Hold the walk button (walk), or release it (walk off).", false, false)]
    private static void Walk(string state = "")
    {
        if (state.Trim().Equals("off", StringComparison.OrdinalIgnoreCase)) Me.Input.EndWalk();
        else Me.Input.StartWalk();
    }

    [CCommand("move", "Hold the movement stick: move <x> <y> (move 0 1 is forward, move 0 0 lets go).", false, false)]
    private static void Move(string x = "0", string y = "0")
    {
        if (!float.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out float right)
            || !float.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out float forward))
        {
            GameScreen.Print("Use: move <x> <y>, for example move 0 1.");
            return;
        }
        Me.Input.stick = new Vector2(right, forward);
    }

    [CCommand("look", "Turn the camera: look <dx> <dy> [fp] (fp: the first-person camera).", false, false)]
    private static void Look(string dx = "0", string dy = "0", string view = "")
    {
        if (!float.TryParse(dx, NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(dy, NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
        {
            GameScreen.Print("Use: look <dx> <dy> [fp].");
            return;
        }
        if (view.Trim().Equals("fp", StringComparison.OrdinalIgnoreCase))
            Me.GetComponentInChildren<FirstPersonCameraModule>().Rotate(new Vector2(x, y));
        else
            Me.GetComponentInChildren<OrbitCameraModule>().Rotate(new Vector2(x, y));
    }

    [CCommand("eliminate", "Get eliminated: eliminate [bounds|water|security].", false, false)]
    private static void Eliminate(string reason = "bounds")
    {
        EliminationReason? why = reason.Trim().ToLowerInvariant() switch
        {
            "" or "bounds" or "out" => EliminationReason.WentOfBounds,
            "water" => EliminationReason.FellInWater,
            "security" => EliminationReason.CourseSecurity,
            _ => null,
        };
        if (why == null) GameScreen.Print("Use: eliminate [bounds|water|security].");
        else CourseManager.InformPlayerEliminated(Me.AsGolfer, why.Value);
    }

    [CCommand("chat", "Type a line in the text chat: chat <text>.", false, false)]
    private static void Chat(string text = "")
    {
        if (text.Length > 0) TextChatManager.SendChatMessage(text);
    }

    [CCommand("box", "Touch the item box where you are.", false, false)]
    private static void Box()
    {
        ItemSpawner box = Resources.FindObjectsOfTypeAll<ItemSpawner>().FirstOrDefault(spawner => spawner.gameObject.activeInHierarchy);
        if (box == null) GameScreen.Print("There is no item box here.");
        else box.OnTriggerEnter(Me.GetComponent<Collider>());
    }

    [CCommand("inventory", "Show your item slots.", false, false)]
    private static void Inventory() => GameScreen.Print(Me.Inventory.Describe());

    [CCommand("pause", "Open the pause menu and show the item odds.", false, false)]
    private static void Pause()
    {
        PauseMenu.Pause();
        GameScreen.Print(SingletonBehaviour<PauseMenu>.Instance.DescribeOdds());
    }

    [CCommand("resume", "Close the pause menu.", false, false)]
    private static void Resume() => PauseMenu.Unpause();

    [CCommand("achievements", "Open the achievements menu (from the pause menu).", false, false)]
    private static void Achievements()
    {
        PauseMenu.Pause();
        SingletonBehaviour<PauseMenu>.Instance.achievementMenu.gameObject.SetActive(true);
    }

    [CCommand("tab", "Click a tab of the open achievements menu: tab <label>.", false, false)]
    private static void Tab(string label = "")
    {
        AchievementMenu menu = SingletonBehaviour<PauseMenu>.Instance.achievementMenu;
        if (!menu.gameObject.activeInHierarchy)
        {
            GameScreen.Print("The achievements menu is not open (achievements).");
            return;
        }
        List<Button> tabs = menu.Tabs();
        Button tab = tabs.FirstOrDefault(b => UiKit.LabelOf(b).Equals(label.Trim(), StringComparison.OrdinalIgnoreCase));
        if (tab == null) GameScreen.Print($"No tab '{label}'. Tabs: {string.Join(", ", tabs.Select(UiKit.LabelOf))}.");
        else if (tab.interactable) tab.onClick.Invoke();
    }

    [CCommand("back", "Leave the achievements menu.", false, false)]
    private static void Back()
    {
        AchievementMenu menu = SingletonBehaviour<PauseMenu>.Instance.achievementMenu;
        if (menu.gameObject.activeInHierarchy) menu.exitMenuButton.onClick.Invoke();
    }

    [CCommand("key", "Press a key for one frame: key <name>, for example key F8.", false, false)]
    private static void PressKey(string name = "")
    {
        if (!Enum.TryParse(name.Trim(), true, out Key key) || key == Key.None)
        {
            GameScreen.Print($"No key '{name}'.");
            return;
        }
        Keyboard.current.Press(key);
    }

    [CCommand("status", "Where you are: hole, strokes, aim, wind, inventory.", false, false)]
    private static void Status()
    {
        HoleData hole = CourseManager.CurrentHole;
        CourseManager.TryGetPlayerState(Me, out CourseManager.PlayerState state);
        string where = hole == null ? "At the driving range"
            : $"{hole.ParentCourse.LocalizedName.GetLocalizedString()}, hole {hole.ParentCourseIndex + 1}: {hole.LocalizedName.GetLocalizedString()} (par {hole.Par}), {CourseManager.MatchState}";
        string wind = SingletonNetworkBehaviour<WindManager>.HasInstance ? $"{SingletonNetworkBehaviour<WindManager>.Instance.currentWindSpeed:0} km/h" : "none";
        GameScreen.Print($"{where}. Strokes: {state.matchStrokes} (course {state.courseStrokes}). Aim {Me.AsGolfer.SwingPitch:0.#}°. "
            + $"Wind {wind}. {(Me.Input.IsHoldingWalk ? "Walking" : "Running")}, {Me.AsHittable.FrozenState}. {Me.Inventory.Describe()}");
    }
}
