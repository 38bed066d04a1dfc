// Stand-in only (not a game class): what the stand-in game shows, recorded for the tests and printed for the example.
using System.Collections.Generic;

public static partial class Shown
{
    // Each shown thing as one line: "[centre] text", "[topleft] text", "[text] topic: text", "[chat] name: text", "[console] line".
    public static readonly List<string> Lines = new List<string>();
    public static bool Print = true;

    public static void Add(string line)
    {
        Lines.Add(line);
        if (Print) System.Console.WriteLine(line.Replace("\r", "").Replace("\n", " / "));
    }
}
