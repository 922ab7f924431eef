/*
 * Writes one JSON Lines record per tested hole. Each record holds the hole index, the profile's
 * angles, free-aim flag and power-cap percent, the pass result, the note and a UTC timestamp. The
 * folder under the BepInEx config path is created when missing.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using SbgArchipelago.Core;

namespace SbgArchipelago.Ap;

/// <summary>
/// Appends the outcome of a hole played with a test profile to
/// <c>BepInEx/config/SBG-Archipelago/hole_tests.jsonl</c>, one JSON object per line.
/// </summary>
internal static class HoleTestLog
{
    /// <returns>The file the record was appended to.</returns>
    internal static string Append(int holeGlobalIndex, TestProfile profile, bool passed, string note)
    {
        string folder = Path.Combine(BepInEx.Paths.ConfigPath, OUTPUT_FOLDER);
        Directory.CreateDirectory(folder);

        string filePath = Path.Combine(folder, OUTPUT_FILE);

        // A null note is written as an empty string, and the "o" format gives a round-trip ISO
        // 8601 timestamp.
        var record = new
        {
            hole = holeGlobalIndex,
            angles = profile.Angles,
            free_aim = profile.HasFreeAim,
            power_cap = profile.PowerCapPercent,
            passed,
            note = note ?? string.Empty,
            at = DateTime.UtcNow.ToString("o")
        };

        // One line per record, appended.
        File.AppendAllText(filePath, JsonConvert.SerializeObject(record) + Environment.NewLine);

        return filePath;
    }

    private const string OUTPUT_FOLDER = "SBG-Archipelago";
    private const string OUTPUT_FILE = "hole_tests.jsonl";
}
