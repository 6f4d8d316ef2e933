/*
 * Checks bonus objectives and the GameAPI that scripts call. Most tests play an encounter through
 * Play.Battle and read battle.BonusObjective at the end, or they build objectives by hand and fire
 * events with context.Trigger to see what counts. The API tests call
 * MainGameFlow.s_instance.GameApi during a prompt, while that static instance is set, to read
 * tiles, ranges, lanes and paths or to change heroes, loot and the outcome. One test runs
 * Battle.Create and FlowRunner.Run directly so it controls when its event hook is attached.
 */
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Flows;
using Nest.Core.Logging;
using Nest.Core.Util;
using UntamedTactics.BonusObjectives;
using UntamedTactics.Domain;
using UntamedTactics.Example;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using UntamedTactics.PlayerActions;
using Xunit;

namespace UntamedTactics.Tests
{
    public class ObjectivesAndApiTests
    {
        /// <summary>
        /// Returns the tile's id, not the tile.
        /// </summary>
        private static int At(int x, int y) => ((Tile)Generation.BattleSetup.Grid.GetTileAt(x, y)).Id;

        /// <summary>
        /// Owner of the first offered ability. It is null when none is offered or the owner is not
        /// a Hero.
        /// </summary>
        private static Hero Acting(WaitForPlayerResponse prompt) =>
            prompt.Actions.OfType<ActivateUnitAbility>().FirstOrDefault()?.ability.Owner as Hero;

        [Fact]
        public void AbilityUsesObjectiveShowsToTheHostAndCountsDownPerHeroAbility()
        {
            // As the start does it: the host watches events only once the battle is set up.
            Logger.Enabled = false;
            // Seeds the shared RNG before the battle is created.
            RNG.Seed(7);
            var battle = Battle.Create("Breakout");
            var events = new List<string>();
            // Attached after Create but before the flow runs, so the objective's announcement
            // events are caught.
            battle.Context.EventHandler.OnAnyEvent += (e, a) => events.Add($"{e}({string.Join(",", a)})");
            var progress = new List<int>();
            // Progress is recorded at each prompt. The first prompt casts the first non-Move
            // ability that has a target; later prompts fall back to Play.Default.
            FlowRunner.Run(battle.Flow, battle.Context, prompt =>
            {
                progress.Add(battle.BonusObjective.Progress);
                var cast = prompt.Actions.OfType<ActivateUnitAbility>().First(a => a.ability.StaticId != "Move" && a.AvailableTargets.Any());
                return progress.Count == 1 ? (cast, new object[] { cast.AvailableTargets[0].Id }) : Play.Default(prompt);
            });

            Assert.Contains("BonusObjective.OnBonusObjectiveSet(Reactive,Win the battle using less than 15 abilities,1)", events);
            Assert.Contains("BonusObjective.OnBonusObjectiveProgressUpdate(15)", events);
            // The objective is announced only after BattleStart.
            Assert.True(events.IndexOf("MainGameFlow.BattleStart(0)") < events.FindIndex(e => e.StartsWith("BonusObjective")));
            // The spider acts first and does not count; the hero's cast does.
            Assert.Equal(15, progress[0]);
            Assert.Equal(14, progress[1]);
        }

        [Fact]
        public void PushPushCountsEnemiesAndObstaclesHit()
        {
            // The knight swaps with the spider, then bashes the goblin west into the boulder.
            var step = 0;
            // ++step makes prompt 1 the Switcheroo onto (3,3) and prompt 2 the Shield Bash toward
            // (2,3). Every later prompt returns null.
            var battle = Play.Battle("Skirmish", (b, prompt) => ++step switch
            {
                1 => (Play.Cast(prompt, "Switcheroo"), new object[] { At(3, 3) }),
                2 => (Play.Cast(prompt, "Shield Bash"), new object[] { At(2, 3) }),
                _ => null
            });

            var objective = Assert.IsType<BonusObjectiveCollisions>(battle.BonusObjective);
            Assert.Equal(2, objective.Progress);
        }

