// Stand-in for the game's courses and its course manager (holes, strokes, scoring, eliminations),
// written from what the mod calls.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

public sealed class SceneReference
{
    public string Name;
}

public sealed class HoleData
{
    public int GlobalIndex;
    public CourseData ParentCourse;
    // Zero-based place of the hole in its course.
    public int ParentCourseIndex;
    public LocalizedString LocalizedName;
    public int Par;
    public SceneReference Scene;
}

public sealed class CourseData
{
    public LocalizedString LocalizedName;
    public HoleData[] Holes;
}

/// <summary>Every course of the game and their holes in global order.</summary>
public sealed class CourseCollection
{
    public CourseData[] Courses;
    public HoleData[] allHoles;

    /// <summary>Builds the courses from (name, [(hole, par)...]) in order, numbering holes globally.</summary>
    public static CourseCollection Build(params (string Name, (string Hole, int Par)[] Holes)[] courses)
    {
        var collection = new CourseCollection { Courses = new CourseData[courses.Length] };
        var all = new List<HoleData>();
        for (int c = 0; c < courses.Length; c++)
        {
            var course = new CourseData { LocalizedName = new LocalizedString(courses[c].Name) };
            course.Holes = courses[c].Holes.Select((hole, index) => new HoleData
            {
                GlobalIndex = all.Count + index,
                ParentCourse = course,
                ParentCourseIndex = index,
                LocalizedName = new LocalizedString(hole.Hole),
                Par = hole.Par,
                Scene = new SceneReference { Name = $"{courses[c].Name}_{index + 1}" },
            }).ToArray();
            all.AddRange(course.Holes);
            collection.Courses[c] = course;
        }
        collection.allHoles = all.ToArray();
        return collection;
    }
}

public enum MatchState
{
    None,
    Ongoing,
    Ended,
}

public enum EliminationReason
{
    CourseSecurity,
    WentOfBounds,
    FellInWater,
}

public enum LandmineArmType
{
    ArmingPad,
}

/// <summary>Present while the player is at the driving range (between matches).</summary>
public class DrivingRangeManager : SingletonBehaviour<DrivingRangeManager> { }

/// <summary>The messages the match shows about a player's holing.</summary>
public static class InfoFeed
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowSpeedrunMessage(PlayerInfo player) =>
        GameScreen.Print($"Speedrun! {player.PlayerName} beat the par time.");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ShowChipInMessage(PlayerInfo player) =>
        GameScreen.Print($"Chip-in! {player.PlayerName} holed out from off the green.");
}

/// <summary>The hole's wind.</summary>
public class WindManager : SingletonNetworkBehaviour<WindManager>
{
    public const float MaxPossibleWindSpeed = 40f;
    // km/h for the Wind rule's options Off, Low, Moderate, High, Escalating.
    private static readonly float[] SpeedOfOption = { 0f, 5f, 12f, 25f, 18f };

    public float currentWindSpeed;

    public float NetworkcurrentWindSpeed
    {
        get => currentWindSpeed;
        set
        {
            if (currentWindSpeed == value) return;
            currentWindSpeed = value;
            GameScreen.Print($"The wind is now {value:0} km/h.");
        }
    }

    public static float SpeedFor(int windOption) => SpeedOfOption[Mathf.Clamp(windOption, 0, SpeedOfOption.Length - 1)];
}

/// <summary>The swing power bar and its percentage label.</summary>
public class SwingPowerBarUi : SingletonBehaviour<SwingPowerBarUi>
{
    public float normalizedPower;
    public float labelNormalizedPower;
    private bool shownFlipped;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetNormalizedPower(float normalizedPower, float labelNormalizedPower)
    {
        this.normalizedPower = normalizedPower;
        this.labelNormalizedPower = labelNormalizedPower;
        GameScreen.Print($"Power bar: filled to {normalizedPower * 100f:0}%, label reads {labelNormalizedPower * 100f:0}%.");
    }

