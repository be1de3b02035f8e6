// The start: does the host's part through GameHost, then reads typed commands, one a line, and
// prints what the player sees after each.
using System;
using System.Globalization;
using System.IO;
using Repo2Example;
using Repo2Mod;
using UnityEngine;

// Reads --game and --players from the arguments, boots the host in that folder or in a new
// temporary one, joins a room when the player count is above zero, then enters the plug-in's
// level. Next it reads console lines until input ends or "quit" arrives, echoes each non-blank
// line, runs it as a walk, key press, wait or vote, and prints GameHost.Describe after it.
string gameFolder = null;
int players = 0;
// The bound stops one short, so args[i + 1] always exists; a flag given last is ignored, a
// repeated flag keeps its last value, and a non-numeric player count makes int.Parse throw.
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--game")
    {
        gameFolder = args[i + 1];
    }
    else if (args[i] == "--players")
    {
        players = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
    }
}

gameFolder ??= Path.Combine(Path.GetTempPath(), "repo2-game-" + Guid.NewGuid().ToString("N")[..8]);
Console.WriteLine($"Game folder: {Path.GetFullPath(gameFolder)}");
GameHost.Boot(gameFolder);
if (players > 0)
{
    GameHost.SetPlayers(players);
    Console.WriteLine($"Joined a stand-in Photon room of {players} players as actor 1, the master.");
}

GameHost.EnterLevel(Repo2LevelRegistry.LevelName);
Console.Write(GameHost.Describe());
string line;
while ((line = Console.ReadLine()) != null)
{
    // Lower-casing lets "LEFT" and "left" match alike; blank lines end up with no words and are
    // skipped without an echo or a screen print.
    string[] words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    Console.WriteLine($"> {line.Trim()}");
    if (words is ["quit"])
    {
        break;
    }

    // Every arm yields true, so the discard only forces the call; a false result from GameHost
    // reaches Say through ||, and input such as "wait x" or "vote 2 maybe" falls through to the
    // help line.
    _ = words switch
    {
        ["left"] or ["right"] => GameHost.WalkIntoDoor(words[0] == "left") || Say("No avatar in a room."),
        ["y"] => Press(KeyCode.Y),
        ["n"] => Press(KeyCode.N),
        ["f12"] => Press(KeyCode.F12),
        ["wait", var s] when float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) => Wait(seconds),
        ["vote", var a, "y" or "n"] when int.TryParse(a, out int actor) => GameHost.Vote(actor, words[2] == "y") || Say("No vote is open in a room."),
        _ => Say("Commands: left, right, y, n, f12, wait S, vote ACTOR y|n, quit"),
    };
    Console.Write(GameHost.Describe());
}

Engine.Quit();
return 0;

static bool Press(KeyCode key)
{
    GameHost.PressKey(key);
    return true;
}

static bool Wait(float seconds)
{
    Engine.RunSeconds(seconds);
    return true;
}

static bool Say(string message)
{
    Console.WriteLine(message);
    return true;
}
