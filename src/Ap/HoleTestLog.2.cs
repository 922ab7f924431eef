/*
 * Appends one JSON line per hole test to hole_tests.jsonl, in an SBG-Archipelago folder under the
 * BepInEx config path. The folder is created when missing, and the file's full path is returned.
 */
namespace SbgArchipelago.Ap {
    using System;
    using System.IO;
    using BepInEx;
    using Newtonsoft.Json;
    using SbgArchipelago.Core;

    internal static class HoleTestLog {
        private const string FOLDER = "SBG-Archipelago";
        private const string FILE_NAME = "hole_tests.jsonl";

        internal static string Append(int holeGlobalIndex, TestProfile profile, bool passed, string note) {
            var dir = Path.Combine(Paths.ConfigPath, FOLDER);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, FILE_NAME);
            // A null note is written as an empty string. The time is UTC in round-trip "o" format.
            var record = new {
                hole = holeGlobalIndex,
                angles = profile.Angles,
                free_aim = profile.HasFreeAim,
                power_cap = profile.PowerCapPercent,
                passed,
                note = note ?? string.Empty,
                at = DateTime.UtcNow.ToString("o"),
            };
            // The trailing newline keeps one record per line.
            File.AppendAllText(path, JsonConvert.SerializeObject(record) + Environment.NewLine);
            return path;
        }
    }
}
