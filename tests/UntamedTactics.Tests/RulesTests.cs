/*
 * Pins the battle rules to fixed numbers: damage, healing and stack formulas, stat scale factors
 * by difficulty, the clamps in the damage helpers, and direction and opposite-tile lookups. Each
 * test calls the static helpers directly with literal inputs, so no battle or flow runs. Only the
 * grid test builds state, a fresh 4 by 4 grid on a new context.
 */
using Nest.Core.Domain;
using Nest.Components.Grid;
using UntamedTactics.Domain;
using Xunit;
using Tile = UntamedTactics.Domain.Tile;

namespace UntamedTactics.Tests
{
    public class RulesTests
    {
        [Fact]
        public void DamageScalesWithLevelAttackDefenseAndResistance()
        {
            Assert.Equal(21, GameAPI.CalculateDamage(2, 10, 5, 3));
            // The expected value is -7, so this overload keeps a negative result as it is.
            Assert.Equal(-7, GameAPI.CalculateDamage(0, 2, 0, 9));
            // These are the same four numbers as the first assert, and a Weak first resistance
            // lifts 21 to 31.
            Assert.Equal(31, GameAPI.CalculateDamage(2, 10, 5, 3, DamageType.Physical, ResistanceLevel.Weak, ResistanceLevel.None, ResistanceLevel.None));
            Assert.Equal(10, GameAPI.CalculateDamage(2, 10, 5, 3, DamageType.Elemental, ResistanceLevel.Weak, ResistanceLevel.Strong, ResistanceLevel.None));
            // Across these asserts the three resistance slots pair with Physical, Elemental and
            // Mental in order. Immune in the matching slot gives 0.
            Assert.Equal(0, GameAPI.CalculateDamage(2, 10, 5, 3, DamageType.Mental, ResistanceLevel.None, ResistanceLevel.None, ResistanceLevel.Immune));
            // Pure ignores all three Immune slots, yet it gives 24 rather than the 21 of the plain
            // overload.
            Assert.Equal(24, GameAPI.CalculateDamage(2, 10, 5, 3, DamageType.Pure, ResistanceLevel.Immune, ResistanceLevel.Immune, ResistanceLevel.Immune));
            // With zero attack the result stays 0 even against a Weak resistance.
            Assert.Equal(0, GameAPI.CalculateDamage(2, 0, 5, 0, DamageType.Physical, ResistanceLevel.Weak, ResistanceLevel.None, ResistanceLevel.None));
            // The minion variant with neutral resistances expects 23, against 21 from the plain
            // overload with the same four numbers.
            Assert.Equal(23, GameAPI.CalculateDamageByMinion(2, 10, 5, 3, DamageType.Physical, ResistanceLevel.None, ResistanceLevel.None, ResistanceLevel.None));
        }

        [Fact]
        public void HealingAndStacksScaleWithLevel()
        {
            Assert.Equal(16, GameAPI.CalculateHealing(1, 10, 5, 99));
            Assert.Equal(10, GameAPI.CalculateDoTStacks(2, 4));
            Assert.Equal(8, GameAPI.CalculateBuffStacks(2, 4));
        }

        [Fact]
        public void ScaleFactorDependsOnStatAndDifficulty()
        {
            // Move gives a factor of 1 even at level 5 and difficulty 3.
            Assert.Equal(1, GlobalSettings.CalculateScaleFactor("Move", 5, 3));
            Assert.Equal(2.6, GlobalSettings.CalculateScaleFactor("Attack", 5, 2), 6);
            Assert.Equal(1.05, GlobalSettings.CalculateScaleFactor("Defense", 2, 0), 6);
            // The expected value works out as 1.7 × 1.5 = 2.55, while Defense at the same level
            // and difficulty gives 1.4.
            Assert.Equal((1 + 0.35 * 2) * 1.5, GlobalSettings.CalculateScaleFactor("MaxHealth", 2, 3), 6);
            Assert.Equal(1.4, GlobalSettings.CalculateScaleFactor("Defense", 2, 3), 6);
            Assert.Equal(1.1, GlobalSettings.CalculateScaleFactor("CritChance", 2, 1), 6);
        }

        [Fact]
        public void DamageHelpersClamp()
        {
            // Defense above the damage clamps to 0, and 12 against 7 leaves 5.
            Assert.Equal(0, GlobalSettings.CalculateDamageAfterDefense(12, 20));
            Assert.Equal(5, GlobalSettings.CalculateDamageAfterDefense(12, 7));
            Assert.Equal(0, GlobalSettings.CalculateDamage(-10, 3));
            // The sum is capped at 9999.
            Assert.Equal(9999, GlobalSettings.CalculateDamage(9990, 30));
        }

        [Fact]
        public void DirectionsAndOppositeTilesOnASmallGrid()
        {
            var grid = new Grid(new Context());
            grid.ConstructGrid(4, 4, () => new Tile(grid));
            Tile At(int x, int y) => (Tile)grid.GetTileAt(x, y);

            Assert.Equal(Direction.Left, Util.CalculateDirection(At(2, 1), At(0, 1)));
            // Going from y 1 to y 3 is Top, so y grows upward.
            Assert.Equal(Direction.Top, Util.CalculateDirection(At(1, 1), At(1, 3)));
            Assert.Equal(Direction.BottomLeft, Util.CalculateDirection(At(3, 3), At(1, 1)));
            // A tile compared with itself yields TopRight.
            Assert.Equal(Direction.TopRight, Util.CalculateDirection(At(1, 1), At(1, 1)));
            Assert.Same(At(0, 2), At(1, 1).GetNextTileByDirection(Direction.TopLeft));
            // A step off the grid edge gives null.
            Assert.Null(At(0, 0).GetNextTileByDirection(Direction.Bottom));

            // (0,2) mirrored through (1,1) lands on (2,0).
            Assert.Same(At(2, 0), GameAPI.GetOppositeTile(At(1, 1), At(0, 2)));
            Assert.Same(At(1, 1), GameAPI.GetOppositeTile(At(1, 1), At(1, 1)));
            // Mirroring (1,1) through (0,0) would land at (-1,-1), off the grid, and the result is
            // null.
            Assert.Null(GameAPI.GetOppositeTile(At(0, 0), At(1, 1)));
            // With (3,1) two columns away, the result is also null.
            Assert.Null(GameAPI.GetOppositeTile(At(1, 1), At(3, 1)));
        }
    }
}
