/*
 * Drives play in a networked room: RPCs are delivered as if sent by a given actor, and frames are
 * run through Engine. The tests cover the shared run seed kept as a room property, the ItemSetup
 * RPC sent from one client only, and which solve requests count. They check the continue vote: one
 * vote per living player, a strict majority to go on, a tie cashing out, and leavers and dead
 * players dropped from the count. The rest cover the final-heal rule inside and outside the run,
 * the death head's exception filter, and the runtime keeping a single instance and recreating
 * itself.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Repo2Example;
using Repo2Mod;
using UnityEngine;
using Xunit;

namespace Repo2Mod.Tests
{
    public class RoomPlayTests
    {
        /// <summary>
        /// Solve requests are delivered through the PhotonView on the level generator.
        /// </summary>
        private static PhotonView View => LevelGenerator.Instance.GetComponent<PhotonView>();

        private static PlayerAvatar Avatar(int actor) =>
            GameDirector.instance.PlayerList.Single(a => a.photonView.OwnerActorNr == actor);

        /// <summary>
        /// Room indexes are zero based; the tenth of a second afterwards lets the request and its
        /// effects run before the caller checks.
        /// </summary>
        private static void RequestSolve(int actor, int roomIndex)
        {
            PhotonNetwork.DeliverRpc(View, actor, "RequestSolveRoomRPC", roomIndex);
            Engine.RunSeconds(0.1f);
        }

        [Fact]
        public void Seed_IsTheRoomPropertyReadByAllAndWrittenByTheMasterWhenAbsent()
        {
            TestGame.EnterDoors(players: 2);
            Assert.Equal(Repo2Runtime.Instance.CurrentRunSeed, PhotonNetwork.CurrentRoom.CustomProperties[Repo2Runtime.RoomSeedKey]);

            GameHost.SetPlayers(2);
            // With the seed set before entering, the runtime must take 4242 rather than write its
            // own, and the room prompts must equal BuildQuestionSet(24, 4242), so every client
            // that reads the same seed gets the same questions.
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [Repo2Runtime.RoomSeedKey] = 4242 });
            GameHost.EnterLevel("2 Doors");

            Assert.Equal(4242, Repo2Runtime.Instance.CurrentRunSeed);
            Assert.Equal(Repo2DoorsQuizData.BuildQuestionSet(24, 4242).Select(q => q.Prompt), TestGame.Rooms().Select(r => r.QuestionPrompt));
        }

        [Fact]
        public void ItemSetup_IsSentByTheMasterAloneSoEachClientRunsItOnce()
        {
            TestGame.Boot();
            GameHost.SetPlayers(2);
            PhotonNetwork.SentRpcs.Clear();
            GameHost.EnterLevel("2 Doors");
            // Exactly one ItemSetup is expected from the first entry.
            Assert.Single(PhotonNetwork.SentRpcs, r => r.Method == "ItemSetup");

            PhotonNetwork.LeaveRoom();
            // The room is joined again as local actor 2 rather than 1, with the seed already
            // present, and this time no ItemSetup may be sent.
            PhotonNetwork.JoinStandInRoom(2, localActor: 2).SetCustomProperties(new Hashtable { [Repo2Runtime.RoomSeedKey] = 4242 });
            PhotonNetwork.SentRpcs.Clear();
            GameHost.Run.UpdateLevel("2 Doors", GameHost.Run.levelsCompleted, false);
            GameHost.Run.RestartScene();

            // Generation is waited on for up to 30 seconds of run time before the check.
            Assert.True(Engine.RunUntil(() => LevelGenerator.Instance != null && LevelGenerator.Instance.State == LevelGenerator.LevelState.Done, 30f));
            Assert.DoesNotContain(PhotonNetwork.SentRpcs, r => r.Method == "ItemSetup");
        }

        [Fact]
        public void SolveRequests_CountOnlyForTheNextUnsolvedRoomFromALivingPlayerWhileNoVoteIsOpen()
        {
            TestGame.EnterDoors(players: 3);
            // Actor 2 dies first, so of three players only actors 1 and 3 are alive.
            Avatar(2).PlayerDeath(-1);

            // A request that skips room 0 and a request from dead actor 2 both leave run currency
            // at 0.
            RequestSolve(3, 1);
            RequestSolve(2, 0);
            Assert.Equal(0, SemiFunc.StatGetRunCurrency());

            RequestSolve(3, 0);
            // One valid solve adds the door reward of 5 and opens the vote, with Living:2 counting
            // only the two living players.
            Assert.Equal(5, SemiFunc.StatGetRunCurrency());
            Assert.Equal(1, Repo2Runtime.Instance.SolvedQuestions);
            Assert.Contains(PhotonNetwork.SentRpcs, r => r.Method == "ApplySolvedRoomRPC");
            Assert.Equal("Press Y to continue or N to cash out. Y:0  N:0  Living:2", Repo2Runtime.Instance.ContinuePromptSubtext);

            // A repeat request arrives while the vote is open, so currency stays 5.
            RequestSolve(3, 1);
            Assert.Equal(5, SemiFunc.StatGetRunCurrency());
        }

        [Fact]
        public void Votes_OnceEachLivingPlayerWithAStrictMajorityToContinue()
        {
            Repo2DoorRoomVisual[] rooms = TestGame.EnterDoors(players: 3);
            GameHost.WalkIntoDoor(rooms[0].CorrectIsLeft);
            Assert.Equal("Vote: Continue? (Y/N)", Repo2Runtime.Instance.ContinuePromptText);

            // A second vote from the same actor and the local Y press must end in the Y:1 N:1
            // tally with one player still waiting, and the room must not change yet.
            GameHost.Vote(2, true);
            GameHost.Vote(2, false);
            GameHost.PressKey(KeyCode.Y);

            Assert.Equal("Vote locked. Y:1  N:1  Waiting:1", Repo2Runtime.Instance.ContinuePromptSubtext);
            // The last SyncContinuePromptRPC carries the tally to the other clients; its first
            // four parameters are checked.
            object[] mirrored = PhotonNetwork.SentRpcs.Last(r => r.Method == "SyncContinuePromptRPC").Parameters;
            Assert.Equal(new object[] { 0, 1, 1, 3 }, mirrored.Take(4));
            Assert.Same(rooms[0], GameHost.CurrentRoom());

            // Actor 3's yes brings the count to 2 of 3, more than half, so the vote closes and
            // play moves to room two.
            GameHost.Vote(3, true);

            Assert.False(Repo2Runtime.Instance.ContinuePromptActive);
            Assert.Same(rooms[1], GameHost.CurrentRoom());
        }

        [Fact]
        public void Votes_AVoterWhoLeavesWithoutVotingIsDropped()
        {
            Repo2DoorRoomVisual[] rooms = TestGame.EnterDoors(players: 3);
            GameHost.WalkIntoDoor(rooms[0].CorrectIsLeft);
            GameHost.PressKey(KeyCode.Y);
            GameHost.Vote(2, true);

            // Actor 3 leaves before voting, so the two yes votes that remain are 2 of 2 and the
            // vote passes.
            PhotonNetwork.DropStandInPlayer(3);
            Engine.RunSeconds(0.1f);

            Assert.False(Repo2Runtime.Instance.ContinuePromptActive);
            Assert.Same(rooms[1], GameHost.CurrentRoom());
        }

        [Fact]
        public void Votes_ATieCashesOut()
        {
            Repo2DoorRoomVisual[] rooms = TestGame.EnterDoors(players: 2);
            GameHost.WalkIntoDoor(rooms[0].CorrectIsLeft);

            // With two players, one yes and one no is 1 of 2, not more than half, so the run
            // cashes out to the shop level.
            GameHost.PressKey(KeyCode.Y);
            GameHost.Vote(2, false);

            Assert.Same(GameHost.Run.levelShop, GameHost.Run.levelCurrent);
        }

        [Fact]
        public void Votes_DeadPlayersSpectateAndAreNotCounted()
        {
            TestGame.EnterDoors(players: 3);
            // The local player dies, so the subtext shows spectating, and the living actors 2 and
            // 3 are the two waiting.
            PlayerAvatar.instance.PlayerDeath(-1);

            RequestSolve(2, 0);
            Assert.Equal("Spectating. Dead players are skipped. Y:0  N:0  Waiting:2", Repo2Runtime.Instance.ContinuePromptSubtext);
            GameHost.PressKey(KeyCode.Y);
            GameHost.Vote(2, true);
            // The dead player's Y is not counted, so one yes from actor 2 leaves the vote open.
            Assert.True(Repo2Runtime.Instance.ContinuePromptActive);

            GameHost.Vote(3, true);

            Assert.False(Repo2Runtime.Instance.ContinuePromptActive);
        }

        [Fact]
        public void FinalHeal_DuringARunFollowsOnlyThePluginsRuleAndOutsideItTheGames()
        {
            TestGame.EnterDoors();
            PlayerAvatar avatar = PlayerAvatar.instance;
            RoundDirector.instance.allExtractionPointsCompleted = true;
            avatar.GetComponent<RoomVolumeCheck>().inTruck = true;
            TruckHealer healer = new GameObject("Truck Healer").AddComponent<TruckHealer>();
            healer.currentState = TruckHealer.State.Healing;

            // Inside the run, a healer still in its Healing state must not grant the final heal,
            // even with all extraction points done and the player in the truck.
            Engine.RunSeconds(0.5f);
            Assert.False(avatar.finalHeal);

            healer.currentState = TruckHealer.State.Done;
            Engine.RunSeconds(0.5f);
            // Once the healer is Done, the final heal is granted.
            Assert.True(avatar.finalHeal);

            GameHost.EnterLevel("Level - Academy");
            RoundDirector.instance.allExtractionPointsCompleted = true;
            PlayerAvatar.instance.GetComponent<RoomVolumeCheck>().inTruck = true;
            new GameObject("Truck Healer").AddComponent<TruckHealer>().currentState = TruckHealer.State.Healing;
            Engine.Step();
            // On another level the same Healing state grants the final heal within one step.
            Assert.True(PlayerAvatar.instance.finalHeal);
        }

        /// <summary>
        /// Used as a Harmony prefix, it makes PlayerDeathHead.Update throw something other than a
        /// NullReferenceException.
        /// </summary>
        private static void ThrowInvalid() => throw new InvalidOperationException("not a null reference");

        [Fact]
        public void DeathHead_SwallowsOnlyNullReferenceExceptionsFromUpdate()
        {
            TestGame.Boot();
            Engine.LoggedExceptions.Clear();
            new GameObject("Death Head").AddComponent<PlayerDeathHead>();

            // Two frames of a bare death head must log no exception.
            Engine.RunFrames(2);
            Assert.Empty(Engine.LoggedExceptions);

            var harmony = new Harmony("tests.deathhead");
            harmony.Patch(AccessTools.Method(typeof(PlayerDeathHead), "Update"), prefix: new HarmonyMethod(typeof(RoomPlayTests), nameof(ThrowInvalid)));
            try
            {
                Engine.Step();
                // The thrown InvalidOperationException must pass through and be logged exactly
                // once.
                Assert.IsType<InvalidOperationException>(Assert.Single(Engine.LoggedExceptions));
            }
            finally
            {
                // Only this test's Harmony id is unpatched, so the plug-in's own patch on Update
                // stays in place.
                harmony.UnpatchAll(harmony.Id);
                Engine.LoggedExceptions.Clear();
            }
        }

        [Fact]
        public void Runtime_RecreatesItselfRemovesASecondCopyAndDropsTheSeedOnLeavingTheRoom()
        {
            TestGame.EnterDoors(players: 2);
            Repo2Runtime first = Repo2Runtime.Instance;

            var copy = new GameObject("Copy").AddComponent<Repo2Runtime>();
            Engine.Step();
            // The extra runtime must be gone after one step; the == null form is the Unity-style
            // check for a destroyed object, and the first runtime stays the instance.
            Assert.True(copy == null);
            Assert.Same(first, Repo2Runtime.Instance);

            PhotonNetwork.LeaveRoom();
            // Leaving the room resets the run seed to 0 on the runtime that stays.
            Assert.Equal(0, first.CurrentRunSeed);

            UnityEngine.Object.Destroy(first.gameObject);
            Engine.Step();
            Assert.True(first == null);
            // After the runtime is destroyed, a new instance must exist within a step and the
            // recreation message must be logged.
            Assert.True(Repo2Runtime.Instance != null);
            Assert.Contains(Logger.Lines, l => l.Contains("2 Doors runtime was destroyed unexpectedly. Recreating persistent runtime."));
        }
    }
}