        [Fact]
        public void ReactiveCountsEachReactingHeroOnce()
        {
            var reacted = new List<int>();
            var watching = false;
            var battle = Play.Battle("Hold the Line", (b, prompt) =>
            {
                // Subscribes at the first prompt only; watching stops later prompts from adding
                // more handlers.
                if (!watching)
                    b.Context.EventHandler.Subscribe<Unit.OnUnitReact>(id => reacted.Add(id));
                watching = true;
                return null;
            }, seed: 1);

            // A hero that reacts more than once counts once; all three heroes react.
            var objective = Assert.IsType<BonusObjectiveReactions>(battle.BonusObjective);
            // More events than distinct ids means some hero reacted more than once.
            Assert.True(reacted.Count > reacted.Distinct().Count());
            Assert.Equal(3, reacted.Distinct().Count());
            Assert.Equal(3, objective.Progress);
            Assert.True(objective.IsComplete);
        }

        [Fact]
        public void DodgeCountsTheLocalPlayersDodges()
        {
            var dodged = new List<int>();
            var watching = false;
            var battle = Play.Battle("Last Stand", (b, prompt) =>
            {
                if (!watching)
                    b.Context.EventHandler.Subscribe<Unit.OnUnitDodged>(id => dodged.Add(id));
                watching = true;
                return null;
            }, seed: 34);

            var objective = Assert.IsType<BonusObjectiveDodge>(battle.BonusObjective);
            // With seed 34, two dodges happen and both count.
            Assert.Equal(2, dodged.Count);
            Assert.Equal(2, objective.Progress);
        }

        [Fact]
        public void ObjectivesCountOnlyWhatTheirRulesSay()
        {
            var seen = new List<int>();
            var battle = Play.Battle("Rescue", (b, prompt) =>
            {
                // The hand-made checks run once.
                if (seen.Any()) return null;
                var context = b.Context;
                var hero = b.Local.Units.OfType<Hero>().First().Id;
                var minion = b.Enemy.Units.First().Id;

                // Nothing in the battle raises an opportunity attack: only the player's raised here count.
                var opportunist = new BonusObjectiveOpportunityAttacks(context, b.Local);
                seen.Add(opportunist.Progress);
                context.Trigger<Unit.OnUnitOpportunityAttack>(null, hero, minion);
                context.Trigger<Unit.OnUnitOpportunityAttack>(null, minion, hero);
                context.Trigger<Unit.OnUnitOpportunityAttack>(null, -1, hero);
                // Only the trigger whose first id is the player's hero counts, so progress goes
                // from 0 to 1.
                seen.Add(opportunist.Progress);

                var dodge = new BonusObjectiveDodge(context, b.Local);
                context.Trigger<Unit.OnUnitDodged>(null, minion);
                context.Trigger<Unit.OnUnitDodged>(null, -1);
                context.Trigger<Unit.OnUnitDodged>(null, hero);
                // Only the hero's dodge counts; the minion's and the unknown -1 do not.
                seen.Add(dodge.Progress);

                // Every piece that is not the player's counts, unknown ids included.
                var collisions = new BonusObjectiveCollisions(context, b.Local);
                context.Trigger<Placeable.OnEntityCollided>(null, hero);
                context.Trigger<Placeable.OnEntityCollided>(null, minion);
                context.Trigger<Placeable.OnEntityCollided>(null, -1);
                // The minion's and the -1 collisions count, and the hero's does not: progress 2.
                seen.Add(collisions.Progress);
                return null;
            });

            Assert.Equal(new[] { 0, 1, 1, 2 }, seen);
        }

