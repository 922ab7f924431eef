// Stand-in for what the game's screen shows: a line printed where the engine stand-in prints.
using System;
using UnityEngine;

public static class GameScreen
{
    public static void Print(string text) => (EngineLoop.Output ?? Console.WriteLine)(text);
}
