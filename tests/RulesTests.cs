/*
 * Checks the quiz rules without playing the game: how fake brand names are made, how question sets
 * are drawn, how run money is formatted and how the 2 Doors level is recognised. Each test calls
 * static helpers or builds a bare Level, so no test drives a room or the HUD.
 */
using System.Linq;
using Repo2Mod;
using UnityEngine;
using Xunit;

namespace Repo2Mod.Tests
{
    public class RulesTests
    {
        [Fact]
        public void FakeBrandNames_AlwaysMissTheRealNameByOneLetter()
        {
            // Asking for 100 questions yields the whole pool, so every question is checked against
            // 40 seeds.
            foreach (Repo2DoorsQuestion question in Repo2DoorsQuizData.BuildQuestionSet(100, 1))
            {
                foreach (int seed in Enumerable.Range(0, 40))
                {
                    string fake = question.CreateFakeBrandName(seed);
                    Assert.NotEqual(question.BrandName, fake);
                    Assert.Equal(question.BrandName.Length, fake.Length);
                    // Zipping the two equal-length strings and counting unequal pairs proves that
                    // exactly one position differs.
                    Assert.Equal(1, fake.Zip(question.BrandName).Count(pair => pair.First != pair.Second));
                }
            }

            // Unlike the loop above, a name of digits has no letter to change, so it gets an X
            // appended and grows by one.
            Assert.Equal("123X", new Repo2DoorsQuestion("123", "digits").CreateFakeBrandName(3));
            // A blank name falls back to the fixed word Fake.
            Assert.Equal("Fake", new Repo2DoorsQuestion(" ", "blank").CreateFakeBrandName(3));
        }

        [Fact]
        public void QuestionSets_AreSeededShufflesClampedToTheWholePool()
        {
            // Requesting zero still returns one question, so the count has a floor of 1.
            Assert.Single(Repo2DoorsQuizData.BuildQuestionSet(0, 9));
            // Requesting more than exists caps at the 24-question pool, with no key repeated.
            Assert.Equal(24, Repo2DoorsQuizData.BuildQuestionSet(100, 9).Select(q => q.AssetKey).Distinct().Count());
            // The same seed must give the same order, and a different seed must give a different
            // one.
            Assert.Equal(
                Repo2DoorsQuizData.BuildQuestionSet(24, 9).Select(q => q.AssetKey),
                Repo2DoorsQuizData.BuildQuestionSet(24, 9).Select(q => q.AssetKey));
            Assert.NotEqual(
                Repo2DoorsQuizData.BuildQuestionSet(24, 9).Select(q => q.AssetKey),
                Repo2DoorsQuizData.BuildQuestionSet(24, 10).Select(q => q.AssetKey));
        }

        [Fact]
        public void Currency_ShowsThousandsAndNeverBelowZero()
        {
            // Negative amounts clamp to zero, and values show as thousands with a K suffix and
            // comma grouping.
            Assert.Equal("$0K", Repo2DoorsCurrency.FormatRunCurrency(-5));
            Assert.Equal("$1,250K", Repo2DoorsCurrency.FormatRunCurrency(1250));
            Assert.Equal("+$5K", Repo2DoorsCurrency.FormatReward(5));
        }

        [Fact]
        public void DoorsLevel_IsKnownByNameNarrativeNameOrResourcePathInAnyCase()
        {
            Level Named(string name, string narrative, string path)
            {
                Level level = ScriptableObject.CreateInstance<Level>();
                level.name = name;
                level.NarrativeName = narrative;
                level.ResourcePath = path;
                return level;
            }

            // Name, narrative name and resource path can each match on their own, in any letter
            // case, and a null level is rejected rather than throwing.
            Assert.True(Repo2LevelRegistry.IsRepo2Level(Named("2 DOORS", "x", "x")));
            Assert.True(Repo2LevelRegistry.IsRepo2Level(Named("x", "2 doors", "x")));
            Assert.True(Repo2LevelRegistry.IsRepo2Level(Named("x", "x", "repo2doors")));
            Assert.False(Repo2LevelRegistry.IsRepo2Level(Named("Manor", "Manor", "Manor")));
            Assert.False(Repo2LevelRegistry.IsRepo2Level(null));
        }
    }
}