    private void Update()
    {
        bool flipped = transform.localScale.y < 0f;
        if (flipped == shownFlipped) return;
        shownFlipped = flipped;
        GameScreen.Print(flipped ? "The power bar is upside down." : "The power bar is upright again.");
    }
}

/// <summary>Runs the match: the course's holes in turn, strokes, scoring and eliminations.</summary>
public class CourseManager : SingletonNetworkBehaviour<CourseManager>
{
    public struct PlayerState
    {
        public PlayerInfo player;
        public NetworkConnectionToClient connection;
        // Strokes on the hole being played, and on the whole course.
        public int matchStrokes;
        public int courseStrokes;
        public bool isEliminated;
    }

    public List<PlayerState> playerStates = new List<PlayerState>();
    public List<PlayerGolfer> matchScoredPlayers = new List<PlayerGolfer>();
    public List<Vector3> landmines = new List<Vector3>();

    private MatchState state;
    private CourseData course;
    private HoleData hole;
    private GameObject place;
    private bool pendingChipIn, pendingSpeedrun;
    private int shownStrokes, shownMines;

    public static MatchState MatchState => HasInstance ? Instance.state : MatchState.None;

    public static int CurrentHoleGlobalIndex => HasInstance && Instance.hole != null ? Instance.hole.GlobalIndex : -1;

    public static IReadOnlyList<PlayerState> PlayerStates => HasInstance ? Instance.playerStates : new List<PlayerState>();

    public static HoleData CurrentHole => HasInstance ? Instance.hole : null;

    public static int GetCurrentHolePar() => CurrentHole != null ? CurrentHole.Par : 0;

    public void AddPlayer(PlayerInfo player)
    {
        player.connectionToClient = new NetworkConnectionToClient(playerStates.Count);
        player.AsGolfer.connectionToClient = player.connectionToClient;
        playerStates.Add(new PlayerState { player = player, connection = player.connectionToClient });
    }

    public static bool TryGetPlayerState(PlayerInfo player, out PlayerState playerState)
    {
        int index = HasInstance ? Instance.playerStates.FindIndex(s => s.player == player) : -1;
        playerState = index >= 0 ? Instance.playerStates[index] : default;
        return index >= 0;
    }

    public bool TryGetPlayerStateIndex(NetworkConnectionToClient connection, out int index)
    {
        index = playerStates.FindIndex(s => s.connection == connection);
        return index >= 0;
    }

    // --- match flow ---

    public void StartCourse(int courseIndex)
    {
        course = GameManager.AllCourses.Courses[courseIndex];
        for (int i = 0; i < playerStates.Count; i++) Edit(i, (ref PlayerState s) => s.courseStrokes = 0);
        GameScreen.Print($"Match started on {course.LocalizedName.GetLocalizedString()}.");
        StartHole(0);
    }

    private void StartHole(int indexInCourse)
    {
        hole = course.Holes[indexInCourse];
        matchScoredPlayers.Clear();
        landmines.Clear();
        shownStrokes = shownMines = 0;
        for (int i = 0; i < playerStates.Count; i++) Edit(i, (ref PlayerState s) => { s.matchStrokes = 0; s.isEliminated = false; });
        BuildPlace("Hole " + hole.LocalizedName.GetLocalizedString(), withWind: true);
        state = MatchState.Ongoing;
        GameScreen.Print($"Hole {indexInCourse + 1} of {course.Holes.Length} ({course.LocalizedName.GetLocalizedString()}): "
            + $"{hole.LocalizedName.GetLocalizedString()}, par {hole.Par}. Wind {WindManager.Instance.currentWindSpeed:0} km/h.");
    }

    /// <summary>Ends the match and returns everyone to the driving range.</summary>
    public static void EndCourse()
    {
        if (!HasInstance || Instance.state == MatchState.None) return;
        Instance.ReturnToRange();
        GameScreen.Print("The match is over. You are back at the driving range.");
    }

