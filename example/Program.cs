// The host's part: picks a game folder, builds the game's RunManager and levels, loads the plug-in
// as BepInEx does, enters "2 Doors" the way the game loads a level, then plays it from typed commands.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Repo2Mod;
using UnityEngine;
using UnityEngine.UI;

string gameFolder = null;
int players = 0;
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--game")
    {
        gameFolder = args[i + 1];
    }
    else if (args[i] == "--players")
    {
        players = int.Parse(args[i + 1]);
    }
}

gameFolder ??= Path.Combine(Path.GetTempPath(), "repo2-game-" + Guid.NewGuid().ToString("N")[..8]);
Directory.CreateDirectory(gameFolder);
Paths.SetGameRoot(gameFolder);
Console.WriteLine($"Game folder: {Paths.GameRootPath}");

var runObject = new GameObject("Run Manager");
RunManager run = runObject.AddComponent<RunManager>();
runObject.AddComponent<GameManager>();
Level NewLevel(string name)
{
    Level level = ScriptableObject.CreateInstance<Level>();
    level.name = "Level - " + name;
    level.NarrativeName = name;
    level.ResourcePath = name.Replace(" ", string.Empty);
    return level;
}

run.levelMainMenu = NewLevel("Main Menu");
run.levelLobby = NewLevel("Lobby");
run.levelLobbyMenu = NewLevel("Lobby Menu");
run.levelSplashScreen = NewLevel("Splash Screen");
run.levelTutorial = NewLevel("Tutorial");
run.levelShop = NewLevel("Shop");
run.levelArena = NewLevel("Arena");
run.levelCurrent = run.levelLobbyMenu;

Chainloader.LoadPlugins(typeof(Repo2Plugin).Assembly);
Engine.RunFrames(3);
// The game fills its level list once its content has loaded.
run.levels.AddRange(new[] { NewLevel("Manor"), NewLevel("Station"), NewLevel("Academy") });
if (!Engine.RunUntil(() => run.levels.Any(l => l.name == "2 Doors"), 10f))
{
    Console.WriteLine("The 2 Doors level was not registered.");
    return 1;
}

if (players > 0)
{
    GameManager.instance.gameMode = 1;
    PhotonNetwork.JoinStandInRoom(players);
    Console.WriteLine($"Joined a stand-in Photon room of {players} players as actor 1 (master).");
}

run.UpdateLevel("2 Doors", run.levelsCompleted, false);
run.RestartScene();
if (!Engine.RunUntil(() => LevelGenerator.Instance != null && LevelGenerator.Instance.Generated, 30f))
{
    Console.WriteLine("Generation did not finish.");
    return 1;
}

PrintState();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    Console.WriteLine($"> {line.Trim()}");
    switch (words[0])
    {
        case "quit":
            Engine.Quit();
            return 0;
        case "left":
        case "right":
            WalkIntoDoor(words[0] == "left");
            break;
        case "y":
            PressKey(KeyCode.Y);
            break;
        case "n":
            PressKey(KeyCode.N);
            break;
        case "f12":
            PressKey(KeyCode.F12);
            break;
        case "wait" when words.Length > 1 && float.TryParse(words[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float seconds):
            Engine.RunSeconds(seconds);
            break;
        case "vote" when words.Length > 2 && int.TryParse(words[1], out int actor):
            Vote(actor, words[2] == "y");
            break;
        default:
            Console.WriteLine("Commands: left, right, y, n, f12, wait S, vote ACTOR y|n, quit");
            continue;
    }

    PrintState();
}

return 0;

void PressKey(KeyCode key)
{
    Input.PressKey(key);
    Engine.Step();
    Engine.RunSeconds(0.1f);
}