        [Fact]
        public void PersistentCompletesOnAWinInWhichNoHeroDied()
        {
            // Without a script, no hero dies and the heist ends won or with the player alive.
            var clean = Play.Battle("Lever Heist");
            Assert.True(clean.Local.Won || clean.Local.IsAlive);
            Assert.True(Assert.IsType<BonusObjectiveNoDeaths>(clean.BonusObjective).IsComplete);

            var killed = false;
            var bloody = Play.Battle("Lever Heist", (b, prompt) =>
            {
                // The first original hero is killed once, with the first enemy unit as the source.
                if (!killed) b.Local.OriginalHeroes[0].ReceiveDamage(999, b.Enemy.Units[0], false);
                killed = true;
                return null;
            });
            Assert.True(bloody.Local.Won || bloody.Local.IsAlive);
            Assert.False(bloody.BonusObjective.IsComplete);
        }

        [Fact]
        public void ScriptsReadTheBoardThroughTheApi()
        {
            var seen = false;
            Play.Battle("Skirmish", (b, prompt) =>
            {
                if (seen) return null;
                seen = true;
                // The README's call.
                var heroes = MainGameFlow.s_instance.GameApi.GetHeroes();
                var api = MainGameFlow.s_instance.GameApi;
                var knight = Acting(prompt);
                Assert.Equal(b.Local.Units.OfType<Hero>(), heroes);
                Assert.Equal(At(2, 1), knight.Tile.Id);

                // Parley starts at 0 and AddParley adds to it. GetLevel follows the level of the
                // party's first hero.
                Assert.Equal(0, api.GetParley());
                api.AddParley(4);
                Assert.Equal(4, api.GetParley());
                b.CurrentSession.Party.Heroes[0].Level = 3;
                Assert.Equal(3, api.GetLevel());

                // The three neighbours of (0,0) include the diagonal (1,1).
                Assert.Equal(new[] { At(0, 1), At(1, 0), At(1, 1) }.OrderBy(i => i), api.GetNeighbourTiles(At(0, 0)).OrderBy(i => i));
                // Around (2,2), radius 1 gives 5 tiles as a circle and 9 as a square. The unknown
                // id -1 makes all three calls return null.
                Assert.Equal(5, api.GetCircleRange(At(2, 2), 1).Count);
                Assert.Equal(9, api.GetSquareRange(At(2, 2), 1).Count);
                Assert.Null(api.GetNeighbourTiles(-1));
                Assert.Null(api.GetCircleRange(-1, 1));
                Assert.Null(api.GetSquareRange(-1, 1));
                // From (2,2), TopLeft gives (1,3); from (0,0), TopRight gives (1,1). Left from
                // (0,0) returns 0.
                Assert.Equal(At(1, 3), api.GetNextTileByDirection(At(2, 2), Direction.TopLeft));
                Assert.Equal(At(1, 1), api.GetNextTileByDirection(At(0, 0), Direction.TopRight));
                Assert.Equal(0, api.GetNextTileByDirection(At(0, 0), Direction.Left));
                Assert.Equal(Direction.Top, api.CalculateDirection(knight.Tile.Id, At(2, 3)));

                var goblin = b.Enemy.Units.First(u => u.UniqueId == "Goblin");
                var ogre = b.Enemy.Units.First(u => u.UniqueId == "Ogre");
                // The goblin has a hero within sleep range and the ogre does not.
                Assert.True(GameAPI.IsHeroWithinSleepRange(goblin));
                Assert.False(GameAPI.IsHeroWithinSleepRange(ogre));

                // From the mage at (1,0): lanes stop at the knight at (2,1) and the cleric at (3,0).
                Assert.Equal(new[] { At(0, 0), At(0, 1), At(1, 1), At(1, 2), At(2, 0), At(2, 1), At(3, 0) }.OrderBy(i => i),
                    api.GetQueenLanes(At(1, 0), 2).OrderBy(i => i));
                // The lane from the knight toward (2,3), length 3, ends at (2,3). With the flag
                // set it goes on to (2,4).
                Assert.Equal(new[] { At(2, 2), At(2, 3) }, api.GetLineAttackLane(knight.Tile.Id, At(2, 3), 3));
                Assert.Equal(new[] { At(2, 2), At(2, 3), At(2, 4) }, api.GetLineAttackLane(knight.Tile.Id, At(2, 3), 3, true));

                var slash = knight.Abilities.First(a => a.StaticId == "Slash");
                // Slash's reach is exactly the knight's neighbouring tiles.
                Assert.Equal(knight.Tile.AllNeighbours.Select(t => t.Id).OrderBy(i => i), api.GetAbilityReach(knight.Id, slash.Id).OrderBy(i => i));

                // Asking for a path to the goblin's tile gives an empty path.
                Assert.Empty(api.GetWalkPath(knight.Id, goblin.Tile.Id));
                var path = api.GetWalkPath(knight.Id, At(2, 4));
                Assert.Equal(new[] { knight.Tile.Id, At(2, 4) }, new[] { path.First(), path.Last() });
                // The path to (2,4) has 6 entries, both ends included.
                Assert.Equal(6, path.Count);
                // Toward (0,5): the knight's 3 moves from its tile.
                var approach = api.GetWalkPathBetweenTiles(knight.Id, knight.Tile.Id, At(0, 5));
                // The count of 4 includes the start tile.
                Assert.Equal(4, approach.Count);
                Assert.Equal(knight.Tile.Id, approach[0]);
                // The unknown unit -1 gives an empty path.
                Assert.Empty(api.GetWalkPathBetweenTiles(-1, knight.Tile.Id, At(0, 5)));
                return null;
            });
            Assert.True(seen);
            // The static instance is cleared once the battle has ended.
            Assert.Null(MainGameFlow.s_instance);
        }

