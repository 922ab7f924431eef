/*
 * Reads every hole from the game's course data into flat records and writes them as an indented
 * JSON file under the BepInEx config folder. Export calls ReadHoles and returns the written path,
 * or null when no holes were read.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// The JsonProperty names fix the snake_case keys in the exported file, whatever the field
    /// names are.
    /// </summary>
    internal sealed class HoleRecord
    {
        [JsonProperty("global_index")]
        public int GlobalIndex;

        [JsonProperty("course")]
        public string Course;

        [JsonProperty("course_hole_number")]
        public int CourseHoleNumber;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("par")]
        public int Par;

        [JsonProperty("scene")]
        public string Scene;
    }

    internal static class HoleCatalog
    {
        private const string EXPORT_FOLDER = "SBG-Archipelago";

        private const string EXPORT_FILE = "holes.json";

        internal static List<HoleRecord> ReadHoles()
        {
            var holes = new List<HoleRecord>();
            var courses = GameManager.AllCourses;
            // Without loaded course data the list is empty, and Export then writes nothing.
            if (courses == null)
            {
                return holes;
            }

            foreach (var hole in courses.allHoles)
            {
                // Names are localized when read, so the file follows the game's current language;
                // CourseHoleNumber turns the zero-based course index into a 1-based number.
                holes.Add(new HoleRecord
                {
                    GlobalIndex = hole.GlobalIndex,
                    Course = hole.ParentCourse.LocalizedName.GetLocalizedString(),
                    CourseHoleNumber = hole.ParentCourseIndex + 1,
                    Name = hole.LocalizedName.GetLocalizedString(),
                    Par = hole.Par,
                    Scene = hole.Scene.Name
                });
            }

            return holes;
        }

        internal static string Export()
        {
            var holes = ReadHoles();
            if (holes.Count == 0) return null;

            var folder = Path.Combine(BepInEx.Paths.ConfigPath, EXPORT_FOLDER);
            // CreateDirectory does nothing if the folder already exists. WriteAllText replaces any
            // earlier export, and file errors are not caught here.
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, EXPORT_FILE);
            File.WriteAllText(path, JsonConvert.SerializeObject(holes, Formatting.Indented));
            return path;
        }
    }
}