// Walks the local avatar from where it stands into the chosen door's trigger, a step a frame.
void WalkIntoDoor(bool left)
{
    PlayerAvatar avatar = PlayerAvatar.instance;
    Repo2DoorRoomVisual room = CurrentRoom();
    if (avatar == null || room == null)
    {
        Console.WriteLine("No avatar in a room.");
        return;
    }

    Transform door = room.GetComponentsInChildren<Repo2DoorChoiceTrigger>()
        .Select(t => t.transform)
        .OrderBy(t => left ? t.localPosition.x : -t.localPosition.x)
        .First();
    Vector3 start = avatar.transform.position;
    Vector3 target = new Vector3(door.position.x, start.y, door.position.z);
    int steps = Mathf.CeilToInt(Vector3.Distance(start, target) / 0.1f);
    for (int step = 1; step <= steps && avatar != null; step++)
    {
        avatar.transform.position = Vector3.Lerp(start, target, step / (float)steps);
        Engine.Step();
    }

    Engine.RunSeconds(0.1f);
}

// Delivers another player's continue vote to the master, for the room the open vote is about.
void Vote(int actor, bool yes)
{
    PhotonNetwork.SentRpc prompt = PhotonNetwork.SentRpcs.LastOrDefault(r => r.Method == "SyncContinuePromptRPC");
    if (!PhotonNetwork.InRoom || prompt == null || LevelGenerator.Instance == null)
    {
        Console.WriteLine("No vote is open in a room.");
        return;
    }

    PhotonNetwork.DeliverRpc(LevelGenerator.Instance.GetComponent<PhotonView>(), actor, "SubmitContinueVoteRPC", prompt.Parameters[0], yes);
    Engine.RunSeconds(0.1f);
}

Repo2DoorRoomVisual CurrentRoom()
{
    if (PlayerAvatar.instance == null)
    {
        return null;
    }

    Vector3 at = PlayerAvatar.instance.transform.position;
    return UnityEngine.Object.FindObjectsOfType<Repo2DoorRoomVisual>()
        .Where(r => Mathf.Abs(r.transform.position.x - at.x) <= 12.5f && at.z - r.transform.position.z is >= -10.5f and <= 15f)
        .FirstOrDefault();
}

void PrintState()
{
    GameObject ui = GameObject.Find("Repo2Ui");
    GameObject hud = ui?.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == "HudCard");
    GameObject card = ui?.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).FirstOrDefault(g => g.name == "ContinueCard");
    string Text(string name) => ui?.GetComponentsInChildren<Text>(true).FirstOrDefault(t => t.gameObject.name == name)?.text ?? string.Empty;

    bool hudShown = hud != null && hud.activeInHierarchy;
    Console.WriteLine($"HUD: {(hudShown ? "shown" : "hidden")}");
    if (hudShown)
    {
        Console.WriteLine("  " + Text("HudHeader"));
        foreach (string statusLine in Text("Status").Split('\n'))
        {
            Console.WriteLine("  " + statusLine);
        }
    }

    if (card != null && card.activeInHierarchy)
    {
        Console.WriteLine($"Continue card: {Text("ContinueTitle")} | {Text("ContinueBody")}");
    }

    Repo2DoorRoomVisual room = CurrentRoom();
    if (room != null)
    {
        Console.WriteLine($"Room {room.RoomNumber}: {room.QuestionPrompt}");
        foreach (Repo2LogoPanel panel in room.GetComponentsInChildren<Repo2LogoPanel>().OrderBy(p => p.transform.localPosition.x))
        {
            bool isLeft = panel.transform.localPosition.x < 0f;
            Texture shown = panel.ScreenImage != null ? panel.ScreenImage.texture : null;
            string label = isLeft ? room.LeftChoiceLabel : room.RightChoiceLabel;
            Console.WriteLine($"  {(isLeft ? "Left" : "Right")} door: \"{label}\" (card: {shown?.name ?? "none"} {shown?.width}x{shown?.height})");
        }
    }
    else
    {
        Console.WriteLine("Room: none");
    }

    PlayerAvatar avatar = PlayerAvatar.instance;
    Console.WriteLine($"Avatar: {(avatar == null ? "none" : avatar.deadSet ? "dead" : "alive")}");
    Console.WriteLine($"Bank: {Repo2DoorsCurrency.FormatRunCurrency(SemiFunc.StatGetRunCurrency())}");
    Console.WriteLine($"Level: {(RunManager.instance.levelCurrent != null ? RunManager.instance.levelCurrent.NarrativeName : "none")}");
}
