using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace SbgArchipelago.Core
{
    /// <summary>
    /// One hole as the game sees it, with its course and its par.
    /// </summary>
    internal sealed class HoleRecord
    {
        /// <summary>The hole's own index in the game's GlobalIndex order, which is the stable part of its location id.</summary>
        [JsonProperty("global_index")]
        public int GlobalIndex;

        /// <summary>The course's name as the game writes it.</summary>
        [JsonProperty("course")]
        public string Course;

        /// <summary>The hole's number inside its course, counted from one.</summary>
        [JsonProperty("course_hole_number")]
        public int CourseHoleNumber;

        /// <summary>The hole's name as the game writes it.</summary>
        [JsonProperty("name")]
        public string Name;

        /// <summary>The hole's par.</summary>
        [JsonProperty("par")]
        public int Par;

        /// <summary>The scene the hole is built from.</summary>
        [JsonProperty("scene")]
        public string Scene;
    }

    /// <summary>Builds the hole list the world will generate locations from.</summary>
    internal static class HoleCatalog
    {
        private const string EXPORT_FOLDER = "SBG-Archipelago";
        private const string EXPORT_FILE = "holes.json";

        /// <summary>One record per hole, in the game's own order.</summary>
        internal static List<HoleRecord> ReadHoles()
        {
            List<HoleRecord> holes = new List<HoleRecord>();

            // No course collection means an empty list, which Export treats as nothing to write.
            CourseCollection course = GameManager.AllCourses;
            if (course == null) return holes;

            // Records follow allHoles' order; nothing here sorts them.
            foreach (HoleData hole in course.allHoles)
            {
                // Course and Name come from GetLocalizedString, so they are in the game's active
                // language. ParentCourseIndex counts from zero and the record from one: index 0
                // becomes hole 1.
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

        /// <summary>Writes the holes as JSON under the config folder; null when there are none.</summary>
        internal static string Export()
        {
            List<HoleRecord> holes = ReadHoles();
            // Returns null rather than writing an empty list over an earlier export.
            if (holes.Count == 0) return null;

            string folder = Path.Combine(BepInEx.Paths.ConfigPath, EXPORT_FOLDER);
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(folder);

            string path = Path.Combine(folder, EXPORT_FILE);
            // Overwrites any earlier file; IO failures are not caught here and reach the caller.
            File.WriteAllText(path, JsonConvert.SerializeObject(holes, Formatting.Indented));

            return path;
        }
    }
}
