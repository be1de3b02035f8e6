/*
 * Plays the 2 Doors course end to end through the example host by entering the level, walking into
 * doors, pressing keys and letting time pass. It then reads run currency, the runtime's solved
 * count and prompt state, the room boards and the described HUD. Each test starts from
 * TestGame.EnterDoors with an empty bank. The shared config asks for 75 and 2000, but the tests
 * expect payouts of 5 and 30. Rooms come back ordered by room number, so index 0 is question 1.
 */
using System.Linq;
using Repo2Example;
using Repo2Mod;
using UnityEngine;
using Xunit;

namespace Repo2Mod.Tests
{
    public class SinglePlayerTests
    {
        /// <summary>
        /// Single throws if no child carries that name, or more than one does, so a duplicate board
        /// fails the test.
        /// </summary>
        private static TextMesh Board(Repo2DoorRoomVisual room, string name) =>
            room.GetComponentsInChildren<TextMesh>().Single(t => t.gameObject.name == name);

        /// <summary>
        /// Picks the real-logo panel when correct is true and the fake one otherwise, then reads
        /// its frame material's _Color.
        /// </summary>
        private static Color FrameColor(Repo2DoorRoomVisual room, bool correct) =>
            room.GetComponentsInChildren<Repo2LogoPanel>().Single(p => p.UseFakeVariant != correct).FrameRenderer.material.GetColor("_Color");

        [Fact]
        public void RoomBoards_ShowTheWrappedQuestionAndMetaOnTheFrontWallThenTheAnswer()
        {
            Repo2DoorRoomVisual room = TestGame.EnterDoors()[0];
            TextMesh question = Board(room, "Question Board");
            TextMesh meta = Board(room, "Question Meta");

            // Every wrapped line holds 1 to 22 characters, and rejoining the lines with spaces
            // gives back the prompt, so wrapping only turns spaces into line breaks.
            Assert.All(question.text.Split('\n'), line => Assert.InRange(line.Length, 1, 22));
            Assert.Equal(room.QuestionPrompt, question.text.Replace('\n', ' '));
            Assert.Equal("QUESTION 1\nSURVIVE FOR +$5K", meta.text);
            // A local x within 4.2 of centre and a z between 9 and 9.5 place the board on the
            // front wall.
            Vector3 local = question.transform.localPosition;
            Assert.InRange(local.x, -4.2f, 4.2f);
            Assert.InRange(local.z, 9f, 9.5f);

            // Choosing correctly swaps the reward line for the side that was right.
            GameHost.WalkIntoDoor(room.CorrectIsLeft);

            Assert.Equal($"QUESTION 1\nANSWER: {(room.CorrectIsLeft ? "LEFT" : "RIGHT")}", meta.text);
        }

        [Fact]
        public void CorrectDoor_PaysMarksSolvedRecoloursChimesAndPromptsThenYTeleportsAndTheWrongDoorKills()
        {
            Repo2DoorRoomVisual[] rooms = TestGame.EnterDoors();
            AudioSource audio = Repo2Runtime.Instance.GetComponent<AudioSource>();
            // Counts the clips played so far, so the chime can be checked as exactly one more.
            int chimes = audio.Played.Count;
            Color idle = FrameColor(rooms[0], true);

            GameHost.WalkIntoDoor(rooms[0].CorrectIsLeft);

            Assert.Equal(5, SemiFunc.StatGetRunCurrency());
            Assert.Equal(1, Repo2Runtime.Instance.SolvedQuestions);
            Assert.True(Repo2Runtime.Instance.ContinuePromptActive);
            Assert.Equal(chimes + 1, audio.Played.Count);
            // Solving recolours the correct frame away from its idle colour and away from the fake
            // frame's colour.
            Assert.NotEqual(idle, FrameColor(rooms[0], true));
            Assert.NotEqual(FrameColor(rooms[0], true), FrameColor(rooms[0], false));

            // While the prompt is open the wrong door does nothing.
            GameHost.WalkIntoDoor(!rooms[0].CorrectIsLeft);
            Assert.False(PlayerAvatar.instance.deadSet);

            // Y closes the prompt and moves the player into the next room, whose question the HUD
            // now tracks.
            GameHost.PressKey(KeyCode.Y);

            Assert.False(Repo2Runtime.Instance.ContinuePromptActive);
            Assert.Same(rooms[1], GameHost.CurrentRoom());
            Assert.Equal("2 DOORS // QUESTION 2", Repo2Runtime.Instance.BuildHudHeaderText());
            Assert.Equal(rooms[1].QuestionPrompt, Repo2Runtime.Instance.FocusedQuestionPrompt);

            // A wrong door with no prompt open kills the player and pays nothing, leaving the bank
            // at 5.
            GameHost.WalkIntoDoor(!rooms[1].CorrectIsLeft);

            Assert.True(PlayerAvatar.instance.deadSet);
            Assert.Equal(5, SemiFunc.StatGetRunCurrency());
        }