        [Fact]
        public void ScriptsChangeTheBattleThroughTheApi()
        {
            var step = 0;
            Hero knight = null;
            var mendOffered = false;
            var advantage = new List<int>();
            var battle = Play.Battle("Skirmish", (b, prompt) =>
            {
                // ?. is used because s_instance can be null.
                var api = MainGameFlow.s_instance?.GameApi;
                switch (++step)
                {
                    case 1:
                        knight = Acting(prompt);
                        // Adds Mend to the knight by overworld id and fits a Ruby into its first
                        // ability. The EquipGem call with -1 ids and null must not throw.
                        api.AddAbilityOnHero("Mend", knight.OverworldId);
                        api.EquipGem(knight.OverworldId, knight.Abilities[0].Id, (Gem)b.Data.GetDefaultLoot("Ruby"));
                        api.EquipGem(-1, -1, null);
                        return (Play.Cast(prompt, "Drink Potion"), new object[] { knight.Tile.Id });
                    case 2:
                        // On the next prompt Mend must be offered for the knight.
                        mendOffered = Play.Cast(prompt, "Mend")?.ability.Owner == knight;
                        return null;
                    case 3:
                        return (Play.Cast(prompt, "Move"), new object[] { At(2, 2) });
                    case 4:
                        // The mage at (2,2) beside the goblin (2,3) and the spider (3,3).
                        advantage = api.GetAdvantageTiles();
                        api.AddLootToPlayer(b.Data.GetDefaultLoot("Healing Potion"));
                        // WinBattle ends the battle at once; the potion added just before is
                        // offered afterwards.
                        api.WinBattle();
                        return null;
                    case 5:
                        // The single LootItemAction must name the potion, and null is returned for
                        // it. Any other offer goes to Play.Default.
                        return prompt.Actions.OfType<LootItemAction>().Single().Item.Value.Name == "Healing Potion" ? null : Play.Default(prompt);
                    default:
                        return null;
                }
            });

            Assert.True(mendOffered);
            Assert.Equal("Ruby", knight.Abilities[0].Gem);
            Assert.Equal(new[] { At(2, 4), At(4, 4) }.OrderBy(i => i), advantage.OrderBy(i => i));
            Assert.True(battle.Local.Won);
            // A step of at least 5 shows that the post-win loot prompt came.
            Assert.True(step >= 5);
        }
    }
}
