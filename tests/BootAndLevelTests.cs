/*
 * Boots the plug-in and enters levels through TestGame and GameHost, then checks what boot leaves
 * behind: the config file and bound values, Harmony patches, the boot log line and a single
 * registered "2 Doors" level cloned from the first level. Every test starts with TestGame.Boot or
 * TestGame.EnterDoors. The course tests then walk the built rooms, spawn points and level path
 * points. The last test enters a different level and expects no door rooms to be built there.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Repo2Example;
using Repo2Mod;
using UnityEngine;
using Xunit;

namespace Repo2Mod.Tests
{
    public class BootAndLevelTests
    {
        [Fact]
        public void Boot_ResetsStaleRewardsInTheCfgPatchesAndLogs()
        {
            TestGame.Boot();

            // After boot, both the written file and the bound entries are expected to hold
            // DoorReward 5 and FinalReward 25.
            string cfg = File.ReadAllText(Path.Combine(TestGame.Folder, "BepInEx", "config", "norvale.twodoors.cfg"));
            Assert.Contains("[Doors]", cfg);
            Assert.Contains("DoorReward = 5", cfg);
            Assert.Contains("FinalReward = 25", cfg);
            Assert.Equal(5, Repo2Plugin.DoorReward.Value);
            Assert.Equal(25, Repo2Plugin.FinalReward.Value);
            // The plug-in's GUID must be among the patch owners of each of these five methods; an
            // unpatched method fails the assertion.
            MethodBase[] patched =
            {
                AccessTools.Method(typeof(LevelGenerator), nameof(LevelGenerator.Generate)),
                AccessTools.Method(typeof(RunManager), nameof(RunManager.RestartScene)),
                AccessTools.Method(typeof(RunManager), nameof(RunManager.UpdateLevel)),
                AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.FinalHealCheck)),
                AccessTools.Method(typeof(PlayerDeathHead), "Update"),
            };
            Assert.All(patched, method => Assert.Contains(Repo2Plugin.PluginGuid, Harmony.GetPatchInfo(method).Owners));
            // EndsWith lets the logged line carry whatever prefix the logger adds before the
            // message.
            Assert.Contains(Logger.Lines, line => line.EndsWith("2 Doors booted. Runtime online."));
        }

        [Fact]
        public void Registration_ClonesTheFirstGameplayLevelOnceWithItsOwnModuleLists()
        {
            TestGame.Boot();

            // Assert.Single needs exactly one level with this name, so registering the clone twice
            // would fail here.
            Level doors = Assert.Single(GameHost.Run.levels, l => l.name == "2 Doors");
            Level manor = GameHost.Run.levels.First();
            Assert.Equal("2 Doors", doors.NarrativeName);
            Assert.Equal("Repo2Doors", doors.ResourcePath);
            Assert.False(doors.HasEnemies);
            // Equal but NotSame: the clone starts with the same rooms as the first level but in
            // its own list objects, so changing one level's lists leaves the other alone.
            Assert.Equal(manor.StartRooms, doors.StartRooms);
            Assert.NotSame(manor.StartRooms, doors.StartRooms);
            Assert.NotSame(manor.ModulesNormal1, doors.ModulesNormal1);
            Assert.Equal("Manor/Start Room", doors.StartRooms[0].ResourcePath);
        }

        [Fact]
        public void EnteringTheLevel_BuildsTheCourseAndSpawnsEveryPlayerInRoomOne()
        {
            Repo2DoorRoomVisual[] rooms = TestGame.EnterDoors(players: 3);

            // Rooms must be numbered 1 to 24 in this order, which the path walk below relies on.
            Assert.Equal(Enumerable.Range(1, 24), rooms.Select(r => r.RoomNumber));
            Assert.All(rooms, room =>
            {
                Assert.Equal(2, room.GetComponentsInChildren<Repo2LogoPanel>().Length);
                // Of each room's two door triggers, exactly one is marked correct.
                Assert.Single(room.GetComponentsInChildren<Repo2DoorChoiceTrigger>(), t => t.IsCorrect);
                Assert.Equal(2, room.GetComponentsInChildren<Repo2DoorChoiceTrigger>().Length);
            });
            Assert.Single(Object.FindObjectsOfType<StartRoom>());
            SpawnPoint[] spawns = Object.FindObjectsOfType<SpawnPoint>();
            // All eight spawn points are expected inside the first room.
            Assert.Equal(8, spawns.Length);
            Assert.All(spawns, s => Assert.True(TestGame.Inside(rooms[0], s.transform.position)));

            // The support point heads a chain through every room in order.
            LevelPoint[] points = LevelGenerator.Instance.LevelPathPoints.ToArray();
            // 25 points are one support point marked Truck plus one point per room (1 + 24).
            Assert.Equal(25, points.Length);
            LevelPoint current = Assert.Single(points, p => p.Truck);
            foreach (Repo2DoorRoomVisual room in rooms)
            {
                // Each step must have exactly one connection into the next room, so a missing or
                // doubled link, or a room out of order, fails the walk.
                current = Assert.Single(current.ConnectedPoints, p => p.transform.parent == room.transform);
            }

            Assert.Equal(3, GameDirector.instance.PlayerList.Count);
            Assert.All(GameDirector.instance.PlayerList, a => Assert.True(a.spawned && TestGame.Inside(rooms[0], a.transform.position)));
            // Three players were asked for, so three spawns are counted and every avatar stands in
            // room one.
            Assert.Equal(3, LevelGenerator.Instance.playerSpawned);
            Assert.True(LevelGenerator.Instance.Generated);
            Assert.Equal(LevelGenerator.LevelState.Done, LevelGenerator.Instance.State);
        }

        [Fact]
        public void EnteringAnotherLevel_LeavesGenerationToTheGame()
        {
            TestGame.Boot();
            GameHost.SetPlayers(0);

            GameHost.EnterLevel("Level - Station");

            // On another level no door rooms exist, the game's own Start Room is found and the
            // local player still spawns.
            Assert.Empty(Object.FindObjectsOfType<Repo2DoorRoomVisual>());
            Assert.NotNull(GameObject.Find("Start Room"));
            Assert.True(PlayerAvatar.instance.spawned);
        }
    }
}