        [Fact]
        public void CashingOut_WithN_ChangesTheLevelAndResetsTheRun()
        {
            Repo2DoorRoomVisual[] rooms = TestGame.EnterDoors();
            GameHost.WalkIntoDoor(rooms[0].CorrectIsLeft);

            // N cashes out: the level switches to the shop, the run ends, the HUD hides and the
            // money earned stays.
            GameHost.PressKey(KeyCode.N);

            Assert.Same(GameHost.Run.levelShop, GameHost.Run.levelCurrent);
            Assert.False(Repo2Runtime.IsRepo2RunActive);
            Assert.Contains("HUD: hidden", GameHost.Describe());
            Assert.Equal(5, SemiFunc.StatGetRunCurrency());
        }

        [Fact]
        public void LastRoom_PaysTheFinalRewardAndChangesTheLevelByItselfAfterTheDelay()
        {
            Repo2DoorRoomVisual[] rooms = TestGame.EnterDoors();
            var controller = LevelGenerator.Instance.GetComponent<Repo2DoorsRunController>();

            // Only the last room is chosen, from an empty bank, so the 30 is the final reward
            // alone, and no continue prompt opens.
            controller.TryChooseDoor(rooms.Length - 1, true, PlayerAvatar.instance);

            Assert.Equal(30, SemiFunc.StatGetRunCurrency());
            Assert.False(Repo2Runtime.Instance.ContinuePromptActive);
            // The level is still 2 Doors after 1.2 s and is the shop by 1.5 s, so the automatic
            // change fires between those two times.
            Engine.RunSeconds(1.2f);
            Assert.Equal("2 Doors", GameHost.Run.levelCurrent.name);
            Engine.RunSeconds(0.3f);
            Assert.Same(GameHost.Run.levelShop, GameHost.Run.levelCurrent);
        }

        [Fact]
        public void Hud_ShowsTheRunAndTheContinueCardAndF12TogglesItUnlessTypingIntoAField()
        {
            Repo2DoorRoomVisual[] rooms = TestGame.EnterDoors();
            GameHost.WalkIntoDoor(rooms[0].CorrectIsLeft);

            string screen = GameHost.Describe();
            Assert.Contains("HUD: shown", screen);
            Assert.Contains("2 DOORS // QUESTION 1", screen);
            Assert.Contains("Course: 2 Doors", screen);
            // 24 is the whole pool, matching the clamped question set.
            Assert.Contains("Solved: 1 / 24", screen);
            Assert.Contains("Cash: $5K", screen);
            Assert.Contains("Reward: +$5K", screen);
            Assert.Contains($"Prompt: {rooms[0].QuestionPrompt}", screen);
            Assert.Contains("Continue card: Continue? (Y/N) | Press Y to continue, N to cash out $5K.", screen);

            // Hiding the HUD also hides the continue card.
            GameHost.PressKey(KeyCode.F12);
            Assert.Contains("HUD: hidden", GameHost.Describe());
            Assert.DoesNotContain("Continue card", GameHost.Describe());

            // With a text field focused, F12 is ignored. The finally block restores the static
            // flag so that later tests are not left typing.
            SemiFunc.textInputFocused = true;
            try
            {
                GameHost.PressKey(KeyCode.F12);
                Assert.Contains("HUD: hidden", GameHost.Describe());
            }
            finally
            {
                SemiFunc.textInputFocused = false;
            }

            GameHost.PressKey(KeyCode.F12);
            Assert.Contains("HUD: shown", GameHost.Describe());
        }
    }
}
