// Stand-in for the game's content and scene loading: builds the fixed courses, items and the level
// (rules, course manager, the local player, HUD, match setup and pause menus) as the game's scenes hold them.
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Load fills GameManager with the fixed courses, items and golf settings, then builds each scene
/// root inactive through Root, which records it in Roots, and wires its components before all six
/// roots are switched on together. Load then registers the local player with CourseManager and
/// sends it to the driving range. Roots and Assets are the shared state: IsLoaded is true while
/// Roots holds anything, so a second Load does nothing until Unload has destroyed and cleared both
/// lists and reset the player and achievement state.
/// </summary>
public static class GameWorld
{
    private static readonly List<GameObject> Roots = new List<GameObject>();
    // The level's assets (item pools, spawner and menu settings), unloaded with it.
    private static readonly List<Object> Assets = new List<Object>();

    // Pool names in pool order; pool 5 is the mobility spawner's.
    private static readonly string[] PoolNames = { "Leader", "Front", "Middle", "Back", "Last", "Mobility" };

    // Weights of Coffee, Airhorn, Landmine, Freeze Bomb and Ice Solidifier in pools 0-4.
    private static readonly float[][] OrdinaryWeights =
    {
        new[] { 40f, 30f, 10f, 10f, 10f },
        new[] { 30f, 30f, 20f, 10f, 10f },
        new[] { 20f, 25f, 25f, 20f, 10f },
        new[] { 10f, 20f, 30f, 25f, 15f },
        new[] { 10f, 10f, 30f, 30f, 20f },
    };

    private static readonly ItemType[] OrdinaryItems = { ItemType.Coffee, ItemType.Airhorn, ItemType.Landmine, ItemType.FreezeBomb, ItemType.IceSolidifier };
    private static readonly ItemType[] MobilityItems = { ItemType.IncreasedPowerCap, ItemType.UseGravity, ItemType.JumpPad, ItemType.TripleShot };

    public static bool IsLoaded => Roots.Count > 0;

    /// <summary>Loads the content and the level; the player starts at the driving range.</summary>
    public static void Load()
    {
        if (IsLoaded) return;
        GameManager.AllCourses = CourseCollection.Build(
            ("Greenfields", new[] { ("Opening Drive", 3), ("Dogleg", 4), ("Island Green", 3) }),
            ("Dunes", new[] { ("Sand Trap", 4), ("Long Haul", 5), ("Windy Ridge", 3) }));
        GameManager.AllItems = new ItemCollection(new[]
        {
            new ItemData(ItemType.Coffee, "Coffee", 1),
            new ItemData(ItemType.Airhorn, "Airhorn", 2),
            new ItemData(ItemType.Landmine, "Landmine", 1),
            new ItemData(ItemType.FreezeBomb, "Freeze Bomb", 1),
            new ItemData(ItemType.IceSolidifier, "Ice Solidifier", 1),
            new ItemData(ItemType.IncreasedPowerCap, "Power Cap Boost", 1),
            new ItemData(ItemType.UseGravity, "Gravity Boots", 1),
            new ItemData(ItemType.JumpPad, "Jump Pad", 1),
            new ItemData(ItemType.TripleShot, "Triple Shot", 1),
        });
        GameManager.GolfSettings = new GolfSettings();
        // A local game is its own host.
        NetworkServer.active = true;

        GameObject rules = BuildRules();
        GameObject course = Root("Course Manager");
        course.AddComponent<CourseManager>();
        GameObject player = BuildPlayer();
        GameObject hud = Root("HUD");
        UiKit.Node("Swing Power Bar", hud.transform, 400f, 40f).AddComponent<SwingPowerBarUi>();
        UiKit.Node("Text Chat", hud.transform, 600f, 300f).AddComponent<TextChatUi>();
        GameObject setup = BuildMatchSetup();
        GameObject pause = BuildPauseMenu();

        foreach (GameObject root in new[] { rules, course, player, hud, setup, pause }) root.SetActive(true);
        GameManager.LocalPlayerInfo = player.GetComponent<PlayerInfo>();
        CourseManager.Instance.AddPlayer(GameManager.LocalPlayerInfo);
        CourseManager.Instance.ReturnToRange();
        GameScreen.Print("You are at the driving range.");
    }

    /// <summary>Unloads the level and forgets the game's state, so a new Load starts afresh.</summary>
    public static void Unload()
    {
        PauseMenu.Unpause();
        foreach (GameObject root in Roots)
        {
            if (root == null) continue;
            root.SetActive(false);
            Object.Destroy(root);
        }
        Roots.Clear();
        foreach (Object asset in Assets) Object.Destroy(asset);
        Assets.Clear();
        PlayerInput.Controls.Gameplay.Jump.SetValue(0f);
        GameManager.LocalPlayerInfo = null;
        AchievementStats.Reset();
    }

