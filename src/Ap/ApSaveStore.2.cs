using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SbgArchipelago.Ap
{
    // A local .json save per (seed, slot).
    // It is today the only place a queued check survives quitting before the connection
    // succeeds. It is also what makes reconnecting after a lost connection work: the
    // player's items would otherwise be handed back one more time, because processing is
    // deduplicated against the count recorded here rather than recomputed from nothing.
    internal sealed class ApSaveStore
    {
        private const string SAVE_EXTENSION = ".json";
        private const string LAST_SESSION_FILE = "last_session.json";
        private const char REPLACEMENT_CHAR = '_';

        private readonly string folder;
        private readonly object fileLock = new object();  // save files are written both from the network thread and the main thread

        internal ApSaveStore(string folder)
        {
            this.folder = folder;
        }

        // Returns null if there is no save for this pair yet (first connection).
        internal ApSave Load(string seed, string slot)
        {
            lock (fileLock)
            {
                return ReadSave(PathFor(seed, slot));
            }
        }

        // Like Load, but for the seed and slot that were saved last, so they can be shown
        // before a connection succeeds.
        internal ApSave LoadLastSession()
        {
            lock (fileLock)
            {
                string path = Path.Combine(folder, LAST_SESSION_FILE);
                if (!File.Exists(path)) return null;

                ApSave last = ReadSave(path);
                // The last-session file holds only the seed and slot; the full save is read from
                // that pair's own file.
                return last == null ? null : ReadSave(PathFor(last.Seed, last.Slot));
            }
        }

        internal void Save(ApSave save)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(folder);
                WriteAtomically(PathFor(save.Seed, save.Slot), JsonConvert.SerializeObject(save, Formatting.Indented));

                // Only saved once the slot save above is on disk, so it never names
                // a seed and slot with no save behind it.
                var last = new ApSave { Seed = save.Seed, Slot = save.Slot };
                WriteAtomically(Path.Combine(folder, LAST_SESSION_FILE), JsonConvert.SerializeObject(last));
            }
        }

        private string PathFor(string seed, string slot)
        {
            return Path.Combine(folder, Sanitize(seed) + "_" + Sanitize(slot) + SAVE_EXTENSION);
        }

        private static string Sanitize(string text)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Characters not allowed in a file name become '_', so slot "Bob/2" is stored as
            // "Bob_2". A null part becomes empty.
            return new string((text ?? string.Empty)
                .Select(character => invalid.Contains(character) ? REPLACEMENT_CHAR : character)
                .ToArray());
        }

        private static ApSave ReadSave(string path)
        {
            if (!File.Exists(path)) return null;

            try
            {
                return JsonConvert.DeserializeObject<ApSave>(File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException)
            {
                // A file that cannot be read or parsed counts as no save, and the next Save
                // overwrites it.
                return null;
            }
        }

        private static void WriteAtomically(string path, string contents)
        {
            string tempPath = path + ".tmp";
            // The complete text is written to a .tmp file first, so the target is only replaced by
            // a finished file.
            File.WriteAllText(tempPath, contents);
            // File.Move does not overwrite on .NET Standard 2.1, hence the delete.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tempPath, path);
        }
    }
}
