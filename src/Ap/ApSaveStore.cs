/*
 * Persists sessions as indented JSON, one file per seed and slot, plus a small pointer file naming
 * the session saved last. Save writes the session file first and then the pointer, each through a
 * temporary file that is renamed into place. LoadLastSession reads the pointer and then the file
 * it names. Every public call holds one lock, so loads and saves through the same instance never
 * interleave. Missing or unreadable files come back as null instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SbgArchipelago.Ap;

/// <summary>
/// The save files, reading and writing <c>{Seed}_{Slot}.json</c> in the saves folder.
/// </summary>
internal sealed class ApSaveStore
{
    private const string SAVE_EXTENSION = ".json";
    /// <summary>
    /// The pointer file is itself an ApSave, with only Seed and Slot filled in.
    /// </summary>
    private const string LAST_SESSION_FILE = "last_session.json";
    private const char REPLACEMENT_CHAR = '_';

    private readonly string folder;

    private readonly object fileLock = new();

    internal ApSaveStore(string folder)
    {
        this.folder = folder;
    }

    internal ApSave Load(string seed, string slot)
    {
        lock (fileLock)
        {
            return ReadSave(PathFor(seed, slot));
        }
    }

    /// <summary>The save for whichever session was played last, found by the pointer file.</summary>
    internal ApSave LoadLastSession()
    {
        lock (fileLock)
        {
            string pointerPath = Path.Combine(folder, LAST_SESSION_FILE);
            if (!File.Exists(pointerPath)) return null;

            ApSave pointer = ReadSave(pointerPath);
            // A missing or unreadable pointer, or a pointer naming a save that no longer exists,
            // all give null.
            return pointer == null ? null : ReadSave(PathFor(pointer.Seed, pointer.Slot));
        }
    }

    internal void Save(ApSave save)
    {
        lock (fileLock)
        {
            Directory.CreateDirectory(folder);

            // The session file is written before the pointer, so an interruption between the two
            // leaves the pointer naming the previous session.
            WriteAtomically(PathFor(save.Seed, save.Slot), JsonConvert.SerializeObject(save, Formatting.Indented));

            // And the pointer to it, so the last session can be found again.
            ApSave pointer = new() { Seed = save.Seed, Slot = save.Slot };
            WriteAtomically(Path.Combine(folder, LAST_SESSION_FILE), JsonConvert.SerializeObject(pointer));
        }
    }

    /// <summary>
    /// For example, seed "a/b" and slot "P1" become "a_b_P1.json", and a null seed or slot becomes
    /// an empty part.
    /// </summary>
    private string PathFor(string seed, string slot) => Path.Combine(folder, $"{Sanitize(seed)}_{Sanitize(slot)}{SAVE_EXTENSION}");

    // The seed ends up in the file NAME, so anything not allowed there is replaced.
    private static string Sanitize(string text) =>
        new string((text ?? string.Empty).Select(character => Array.IndexOf(Path.GetInvalidFileNameChars(), character) >= 0 ? REPLACEMENT_CHAR : character).ToArray());

    /// <summary>Null if there is no such save, or it cannot be read.</summary>
    private static ApSave ReadSave(string path)
    {
        if (!File.Exists(path)) return null;

        try
        {
            return JsonConvert.DeserializeObject<ApSave>(File.ReadAllText(path));
        }
        catch (Exception e) when (e is JsonException or IOException) { return null; }
    }

    // Never leaves a half-written save behind.
    private static void WriteAtomically(string path, string contents)
    {
        string temporaryPath = path + ".tmp";

        File.WriteAllText(temporaryPath, contents);
        // File.Move in .NET Standard 2.1 has no overwrite option and throws if the target exists,
        // so any old file is deleted first.
        if (File.Exists(path)) File.Delete(path);

        File.Move(temporaryPath, path);
    }
}