    // Built inactive, so every Awake runs once the object is wired, as with a scene the game loads.
    private static GameObject Root(string name)
    {
        var root = new GameObject(name);
        root.SetActive(false);
        Roots.Add(root);
        return root;
    }

    private static T Asset<T>(T asset) where T : Object
    {
        Assets.Add(asset);
        return asset;
    }

    private static GameObject BuildRules()
    {
        GameObject root = Root("Match Rules");
        MatchSetupRules rules = root.AddComponent<MatchSetupRules>();
        rules.swingPower = Slider("Swing Power", root.transform, 0.5f, 1f, 1f);
        rules.playerSpeed = Slider("Player Speed", root.transform, 0.5f, 2f, 1f);
        rules.wind = Dropdown("Wind", root.transform, 2, "Off", "Low", "Moderate", "High", "Escalating");
        rules.overchargeSideSpin = Dropdown("Overcharge Sidespin", root.transform, 0, "Off", "On");
        rules.maxTimeBasedOnPar = Dropdown("Par Time", root.transform, 0, "Off", "On");

        rules.itemsParent = UiKit.Node("Items", root.transform, 600f, 400f).transform;
        rules.itemOrder = Enumerable.Range(0, GameManager.AllItems.Count).Select(i => GameManager.AllItems.GetItemAtIndex(i).Type).ToArray();
        foreach (ItemType type in rules.itemOrder)
        {
            GameObject row = UiKit.Node(type + " Row", rules.itemsParent, 600f, 40f);
            UiKit.Label("Label", row.transform, MatchSetupRules.NameOf(type));
            rules.spawnChanceSliders.Add(Slider("Spawn Chance", row.transform, 0f, 2f, 1f));
        }

        var spawner = Asset(ScriptableObject.CreateInstance<ItemSpawnerSettings>());
        spawner.name = "Item Spawner Settings";
        for (int pool = 0; pool < OrdinaryWeights.Length; pool++)
            spawner.ItemPools.Add(new ItemSpawnerSettings.ItemPoolEntry
            {
                standing = PoolNames[pool],
                pool = Asset(ItemPool.Create(PoolNames[pool], OrdinaryItems.Select((item, i) =>
                    new ItemPool.ItemSpawnChance { item = item, spawnChanceWeight = OrdinaryWeights[pool][i] }).ToArray())),
            });
        rules.itemSpawnerSettings = spawner;

        var mobility = Asset(ScriptableObject.CreateInstance<ItemSpawnerSettings>());
        mobility.name = "Mobility Item Spawner Settings";
        mobility.ItemPools.Add(new ItemSpawnerSettings.ItemPoolEntry
        {
            standing = PoolNames[5],
            pool = Asset(ItemPool.Create(PoolNames[5], MobilityItems.Select(item =>
                new ItemPool.ItemSpawnChance { item = item, spawnChanceWeight = 25f }).ToArray())),
        });
        rules.mobilityItemSpawnerSettings = mobility;
        return root;
    }

    private static SliderOption Slider(string name, Transform parent, float min, float max, float value)
    {
        GameObject row = UiKit.Node(name, parent, 400f, 40f);
        SliderOption option = row.AddComponent<SliderOption>();
        option.Slider = UiKit.Node("Slider", row.transform, 300f, 20f).AddComponent<Slider>();
        option.SetLimits(min, max);
        option.SetValue(value);
        return option;
    }

    private static DropdownOption Dropdown(string name, Transform parent, int value, params string[] options)
    {
        DropdownOption option = UiKit.Node(name, parent, 400f, 40f).AddComponent<DropdownOption>();
        option.options = options;
        option.SetValue(value);
        return option;
    }

    private static GameObject BuildPlayer()
    {
        GameObject root = Root("Player");
        PlayerInfo info = root.AddComponent<PlayerInfo>();
        info.PlayerId = new PlayerId(1UL);
        info.PlayerName = "Player";
        root.AddComponent<PlayerGolfer>();
        root.AddComponent<PlayerMovement>();
        root.AddComponent<PlayerInput>().playerInfo = info;
        root.AddComponent<PlayerInventory>();
        root.AddComponent<Hittable>();
        root.AddComponent<Collider>();
        foreach (NetworkBehaviour part in root.GetComponents<NetworkBehaviour>()) part.isLocalPlayer = true;
        var camera = new GameObject("Camera");
        camera.transform.SetParent(root.transform, false);
        camera.AddComponent<OrbitCameraModule>();
        camera.AddComponent<FirstPersonCameraModule>();
        return root;
    }

