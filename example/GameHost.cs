// The host's part, as the game and BepInEx do it: the game folder, the run with its levels, the
// plug-in loaded by the BepInEx loader, entering a level the way the game loads one, and what a
// player does and reads: walking into a door, pressing keys, other players' votes, the screen.
using System;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using Repo2Mod;
using UnityEngine;
using UnityEngine.UI;

namespace Repo2Example
{
    internal static class GameHost
    {
        public static RunManager Run { get; private set; }

        /// <summary>Sets the game folder, builds the run and its levels, loads the plug-in and waits for its level.</summary>
        public static void Boot(string gameFolder)
        {
            Directory.CreateDirectory(gameFolder);
            Paths.SetGameRoot(gameFolder);
            var runObject = new GameObject("Run Manager");
            Run = runObject.AddComponent<RunManager>();
            runObject.AddComponent<GameManager>();
            Run.levelMainMenu = NewLevel("Main Menu");
            Run.levelLobby = NewLevel("Lobby");
            Run.levelLobbyMenu = NewLevel("Lobby Menu");
            Run.levelSplashScreen = NewLevel("Splash Screen");
            Run.levelTutorial = NewLevel("Tutorial");
            Run.levelShop = NewLevel("Shop");
            Run.levelArena = NewLevel("Arena");
            Run.levelCurrent = Run.levelLobbyMenu;

            Chainloader.LoadPlugins(typeof(Repo2Plugin).Assembly);
            Engine.RunFrames(3);
            // The game fills its level list once its content has loaded.
            Run.levels.AddRange(new[] { NewLevel("Manor"), NewLevel("Station"), NewLevel("Academy") });
            if (!Engine.RunUntil(() => Run.levels.Any(l => l.name == Repo2LevelRegistry.LevelName), 10f))
            {
                throw new InvalidOperationException("The 2 Doors level was not registered.");
            }
        }

        private static Level NewLevel(string name)
        {
            Level level = ScriptableObject.CreateInstance<Level>();
            level.name = "Level - " + name;
            level.NarrativeName = name;
            level.ResourcePath = name.Replace(" ", string.Empty);
            level.StartRooms.Add(new PrefabRef { ResourcePath = level.ResourcePath + "/Start Room" });
            return level;
        }

        /// <summary>Offline with 0 players; otherwise a stand-in Photon room of that many, the local one the master.</summary>
        public static void SetPlayers(int players)
        {
            PhotonNetwork.LeaveRoom();
            GameManager.instance.gameMode = players > 0 ? 1 : 0;
            if (players > 0)
            {
                PhotonNetwork.JoinStandInRoom(players);
            }
        }

        /// <summary>Enters a level as the game loads one, then runs frames until it is generated.</summary>
        public static void EnterLevel(string levelName)
        {
            Run.UpdateLevel(levelName, Run.levelsCompleted, false);
            Run.RestartScene();
            if (!Engine.RunUntil(() => LevelGenerator.Instance != null && LevelGenerator.Instance.Generated, 30f))
            {
                throw new InvalidOperationException($"Generation of '{levelName}' did not finish.");
            }
        }

        public static void PressKey(KeyCode key)
        {
            Input.PressKey(key);
            Engine.Step();
            Engine.RunSeconds(0.1f);
        }

        /// <summary>The room whose floor the local avatar stands on, door tunnels included.</summary>
        public static Repo2DoorRoomVisual CurrentRoom()
        {
            if (PlayerAvatar.instance == null)
            {
                return null;
            }

            Vector3 at = PlayerAvatar.instance.transform.position;
            return UnityEngine.Object.FindObjectsOfType<Repo2DoorRoomVisual>()
                .FirstOrDefault(r => Mathf.Abs(r.transform.position.x - at.x) <= 12.5f && at.z - r.transform.position.z is >= -10.5f and <= 15f);
        }

        /// <summary>Walks the local avatar from where it stands into the chosen door's trigger, a step a frame.</summary>
        public static bool WalkIntoDoor(bool left)
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            Repo2DoorRoomVisual room = CurrentRoom();
            if (avatar == null || room == null)
            {
                return false;
            }

