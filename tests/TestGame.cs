/*
 * Boots one shared game per test process into a temporary folder and offers helpers to enter the 2
 * Doors level and list its rooms. Game state is static, so parallel test runs are turned off for
 * the assembly, and each test re-enters the level rather than rebooting.
 */
using System;
using System.IO;
using System.Linq;
using Repo2Example;
using Repo2Mod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Repo2Mod.Tests
{
    /// <summary>One game per test process, booted as the example does, with a cfg holding the stale 75 / 2000.</summary>
    internal static class TestGame
    {
        internal static string Folder { get; private set; }

        internal static void Boot()
        {
            // Boot runs only once, and a set Folder means the game is already up.
            if (Folder != null)
            {
                return;
            }

            Folder = Path.Combine(Path.GetTempPath(), "repo2-tests-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
            // The config file is written before GameHost.Boot so that it is present when the game
            // starts.
            File.WriteAllText(Path.Combine(Folder, "BepInEx", "config", Repo2Plugin.PluginGuid + ".cfg"), "[Doors]\nDoorReward = 75\nFinalReward = 2000\n");
            GameHost.Boot(Folder);
        }

        /// <summary>Enters 2 Doors offline (0 players) or in a stand-in room, with an empty bank.</summary>
        internal static Repo2DoorRoomVisual[] EnterDoors(int players = 0)
        {
            Boot();
            // Players and bank are reset before entering, so each test starts from zero cash.
            GameHost.SetPlayers(players);
            SemiFunc.StatSetRunCurrency(0);
            GameHost.EnterLevel(Repo2LevelRegistry.LevelName);
            return Rooms();
        }

        internal static Repo2DoorRoomVisual[] Rooms() =>
            UnityEngine.Object.FindObjectsOfType<Repo2DoorRoomVisual>().OrderBy(r => r.RoomNumber).ToArray();

        /// <summary>
        /// A point is inside when it lies within 12 units along x and 10 along z of the room's
        /// origin, and height is ignored.
        /// </summary>
        internal static bool Inside(Repo2DoorRoomVisual room, Vector3 point) =>
            Mathf.Abs(point.x - room.transform.position.x) <= 12f && Mathf.Abs(point.z - room.transform.position.z) <= 10f;
    }
}
