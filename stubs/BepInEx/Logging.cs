// Stand-in for BepInEx.Logging's ManualLogSource, written from what the mod calls: each line goes to the
// console (through EngineLoop.Output, where the rest of the game's output goes).
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data) => EngineLoop.Output?.Invoke($"[{level}:{SourceName}] {data}");
    }
}
