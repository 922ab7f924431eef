// Stand-in for the game's developer console attribute, written from what the mod calls.
using System;

/// <summary>Marks a static method as a console command: its name, its help line and two flags.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class CCommand : Attribute
{
    public string Name { get; }
    public string Help { get; }
    // Two flags every command passes (the mod passes false for both); kept, not acted on by this console.
    public bool FirstFlag { get; }
    public bool SecondFlag { get; }

    public CCommand(string name, string help, bool firstFlag, bool secondFlag)
    {
        Name = name;
        Help = help;
        FirstFlag = firstFlag;
        SecondFlag = secondFlag;
    }
}
