// Stand-in for the game's GameManager and golf settings, written from what the mod calls.
public sealed class GolfSettings
{
    // How far past a full bar a swing may be charged (0.25 = 125 %).
    public float MaxSwingOvercharge = 0.25f;
}

/// <summary>The game's global state: the local player, the courses, the items and the golf settings.</summary>
public static class GameManager
{
    public static PlayerInfo LocalPlayerInfo { get; set; }
    public static CourseCollection AllCourses { get; set; }
    public static ItemCollection AllItems { get; set; }
    public static GolfSettings GolfSettings { get; set; } = new GolfSettings();

    /// <summary>Shows a text as typed, without TextMeshPro reading tags in it.</summary>
    public static string RichTextNoParse(string text) => $"<noparse>{text}</noparse>";
}