            Transform door = room.GetComponentsInChildren<Repo2DoorChoiceTrigger>()
                .Select(t => t.transform)
                .OrderBy(t => left ? t.localPosition.x : -t.localPosition.x)
                .First();
            Vector3 start = avatar.transform.position;
            var target = new Vector3(door.position.x, start.y, door.position.z);
            int steps = Mathf.CeilToInt(Vector3.Distance(start, target) / 0.1f);
            for (int step = 1; step <= steps; step++)
            {
                avatar.transform.position = Vector3.Lerp(start, target, step / (float)steps);
                Engine.Step();
            }

            Engine.RunSeconds(0.1f);
            return true;
        }

        /// <summary>Delivers another player's continue vote to the master, for the room the open vote is about.</summary>
        public static bool Vote(int actor, bool yes)
        {
            PhotonNetwork.SentRpc prompt = PhotonNetwork.SentRpcs.LastOrDefault(r => r.Method == "SyncContinuePromptRPC");
            if (!PhotonNetwork.InRoom || prompt == null || LevelGenerator.Instance == null)
            {
                return false;
            }

            PhotonNetwork.DeliverRpc(LevelGenerator.Instance.GetComponent<PhotonView>(), actor, "SubmitContinueVoteRPC", prompt.Parameters[0], yes);
            Engine.RunSeconds(0.1f);
            return true;
        }

        /// <summary>What the player sees: the HUD, the continue card, the room and its doors, the avatar, bank and level.</summary>
        public static string Describe()
        {
            var text = new StringBuilder();
            // The newest overlay is the one the live runtime drives.
            GameObject ui = Engine.AllGameObjects().LastOrDefault(g => g.name == "Repo2Ui");
            Transform[] parts = ui != null ? ui.GetComponentsInChildren<Transform>(true) : Array.Empty<Transform>();
            bool Shown(string name) => parts.Any(p => p.gameObject.name == name && p.gameObject.activeInHierarchy);
            string Read(string name) => parts.Select(p => p.GetComponent<Text>()).FirstOrDefault(t => t != null && t.gameObject.name == name)?.text ?? string.Empty;

            text.AppendLine($"HUD: {(Shown("HudCard") ? "shown" : "hidden")}");
            if (Shown("HudCard"))
            {
                text.AppendLine("  " + Read("HudHeader"));
                foreach (string line in Read("Status").Split('\n'))
                {
                    text.AppendLine("  " + line);
                }
            }

            if (Shown("ContinueCard"))
            {
                text.AppendLine($"Continue card: {Read("ContinueTitle")} | {Read("ContinueBody")}");
            }

            Repo2DoorRoomVisual room = CurrentRoom();
            string Board(string name) => room.GetComponentsInChildren<TextMesh>().FirstOrDefault(t => t.gameObject.name == name)?.text.Replace("\n", " / ");
            text.AppendLine(room != null ? $"Room {room.RoomNumber} board: \"{Board("Question Board")}\" | \"{Board("Question Meta")}\"" : "Room: none");
            foreach (Repo2LogoPanel panel in room != null ? room.GetComponentsInChildren<Repo2LogoPanel>().OrderBy(p => p.transform.localPosition.x) : Enumerable.Empty<Repo2LogoPanel>())
            {
                bool isLeft = panel.transform.localPosition.x < 0f;
                Texture card = panel.ScreenImage != null ? panel.ScreenImage.texture : null;
                string label = isLeft ? room.LeftChoiceLabel : room.RightChoiceLabel;
                text.AppendLine($"  {(isLeft ? "Left" : "Right")} door: \"{label}\" (card: {card?.name ?? "none"} {card?.width}x{card?.height})");
            }

            PlayerAvatar avatar = PlayerAvatar.instance;
            text.AppendLine($"Avatar: {(avatar == null ? "none" : avatar.deadSet ? "dead" : "alive")}");
            text.AppendLine($"Bank: {Repo2DoorsCurrency.FormatRunCurrency(SemiFunc.StatGetRunCurrency())}");
            text.AppendLine($"Level: {(Run.levelCurrent != null ? Run.levelCurrent.NarrativeName : "none")}");
            return text.ToString();
        }
    }
}