    public void ReturnToRange()
    {
        state = MatchState.None;
        course = null;
        hole = null;
        matchScoredPlayers.Clear();
        BuildPlace("Driving Range", withWind: false).AddComponent<DrivingRangeManager>();
    }

    // The level the player stands in: its ball and its item box (and wind on a hole).
    private GameObject BuildPlace(string placeName, bool withWind)
    {
        // Deactivated at once, so the old level's singletons (range, wind) are gone before the new ones wake.
        if (place != null)
        {
            place.SetActive(false);
            Destroy(place);
        }
        place = new GameObject(placeName);
        // Part of the manager's object, so unloading the level takes it along.
        place.transform.SetParent(transform, false);
        if (withWind)
            place.AddComponent<WindManager>().currentWindSpeed =
                WindManager.SpeedFor((int)MatchSetupRules.GetValue(MatchSetupRules.Rule.Wind));
        var box = new GameObject("Item Box");
        box.transform.SetParent(place.transform, false);
        box.AddComponent<ItemSpawner>().settings = SingletonNetworkBehaviour<MatchSetupRules>.Instance.itemSpawnerSettings;
        var ball = new GameObject("Ball");
        ball.transform.SetParent(place.transform, false);
        ball.AddComponent<Rigidbody>();
        ball.AddComponent<Entity>();
        GolfBall golfBall = ball.AddComponent<GolfBall>();
        foreach (PlayerState s in playerStates)
        {
            s.player.AsGolfer.OwnBall = golfBall;
            s.player.transform.position = Vector3.zero;
        }
        return place;
    }

    private void Update()
    {
        if (state == MatchState.Ended)
        {
            int next = System.Array.IndexOf(course.Holes, hole) + 1;
            if (next < course.Holes.Length)
            {
                StartHole(next);
            }
            else
            {
                GameScreen.Print($"Course complete: {course.LocalizedName.GetLocalizedString()}.");
                AchievementStats.CoursesCompleted++;
                EndCourse();
            }
            return;
        }
        // The range hands out a fresh ball after each holing there.
        if (state == MatchState.None && matchScoredPlayers.Count > 0)
        {
            matchScoredPlayers.Clear();
            for (int i = 0; i < playerStates.Count; i++) Edit(i, (ref PlayerState s) => s.matchStrokes = 0);
            shownStrokes = 0;
        }

        if (TryGetPlayerState(GameManager.LocalPlayerInfo, out PlayerState local) && local.matchStrokes != shownStrokes)
        {
            shownStrokes = local.matchStrokes;
            GameScreen.Print($"Strokes on this hole: {shownStrokes}.");
        }
        if (landmines.Count > shownMines)
        {
            GameScreen.Print($"{landmines.Count - shownMines} landmines are armed around you.");
            shownMines = landmines.Count;
        }
    }

    // --- strokes ---

    public static void CountStroke(PlayerGolfer golfer)
    {
        if (!HasInstance) return;
        int index = Instance.playerStates.FindIndex(s => s.player == golfer.PlayerInfo);
        if (index < 0) return;
        Instance.Edit(index, (ref PlayerState s) => { s.matchStrokes++; s.courseStrokes++; });
        if (golfer.PlayerInfo == GameManager.LocalPlayerInfo) Instance.shownStrokes = Instance.playerStates[index].matchStrokes;
    }

    public static void AddPenaltyStroke(PlayerGolfer golfer, bool isOutOfBounds)
    {
        CountStroke(golfer);
        if (TryGetPlayerState(golfer.PlayerInfo, out PlayerState s))
            GameScreen.Print($"Penalty stroke: {golfer.PlayerInfo.PlayerName} now has {s.matchStrokes} strokes on this hole.");
    }

    public static void ServerSpawnLandmine(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity,
        LandmineArmType armType, ItemUseId itemUseId, PlayerInventory owner)
    {
        if (HasInstance) Instance.landmines.Add(position);
    }

