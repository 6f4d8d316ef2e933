/*
 * Records minion turns from the battle's event stream and checks the minion behaviour: sleeping
 * until a hero comes near, moving toward the closest hero and casting on it, losing a turn when
 * stunned, and the events each turn raises. Run plays an encounter with a fixed seed and hooks
 * OnAnyEvent on the first prompt. It starts one Turn at each minion OnUnitTurn and keeps updating
 * that Turn until another minion's turn begins. Tests then read the Turn list, and optional
 * scripts act at prompts using the round counter the hook keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Flows;
using UntamedTactics.Domain;
using UntamedTactics.Example;
using UntamedTactics.PlayerActions;
using Xunit;

namespace UntamedTactics.Tests
{
    public class MinionTurnTests
    {
        /// <summary>
        /// One minion turn as the events show it: where it stood at OnUnitTurn and at its last
        /// OnUnitTurnEnd, and what it did in between.
        /// </summary>
        private class Turn
        {
            public Minion Minion;
            /// <summary>
            /// Round is the counter at OnUnitTurn, and From and To are tile ids. TurnEvents starts
            /// at 1 for the event that created the turn, and EndEvents counts OnUnitTurnEnd events.
            /// </summary>
            public int Round, From, To, TurnEvents = 1, EndEvents;
            public bool Slept, Stunned, Died;
            /// <summary>
            /// Units standing on the target tile of each ability this minion used during the turn.
            /// </summary>
            public List<Unit> CastOn = new List<Unit>();
            /// <summary>
            /// Snapshots taken at the first OnUnitTurnEnd: ids of tiles with no free spot,
            /// TileStateAfterMovement and MovementPath. They stay null if the turn never ends.
            /// </summary>
            public List<int> Blocked, State, Path;
        }

        /// <summary>
        /// Plays the encounter; the events are recorded from the first prompt on (a minion that
        /// acts before it is not seen).
        /// </summary>
        private static (Battle, List<Turn>) Run(string encounter, Func<Battle, WaitForPlayerResponse, int, (PlayerAction, object[])?> script = null, int seed = 7)
        {
            // Turns in the order their OnUnitTurn events arrived.
            var turns = new List<Turn>();
            // round stays 0 until the first prompt, which sets it to 1 and installs the hook. Each
            // RoundStart after that adds one.
            int round = 0;
            // The turn being filled. It stays set after its end event, so later events for the
            // same minion still reach it.
            Turn current = null;
            var battle = Play.Battle(encounter, (b, prompt) =>
            {
                if (round == 0)
                {
                    round = 1;
                    b.Context.EventHandler.OnAnyEvent += (evt, args) =>
                    {
                        if (evt == "MainGameFlow.RoundStart") round++;
                        // args[0] is the caster id and args[2] the target tile id. Only casts by
                        // the current turn's minion are recorded, and this check runs before the
                        // minion filter below.
                        if (evt == "Unit.OnUnitUseAbility" && args[0] is int caster && current?.Minion.Id == caster)
                            current.CastOn.AddRange(TileOf(b, (int)args[2]).Placeables.OfType<Unit>());
                        // Events whose first argument is not a minion's id stop here.
                        if (!(args.FirstOrDefault() is int id) || !(b.Context.NestObjects.FirstOrDefault(o => o.Id == id) is Minion m)) return;
                        // A repeated OnUnitTurn for the same minion before its first end counts
                        // toward TurnEvents. Any other minion OnUnitTurn starts a new Turn with
                        // From and To both set to its tile.
                        if (evt == "Unit.OnUnitTurn" && current?.Minion == m && current.EndEvents == 0) current.TurnEvents++;
                        else if (evt == "Unit.OnUnitTurn") turns.Add(current = new Turn { Minion = m, Round = round, From = m.Tile.Id, To = m.Tile.Id });
                        // Events for other minions leave the current turn alone.
                        if (current?.Minion != m) return;
                        // Only the first end event takes the snapshots; later ones just raise the
                        // count.
                        if (evt == "Unit.OnUnitTurnEnd" && current.EndEvents++ == 0)
                        {
                            current.To = m.Tile.Id;
                            current.Blocked = Generation.BattleSetup.Grid.Tiles.Cast<Tile>().Where(t => !t.HasFreeSpot).Select(t => t.Id).ToList();
                            (current.State, current.Path) = (m.TileStateAfterMovement, m.MovementPath);
                        }
                        if (evt == "Unit.OnUnitSleeping") current.Slept = true;
                        if (evt == "Unit.OnUnitStunned") current.Stunned = true;
                        if (evt == "Unit.OnUnitDeath") current.Died = true;
                    };
                }
                // The script receives the hook's round. Without a script, null is returned for
                // every prompt.
                return script?.Invoke(b, prompt, round);
            }, 1, seed);
            return (battle, turns);
        }

        private static Hero Acting(WaitForPlayerResponse prompt) =>
            prompt.Actions.OfType<ActivateUnitAbility>().Select(a => a.ability.Owner).OfType<Hero>().FirstOrDefault();

        /// <summary>
        /// Any NestObject with that id is cast to Tile, so the id must belong to a tile.
        /// </summary>
        private static Tile TileOf(Battle battle, int id) => (Tile)battle.Context.NestObjects.First(o => o.Id == id);

        /// <summary>
        /// Step distance between coordinates, from GetHamiltonianDistance.
        /// </summary>
        private static int Manhattan(Tile a, Tile b) => a.Coordinates.Value.GetHamiltonianDistance(b.Coordinates.Value);

        /// <summary>
        /// The Pathfinder's vector distance, used for range comparisons.
        /// </summary>
        private static double Vector(Tile a, Tile b) => Nest.Components.Grid.Pathfinder.GetVectorDistance(a, b);

        /// <summary>
        /// Matches on MinionId, not UniqueId, and searches only the enemy's units.
        /// </summary>
        private static Minion MinionNamed(Battle battle, string name) =>
            battle.Enemy.Units.OfType<Minion>().First(m => m.MinionId.Value == name);

        [Fact]
        public void ASleepingMinionSkipsItsTurnsUntilAHeroComesWithinItsThreatRange()
        {
            Minion spider = null;
            int approachedInRound = 0;
            List<string> firstOrder = null;
            var (battle, turns) = Run("Ambush", (b, prompt, round) =>
            {
                spider ??= MinionNamed(b, "Spider");
                // Captures the unit pool order as it stands at the first prompt.
                firstOrder ??= b.Flow.allUnitsPool.Select(u => u.UniqueId).ToList();
                var move = Play.Cast(prompt, "Move");
                // From round 2 on, and only once, a hero moves to the first offered tile within
                // vector distance 2 of the spider.
                if (round < 2 || approachedInRound > 0 || move == null) return null;
                var near = move.AvailableTargets.Cast<Tile>().FirstOrDefault(t => Vector(t, spider.Tile) <= 2);
                if (near == null) return null;
                approachedInRound = round;
                return (move, new object[] { near.Id });
            });

            // The fastest unit sleeps out of its spawn's ThreatRange 2, so it opens the order last.
            Assert.Equal("Spider", firstOrder.Last());
            // The approach can only happen from round 2, so at least one earlier spider turn is
            // checked.
            Assert.True(approachedInRound >= 2);
            var spiderTurns = turns.Where(t => t.Minion == spider).ToList();
            // Before the approach round, every spider turn slept, stayed put and cast nothing.
            Assert.All(spiderTurns.Where(t => t.Round < approachedInRound), t => { Assert.True(t.Slept); Assert.Equal(t.From, t.To); Assert.Empty(t.CastOn); });
            // In the approach round the spider woke and cast on a hero.
            var woken = spiderTurns.First(t => t.Round == approachedInRound);
            Assert.False(woken.Slept);
            Assert.NotEmpty(woken.CastOn);
            Assert.IsType<Hero>(woken.CastOn[0]);
        }
        [Fact]
        public void MinionsMoveTowardTheClosestHeroAndCastOnItWhenInReach()
        {
            // No script, so every prompt is left to Play.Battle.
            var (battle, turns) = Run("Skirmish");

            var goblin = turns.First(t => t.Minion.UniqueId == "Goblin");
            Assert.NotEqual(goblin.From, goblin.To);
            var hit = Assert.IsType<Hero>(Assert.Single(goblin.CastOn));
            // Stab reaches one straight step from the tile the goblin moved to.
            Assert.Equal(1, Manhattan(TileOf(battle, goblin.To), hit.Tile));

            // The warlord can reach no hero: it takes the heuristic move, within its 3 move points.
            var warlord = turns.First(t => t.Minion.UniqueId == "Warlord");
            Assert.Empty(warlord.CastOn);
            Assert.InRange(Manhattan(TileOf(battle, warlord.From), TileOf(battle, warlord.To)), 1, 3);
            // Hero start tiles. The warlord must end nearer to the closest of them than it
            // started.
            var heroTiles = new[] { (2, 1), (1, 0), (3, 0) }.Select(c => (Tile)Generation.BattleSetup.Grid.GetTileAt(c.Item1, c.Item2)).ToList();
            Assert.True(heroTiles.Min(h => Manhattan(TileOf(battle, warlord.To), h)) < heroTiles.Min(h => Manhattan(TileOf(battle, warlord.From), h)));
        }

        [Fact]
        public void AStunnedMinionLosesItsReactionsAndItsTurnWhileItsStatusesTick()
        {
            Minion spider = null;
            int reactionsAfterStun = -1;
            // Initial values that fail the asserts if the round-2 read never happens.
            bool stunnedAfterStun = true;
            var (battle, turns) = Run("Skirmish", (b, prompt, round) =>
            {
                spider ??= MinionNamed(b, "Spider");
                // Read once, at the first round-2 prompt.
                if (round == 2 && reactionsAfterStun < 0)
                {
                    reactionsAfterStun = spider.Reactions;
                    stunnedAfterStun = spider.IsStunned || spider.StatusEffects.Any(s => s.Name == "Stunned");
                }
                var intimidate = Play.Cast(prompt, "Intimidate");
                // In round 1, a hero with Intimidate casts it on the spider.
                if (round == 1 && intimidate != null) return (intimidate, new object[] { spider.Tile.Id });
                return null;
            });

            var spiderTurns = turns.Where(t => t.Minion == spider).ToList();
            // The spider's round-2 turn: stunned, unmoved, no cast, one end event.
            var stunned = spiderTurns.First(t => t.Round == 2);
            Assert.True(stunned.Stunned);
            Assert.Equal(stunned.From, stunned.To);
            Assert.Empty(stunned.CastOn);
            Assert.Equal(1, stunned.EndEvents);
            // The one-turn Stunned ticked away during the skipped turn; the reaction stays spent.
            Assert.False(stunnedAfterStun);
            Assert.Equal(0, reactionsAfterStun);
            // By round 3 the stun is gone and the spider casts again.
            var next = spiderTurns.First(t => t.Round == 3);
            Assert.False(next.Stunned);
            Assert.NotEmpty(next.CastOn);
        }

        [Fact]
        public void EachMinionTurnRaisesOneTurnEventAndEndsWithATurnEndEvent()
        {
            var (_, turns) = Run("Skirmish");

            Assert.True(turns.Count > 8);
            // No turn saw a second OnUnitTurn before ending.
            Assert.All(turns, t => Assert.Equal(1, t.TurnEvents));
            // A minion killed during its own turn (here by a reaction) ends it without the event.
            Assert.Contains(turns, t => t.Died && t.EndEvents == 0);
            // Every turn without a death ended at least once.
            Assert.All(turns.Where(t => !t.Died), t => Assert.True(t.EndEvents >= 1));
        }
        [Fact]
        public void SleepEndsWhenTheMinionIsHealedHurtMovedOrGivenAStatusAndReturnsOutOfRange()
        {
            Minion ogre = null;
            var checkedStart = false;
            var (_, turns) = Run("Skirmish", (b, prompt, round) =>
            {
                ogre ??= MinionNamed(b, "Ogre");
                var hero = Acting(prompt);
                // These checks run once, at the first prompt, and drive the ogre directly.
                if (!checkedStart)
                {
                    checkedStart = true;
                    // Ogre's SleepRange 2 keeps it asleep; the others have none set and wake at 10.
                    Assert.True(ogre.IsSleeping);
                    Assert.All(b.Enemy.Units.Where(u => u != ogre), u => Assert.False(u.IsSleeping));
                    Assert.Same(ogre, b.Flow.allUnitsPool.Last());

                    // Even healing by 0 wakes it. DetermineHeroProximity then puts it back to
                    // sleep, since no hero is within its SleepRange.
                    ogre.RestoreHealth(0, hero);
                    Assert.False(ogre.IsSleeping);
                    ogre.DetermineHeroProximity();
                    Assert.True(ogre.IsSleeping);
                    ogre.ReceiveDamage(1, hero, false);
                    Assert.False(ogre.IsSleeping);
                    // The ogre is put back to sleep first, so that the teleport one tile down is
                    // what wakes it.
                    ogre.DetermineHeroProximity();
                    ogre.TeleportTo((Tile)ogre.Tile.Bottom);
                    Assert.False(ogre.IsSleeping);
                    ogre.DetermineHeroProximity();
                    Assert.True(ogre.IsSleeping);
                }
                var intimidate = Play.Cast(prompt, "Intimidate");
                // In round 2, a hero casts Intimidate on the ogre.
                if (round == 2 && intimidate != null) return (intimidate, new object[] { ogre.Tile.Id });
                return null;
            });

            // Round 1 it slept; given Stunned, it woke but lost round 2; round 3 it plays.
            var ogreTurns = turns.Where(t => t.Minion == ogre).ToList();
            Assert.True(ogreTurns[0].Slept);
            Assert.True(ogreTurns[1].Stunned && !ogreTurns[1].Slept);
            Assert.False(ogreTurns[2].Slept || ogreTurns[2].Stunned);
            // In round 3 the ogre moved.
            Assert.NotEqual(ogreTurns[2].From, ogreTurns[2].To);
        }

        [Fact]
        public void TheClosestLivingHeroIsThePrimaryTargetAndTheMoveIsRecorded()
        {
            Minion warlord = null;
            Hero killed = null;
            var (battle, turns) = Run("Skirmish", (b, prompt, round) =>
            {
                warlord ??= MinionNamed(b, "Warlord");
                // The selector is built fresh at each prompt for the warlord.
                var target = new MinionBehaviour.TargetSelectors.ClosestTarget(warlord).GetPrimaryTarget();
                // Once, when the closest hero is not the acting one, that hero is killed with the
                // warlord as the source and the selector is asked again.
                if (killed == null && target != Acting(prompt))
                {
                    // The closest hero falls: the next closest living one is targeted.
                    (killed = (Hero)target).ReceiveDamage(999, warlord, false);
                    target = new MinionBehaviour.TargetSelectors.ClosestTarget(warlord).GetPrimaryTarget();
                    Assert.NotSame(killed, target);
                }
                var living = b.Local.HeroesAlive;
                Assert.Contains(target, living);
                // The target is at the least vector distance among the living heroes; ties are
                // allowed.
                Assert.Equal(living.Min(h => Vector(h.Tile, warlord.Tile)), Vector(target.Tile, warlord.Tile));
                return null;
            });
            Assert.NotNull(killed);

            // After its first move the goblin keeps the path walked and the tiles then blocked,
            // its own left out, for line abilities.
            var first = turns.First(t => t.Minion.UniqueId == "Goblin");
            // The path runs from the start tile to the end tile.
            Assert.Equal((first.From, first.To), (first.Path.First(), first.Path.Last()));
            Assert.InRange(first.Path.Count, 2, 4);
            // Zip pairs each step with the one before it, and every pair must be one step apart.
            Assert.All(first.Path.Skip(1).Zip(first.Path), p => Assert.Equal(1, Manhattan(TileOf(battle, p.First), TileOf(battle, p.Second))));
            // TileStateAfterMovement must equal the tiles blocked at the turn end, minus the
            // goblin's own tile.
            Assert.Equal(first.Blocked.Where(id => id != first.To).OrderBy(i => i), first.State.OrderBy(i => i));
        }
    }
}