    private static GameObject BuildMatchSetup()
    {
        GameObject root = Root("Match Setup");
        MatchSetupMenu menu = root.AddComponent<MatchSetupMenu>();
        menu.panel = UiKit.Node("Panel", root.transform, 1200f, 800f);
        menu.panel.SetActive(false);
        menu.courseList = UiKit.Node("Courses", menu.panel.transform, 400f, 600f).transform;
        menu.startMatchButton = UiKit.Button("Start", menu.panel.transform, "Start Match");
        menu.startMatchButton.onClick.AddListener(menu.StartOrCancelMatch);
        return root;
    }

    private static GameObject BuildPauseMenu()
    {
        GameObject root = Root("Pause Menu");
        root.AddComponent<RectTransform>();
        PauseMenu pause = root.AddComponent<PauseMenu>();
        pause.itemProbabilityTooltip = root.AddComponent<ItemTooltip>();
        pause.panel = UiKit.Node("Panel", root.transform, 1600f, 900f);
        pause.panel.SetActive(false);
        pause.itemPoolLocStrings = PoolNames;

        // The pause menu's own tab row.
        MenuTabs tabs = UiKit.Node("Tabs", pause.panel.transform, 800f, 60f).AddComponent<MenuTabs>();
        tabs.tabButtons = new[] { "Game", "Options" }.Select(text =>
        {
            Button tab = UiKit.Button(text + " Tab", tabs.transform, text);
            tab.transform.GetChild(1).gameObject.AddComponent<LocalizeText>().text = text;
            return tab;
        }).ToArray();

        Transform odds = UiKit.Node("Item Odds", pause.panel.transform, 800f, 120f).transform;
        pause.allItemProbabilities = Enumerable.Range(0, GameManager.AllItems.Count).Select(i =>
        {
            GameObject tile = UiKit.Node(GameManager.AllItems.GetItemAtIndex(i).Type + " Odds", odds, 80f, 80f);
            UiKit.Picture("Icon", tile.transform);
            UiKit.Label("Label", tile.transform, string.Empty);
            UiKit.Picture("Modified", tile.transform, 16f, 16f).gameObject.SetActive(false);
            return tile;
        }).ToArray();

        pause.achievementMenu = BuildAchievementMenu(pause.panel.transform);
        return root;
    }

    private static AchievementMenu BuildAchievementMenu(Transform parent)
    {
        GameObject node = UiKit.Node("Achievements", parent, 1000f, 800f);
        node.SetActive(false);
        AchievementMenu menu = node.AddComponent<AchievementMenu>();
        menu.settings = Asset(ScriptableObject.CreateInstance<AchievementMenuSettings>());

        GameObject header = UiKit.Node("Header", node.transform, 800f, 80f);
        header.transform.localPosition = new Vector3(0f, 360f, 0f);
        UiKit.Picture("Tab", header.transform, 220f, 60f);
        UiKit.Label("Title", header.transform, "Achievements").gameObject.AddComponent<LocalizeText>().text = "Achievements";

        GameObject scroll = UiKit.Node("Scroll View", node.transform, 800f, 600f);
        scroll.AddComponent<ScrollRect>();
        GameObject viewport = UiKit.Node("Viewport", scroll.transform, 800f, 600f);
        menu.root = UiKit.Node("Content", viewport.transform, 800f, 600f).transform;

        GameObject template = UiKit.Node("Entry Template", node.transform, 780f, 100f);
        template.SetActive(false);
        AchievementEntryUi entry = template.AddComponent<AchievementEntryUi>();
        menu.template = entry;
        entry.title = UiKit.Label("Title", template.transform, string.Empty);
        entry.description = UiKit.Label("Description", template.transform, string.Empty);
        entry.progress = UiKit.Label("Progress", template.transform, string.Empty);
        entry.icon = UiKit.Picture("Icon", template.transform);
        entry.emblem = UiKit.Picture("Emblem", template.transform);
        entry.checkbox = UiKit.Picture("Checkbox", template.transform);
        entry.progressBarBackground = UiKit.Picture("Bar Background", template.transform, 300f, 16f);
        entry.progressBar = UiKit.Picture("Bar", entry.progressBarBackground.transform, 300f, 16f);
        entry.progressBarStripes = UiKit.Picture("Stripes", entry.progressBarBackground.transform, 300f, 16f);

        menu.exitMenuButton = UiKit.Button("Back", node.transform, "Back");
        menu.exitMenuButton.transform.GetChild(1).gameObject.AddComponent<LocalizeText>().text = "Back";
        return menu;
    }
}