    private delegate void StateEdit(ref PlayerState s);

    // PlayerState is a struct: edit a copy and store it back.
    private void Edit(int index, StateEdit edit)
    {
        PlayerState s = playerStates[index];
        edit(ref s);
        playerStates[index] = s;
    }

    // --- holing and eliminations ---

    /// <summary>The player's ball drops: <paramref name="strokes"/> replaces the count when given.</summary>
    public void HoleOut(PlayerGolfer golfer, int? strokes, bool chipIn, bool speedrun)
    {
        if (state == MatchState.Ended)
        {
            GameScreen.Print("This hole is over; the next one starts in a moment.");
            return;
        }
        int index = playerStates.FindIndex(s => s.player == golfer.PlayerInfo);
        if (index < 0) return;
        int count = strokes ?? System.Math.Max(1, playerStates[index].matchStrokes);
        Edit(index, (ref PlayerState s) => { s.courseStrokes += count - s.matchStrokes; s.matchStrokes = count; });
        if (golfer.PlayerInfo == GameManager.LocalPlayerInfo) shownStrokes = count;
        pendingChipIn = chipIn;
        pendingSpeedrun = speedrun;
        InformPlayerScoredInternal(golfer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InformPlayerScoredInternal(PlayerGolfer playerAsGolfer)
    {
        if (playerAsGolfer == null || matchScoredPlayers.Contains(playerAsGolfer)) return;
        matchScoredPlayers.Add(playerAsGolfer);
        PlayerInfo player = playerAsGolfer.PlayerInfo;
        TryGetPlayerState(player, out PlayerState s);

        if (hole == null)
            GameScreen.Print($"{player.PlayerName} sinks a ball on the driving range.");
        else
            GameScreen.Print($"{player.PlayerName} holes out in {s.matchStrokes} on {hole.LocalizedName.GetLocalizedString()} (par {hole.Par}): {ScoreName(s.matchStrokes - hole.Par)}.");
        if (hole != null && player == GameManager.LocalPlayerInfo) AchievementStats.HolesCompleted++;
        if (pendingChipIn && player == GameManager.LocalPlayerInfo) AchievementStats.ChipIns++;
        if (pendingChipIn) InfoFeed.ShowChipInMessage(player);
        if (pendingSpeedrun && hole != null) InfoFeed.ShowSpeedrunMessage(player);
        pendingChipIn = pendingSpeedrun = false;
        EndHoleWhenAllDone();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InformPlayerEliminated(PlayerGolfer eliminatedPlayer, EliminationReason reason)
    {
        if (!HasInstance || eliminatedPlayer == null) return;
        PlayerInfo player = eliminatedPlayer.PlayerInfo;
        string phrase = reason switch
        {
            EliminationReason.CourseSecurity => "was removed by course security",
            EliminationReason.WentOfBounds => "went out of bounds",
            _ => "fell into the water",
        };
        if (Instance.hole == null)
        {
            GameScreen.Print($"{player.PlayerName} {phrase} and respawns at the range tee.");
            return;
        }
        int index = Instance.playerStates.FindIndex(s => s.player == player);
        if (index >= 0)
        {
            Instance.Edit(index, (ref PlayerState s) => s.isEliminated = true);
        }
        GameScreen.Print($"{player.PlayerName} {phrase} and is out of this hole.");
        Instance.EndHoleWhenAllDone();
    }

    private void EndHoleWhenAllDone()
    {
        if (hole == null || state != MatchState.Ongoing) return;
        if (playerStates.All(s => s.isEliminated || matchScoredPlayers.Contains(s.player.AsGolfer)))
            state = MatchState.Ended;
    }

    private static string ScoreName(int toPar) => toPar switch
    {
        <= -3 => "albatross",
        -2 => "eagle",
        -1 => "birdie",
        0 => "par",
        1 => "bogey",
        _ => $"{toPar} over par",
    };
}
