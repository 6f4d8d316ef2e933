/*
 * Runs encounters from the start through the play helper and checks both the loss report and the
 * missing-encounter case.
 */
using System.Linq;
using UntamedTactics.Example;
using Xunit;

namespace UntamedTactics.Tests
{
    public class StartTests
    {
        [Fact]
        public void ABattleWhoseHeroesOnlyEndTheirTurnsIsLostAndReported()
        {
            // With no script the heroes only end their turns, so the enemy wins.
            var battle = Play.Battle("Skirmish");

            Assert.False(battle.Local.IsAlive);
            Assert.True(battle.Enemy.IsAlive);
            var stats = Assert.Single(battle.Overworld.ReceivedBattleStats);
            Assert.Equal("Skirmish", stats.EncounterName);
            Assert.Empty(stats.AbilityCasts);
        }

        [Fact]
        public void AnUnknownEncounterGivesNoBattle()
        {
            Assert.Null(Battle.Create("Nowhere"));
        }
    }
}
