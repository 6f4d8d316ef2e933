/*
 * Runs whole battles through Play.Battle, each with a script that receives the battle and every
 * player prompt and returns an action with its parameters, or null. What a script sees or does
 * mid-battle is caught in local variables and asserted after Play.Battle returns. The scripts
 * cover turn order, spawns, win rules, escape objectives, loot and the stats handed to the
 * overworld. Units are mostly killed directly with overkill damage rather than through abilities,
 * and tiles are read through BattleSetup.Grid. Two tests build a Context by hand and drive
 * MainGameFlow with FlowRunner, so they control the players in the context or reuse a finished
 * battle's overworld.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Flows;
using UntamedTactics.Domain;
using UntamedTactics.Example;
using UntamedTactics.Generation;
using UntamedTactics.PlayerActions;
using Xunit;
using Tile = UntamedTactics.Domain.Tile;

namespace UntamedTactics.Tests
{
    public class BattleFlowTests
    {
        /// <summary>
        /// Shared empty parameter array for actions that take no arguments, such as UnitEscape.
        /// </summary>
        private static readonly object[] None = new object[0];

        /// <summary>
        /// Records every event from the first prompt on, then hands the prompt to the script.
        /// </summary>
        private static Play.Script Logged(List<string> log, Play.Script script)
        {
            // Set on the first call, because the battle's event handler is only reached through a
            // prompt; events fired before the first prompt never enter the log.
            var hooked = false;
            return (b, p) =>
            {
                // Each event becomes one string of its name and comma-joined arguments: an event
                // Unit.OnUnitTurn with argument 7 becomes Unit.OnUnitTurn(7). Subscribing again on
                // later prompts would record every event more than once.
                if (!hooked) b.Context.EventHandler.OnAnyEvent += (e, a) => log.Add($"{e}({string.Join(",", a)})");
                hooked = true;
                // With a null script the wrapper only logs and answers every prompt with null.
                return script?.Invoke(b, p);
            };
        }

        /// <summary>
        /// The hero the prompt is for, taken as the owner of its first ActivateUnitAbility; null
        /// when the prompt offers none or that owner is not a Hero.
        /// </summary>
        private static Hero Acting(WaitForPlayerResponse p) => p.Actions.OfType<ActivateUnitAbility>().FirstOrDefault()?.ability.Owner as Hero;
        private static List<Minion> Enemies(Battle b) => b.Enemy.MinionsAlive;
        /// <summary>
        /// Casts the engine tile to the game's Tile; null when no tile sits at those coordinates.
        /// </summary>
        private static Tile At(int x, int y) => (Tile)BattleSetup.Grid.GetTileAt(x, y);
        /// <summary>
        /// 999 damage credited to the first living local hero, far above any health these tests
        /// read (at most 48); First throws if the local side has no living hero.
        /// </summary>
        private static void Kill(Battle b, Unit u) => u.ReceiveDamage(999, b.Local.HeroesAlive.First(), false);

        /// <summary>
        /// Escapes where offered, uses the named interactable, else moves onto an open escape tile.
        /// </summary>
        private static Play.Script Escaper(string target, Action<Battle, WaitForPlayerResponse> check = null) => (b, p) =>
        {
            // The check sees every prompt before a choice is made, including prompts that end up
            // answered with null.
            check?.Invoke(b, p);
            var escape = p.Actions.OfType<UnitEscape>().FirstOrDefault();
            // Escape is tried first, so a hero standing on an open escape tile leaves rather than
            // doing anything else.
            if (escape != null) return (escape, None);
            // Pairs each InteractAction with its first target whose InteractableId equals target;
            // the first pair that found one is used, and when none did, the default tuple leaves t
            // null.
            var use = p.Actions.OfType<InteractAction>().Select(a => (a, t: a.AvailableTargets.OfType<Interactable>().FirstOrDefault(i => i.InteractableId.Value == target))).FirstOrDefault(x => x.t != null);
            if (use.t != null) return (use.a, new object[] { use.t.Id });
            var move = Play.Cast(p, "Move");
            var tile = move?.AvailableTargets.OfType<Tile>().FirstOrDefault(t => t.IsObjectiveRelevant);
            // Moves only when the acting hero is not already on an objective tile, so a hero there
            // keeps its spot until escape is offered; otherwise the prompt gets null.
            return tile != null && !Acting(p).Tile.IsObjectiveRelevant ? (move, new object[] { tile.Id }) : null;
        };

        /// <summary>
        /// Records the opening turn order, summons a wolf on the first prompt that offers Summon
        /// Wolf, then reads the logged rounds: the wolf takes the last turn of its first round, and
        /// the next round holds one turn for each of the seven opening units plus the wolf.
        /// </summary>
        [Fact]
        public void UnitsActByInitiativeOnceARoundAndSummonsJoinAtTheEnd()
        {
            var log = new List<string>();
            List<string> opening = null;
            List<int> heroes = null;
            Unit wolf = null;
            var battle = Play.Battle("Skirmish", Logged(log, (b, p) =>
            {
                // Captured once, at the first prompt, before the summon adds to the pool.
                opening ??= b.Flow.allUnitsPool.Select(u => u.UniqueId).ToList();
                heroes ??= b.Local.HeroesAlive.Select(h => h.Id).ToList();
                var summon = Play.Cast(p, "Summon Wolf");
                if (wolf != null || summon == null) return null;
                var before = b.Local.Units.ToList();
                // Runs the summon outside the flow and advances it by one step only; the wolf must
                // exist after that step, or Single below throws.
                summon.Use(summon.AvailableTargets[0].Id).MoveNext();
                // The wolf is the one local unit that was not there before the step.
                wolf = b.Local.Units.Except(before).Single();
                return null;
            }));

            // Speed 6, 5, 4, 3, then the two speed-2 minions by id, the sleeping Ogre last.
            Assert.Equal(new[] { "Spider", "Knight", "Mage", "Cleric", "Warlord", "Goblin", "Ogre" }, opening);
            Assert.NotNull(wolf);
            // Splitting the space-joined log on the round-end marker gives one chunk per round;
            // the first chunk runs from the first prompt to the first round end.
            var rounds = string.Join(" ", log).Split("MainGameFlow.RoundEnd()");
            // Distinct counts a unit once per round, however many turn events it fires.
            var turns = rounds.Select(r => r.Split(' ').Where(e => e.StartsWith("Unit.OnUnitTurn(")).Distinct().ToList()).ToList();
            // The wolf's turn is the last turn start before the first round end, so a summon joins
            // at the end of the round it appears in.
            Assert.Equal($"Unit.OnUnitTurn({wolf.Id})", turns[0].Last());
            Assert.Contains("MainGameFlow.RoundStart()", rounds[1]);
            // Every unit alive at a round's start acts once in it, the wolf among them.
            Assert.True(turns.Count > 2);
            // Eight is the seven units of the opening order plus the wolf.
            Assert.Equal(8, turns[1].Count);
            // Every counted turn start needs at least one turn-end event.
            Assert.True(log.Count(e => e.StartsWith("Unit.OnUnitTurnEnd(")) >= turns.Sum(t => t.Count));
            // Each hero's turn ends with the event, the Mage's too, though it has no passives.
            Assert.All(heroes, h => Assert.Contains($"Unit.OnUnitTurnEnd({h})", log));
            // The script itself never kills an enemy, and the run ends with the local player dead.
            Assert.False(battle.Local.IsAlive);
        }

        /// <summary>
        /// A context with a single player makes the flow stop before any unit is created or any
        /// stats reach the overworld.
        /// </summary>
        [Fact]
        public void FewerThanTwoPlayersEndTheFlowWithAMessage()
        {
            var battle = Battle.Create("Skirmish");
            var context = new Context();
            // Only one player is created in this context.
            new Player(context, "Alone");
            var output = new StringWriter();
            var console = Console.Out;
            // Standard output is captured because the message is expected there; Logger.LogError
            // writes to standard error instead.
            Console.SetOut(output);
            // Restoring Console.Out in finally keeps later output visible even if Run throws.
            try { FlowRunner.Run(new MainGameFlow(context, battle, battle.Data, battle.Overworld, battle.Encounter), context, Play.Default); }
            finally { Console.SetOut(console); }

            Assert.Contains("Game requires at least two players", output.ToString());
            Assert.Empty(context.NestObjects.OfType<Unit>());
            Assert.Empty(battle.Overworld.ReceivedBattleStats);
        }

        /// <summary>
        /// Last Stand starts with one enemy Goblin and a player-side Wolf; after the first round
        /// end a second enemy stands on (4, 4), awake, and takes a turn.
        /// </summary>
        [Fact]
        public void ADelayedSpawnAppearsAwakeAndActsWhileAFriendlySpawnFightsForThePlayer()
        {
            var log = new List<string>();
            Minion late = null;
            Unit wolf = null;
            Play.Battle("Last Stand", Logged(log, (b, p) =>
            {
                // Until the log holds a round end, the Goblin must be the only enemy and the wolf
                // is picked up from the local units. After that, the enemy on (4, 4) is captured
                // once as the late spawn.
                if (!log.Contains("MainGameFlow.RoundEnd()"))
                {
                    Assert.Equal(new[] { "Goblin" }, Enemies(b).Select(m => m.UniqueId));
                    wolf ??= b.Local.Units.Single(u => u.UniqueId == "Wolf");
                }
                else late ??= Enemies(b).FirstOrDefault(m => m.Tile == At(4, 4));
                return null;
            }));

            Assert.NotNull(late);
            Assert.False(late.IsSleeping);
            // The late minion's turn start must fall between the first logged round start and the
            // round end after it.
            var round2 = log.SkipWhile(e => e != "MainGameFlow.RoundStart()").ToList();
            Assert.Contains($"Unit.OnUnitTurn({late.Id})", round2.TakeWhile(e => e != "MainGameFlow.RoundEnd()"));
            // The wolf, the player's, hits the enemy.
            Assert.Contains(log, e => e.StartsWith("Placeable.OnUnitHealthUpdate(") && e.Split(',')[4] == wolf.Id.ToString());
        }

        [Fact]
        public void ADelayedSpawnTakesAFreeNeighbourOrNoTileAtAll()
        {
            // With 1, a boulder fills (4, 4); with 4, boulders also fill (3, 4), (4, 3) and (3,
            // 3).
            foreach (var blocked in new[] { 1, 4 })
            {
                var spawns = new List<Unit>();
                Tile spawnedOn = null;
                // The boulders and the spawn listener are set up on the first prompt only.
                var hooked = false;
                Play.Battle("Last Stand", (b, p) =>
                {
                    // The tile of the first recorded spawn, read at the first prompt after that
                    // spawn.
                    spawnedOn ??= spawns.FirstOrDefault()?.Tile;
                    if (hooked) return null;
                    hooked = true;
                    var boulder = b.Data.GetDefaultObstacle("Boulder");
                    // Obstacles are generated on the chosen tiles straight from the data's
                    // Boulder, outside the flow.
                    new[] { At(4, 4), At(3, 4), At(4, 3), At(3, 3) }.Take(blocked).ToList().ForEach(t => ObjectFactory.GenerateObstacle(boulder, t));
                    b.Context.EventHandler.OnAnyEvent += (e, a) =>
                    {
                        // Event arguments are objects, so the spawned unit's id is converted
                        // before the lookup; only spawns after the first prompt are recorded.
                        if (e == "Unit.OnSpawn") spawns.Add(b.Context.NestObjects.OfType<Unit>().First(u => u.Id == Convert.ToInt32(a[0])));
                    };
                    return null;
                });

                // With only (4, 4) blocked, the late unit lands on one of that tile's neighbours,
                // diagonals included, and exactly one spawn happens; with all four blocked, none
                // does.
                if (blocked == 1) Assert.Contains(At(4, 4), spawnedOn.AllNeighbours);
                Assert.Equal(blocked == 1 ? 1 : 0, spawns.Count);
            }
        }

        /// <summary>
        /// In Skirmish the Warlord is the only objective-relevant and elite enemy, and a second
        /// Warlord made mid-battle must die too before the battle is won. In Hold the Line a
        /// non-elite Warlord target wins on its own death, not on a Goblin's.
        /// </summary>
        [Fact]
        public void KillingEveryCopyOfTheEliteTargetWins()
        {
            Minion copy = null;
            var won = new List<bool>();
            var battle = Play.Battle("Skirmish", (b, p) =>
            {
                // The original Warlord among the living enemies; it is null once that Warlord has
                // died, and the later branches do not use it.
                var target = Enemies(b).FirstOrDefault(m => m.UniqueId == "Warlord" && m != copy);
                if (copy == null)
                {
                    Assert.True(target.IsObjectiveRelevant.Value);
                    Assert.True(target.Elite);
                    Assert.All(Enemies(b).Where(m => m != target), m => Assert.False(m.IsObjectiveRelevant.Value || m.Elite));
                    // The copy comes from the default Warlord data, placed at (0, 5) on the enemy
                    // side.
                    copy = (Minion)ObjectFactory.GenerateUnit(b.Data.GetDefaultUnit("Warlord"), At(0, 5), b.Context, b.Enemy.Actor);
                    // Killing the original while the copy lives must not yet win.
                    Kill(b, target);
                }
                else if (!copy.IsAlive) return null;
                else Kill(b, copy);
                // won gets false after the original's death and true after the copy's; once the
                // copy is dead the script returns before recording, keeping won at two entries.
                won.Add(b.Local.Won);
                return null;
            });

            Assert.Equal(new[] { false, true }, won);
            Assert.True(battle.Local.Won);

            var hold = Play.Battle("Hold the Line", (b, p) =>
            {
                // Prompts after the win do nothing.
                if (b.Local.Won) return null;
                var target = Enemies(b).First(m => m.UniqueId == "Warlord");
                Assert.True(target.IsObjectiveRelevant.Value);
                Assert.False(target.Elite);
                Kill(b, Enemies(b).First(m => m.UniqueId == "Goblin"));
                // A dead Goblin alone does not win Hold the Line.
                Assert.False(b.Local.Won);
                Kill(b, target);
                return null;
            });
            Assert.True(hold.Local.Won);
        }

        [Fact]
        public void SurviveIsWonAtTheTargetNumberOfKills()
        {
            var kills = new List<(int, bool)>();
            var battle = Play.Battle("Last Stand", (b, p) =>
            {
                // The lone goblin waits for the late one: a side with no unit left ends the battle.
                if (Enemies(b).Count > 1 || kills.Count == 1)
                {
                    Kill(b, Enemies(b)[0]);
                    // enemiesDefeatedTotal is read right after each kill: 1 leaves the battle open
                    // and 2 wins it.
                    kills.Add((b.Local.enemiesDefeatedTotal, b.Local.Won));
                }
                return null;
            });

            Assert.Equal(new[] { (1, false), (2, true) }, kills);
            Assert.True(battle.Local.Won);
        }

        /// <summary>
        /// Breakout offers escape exactly when the acting hero stands on one of its two objective
        /// tiles; two escapes win and two deaths lose.
        /// </summary>
        [Fact]
        public void EscapeIsWonByTwoEscapesAndLostByTwoDeaths()
        {
            var offered = new List<bool>();
            var battle = Play.Battle("Breakout", Escaper(null, (b, p) =>
            {
                // For each prompt with an acting hero, records whether an escape offer matches
                // standing on an objective tile; every entry must be true.
                if (Acting(p) != null) offered.Add(p.Actions.OfType<UnitEscape>().Any() == Acting(p).Tile.IsObjectiveRelevant);
            }));

            Assert.Equal(2, BattleSetup.Grid.Tiles.Cast<Tile>().Count(t => t.IsObjectiveRelevant));
            Assert.All(offered, Assert.True);
            Assert.True(battle.Local.Won);
            // After the win, one hero is left in HeroesAlive.
            Assert.Single(battle.Local.HeroesAlive);

            var lost = Play.Battle("Breakout", (b, p) =>
            {
                // Every prompt hits the first two living heroes with 999 damage credited to the
                // first enemy; the battle is lost after those two deaths, and one hero remains
                // alive.
                b.Local.HeroesAlive.Take(2).ToList().ForEach(h => h.ReceiveDamage(999, Enemies(b)[0], false));
                return null;
            });
            Assert.False(lost.Local.IsAlive);
            Assert.Single(lost.Local.HeroesAlive);
        }

        /// <summary>
        /// In Rescue no escape is offered while the Prisoner interactable exists, the battle is not
        /// won along the way, and it is won once no hero is left on the field.
        /// </summary>
        [Fact]
        public void RescueLetsHeroesOutOnceThePrisonerIsFreedAndTheLastOneOutWins()
        {
            var freed = false;
            var wonEarly = false;
            var battle = Play.Battle("Rescue", Escaper("Prisoner", (b, p) =>
            {
                // freed stays true once no Prisoner interactable is left in the context.
                freed |= !b.Context.NestObjects.OfType<Interactable>().Any(i => i.InteractableId.Value == "Prisoner");
                // An escape offer before the prisoner is freed fails here.
                Assert.True(freed || !p.Actions.OfType<UnitEscape>().Any());
                wonEarly |= b.Local.Won;
            }));

            Assert.True(freed);
            Assert.False(wonEarly);
            Assert.True(battle.Local.Won);
            // No hero remains in HeroesAlive, and the battle still counts as won.
            Assert.Empty(battle.Local.HeroesAlive);
        }

        [Fact]
        public void PullingTheLeverOpensTheEscapeTilesAndTwoEscapesWin()
        {
            var closed = new List<bool>();
            // Each prompt records whether the grid has no objective tile at all; the first prompt
            // must find none, and the last must find some after the lever was used.
            var battle = Play.Battle("Lever Heist", Escaper("Lever", (b, p) =>
                closed.Add(!BattleSetup.Grid.Tiles.Cast<Tile>().Any(t => t.IsObjectiveRelevant))));

            Assert.True(closed.First());
            Assert.False(closed.Last());
            Assert.True(battle.Local.Won);
            Assert.Single(battle.Local.HeroesAlive);
        }

        /// <summary>
        /// Last Stand is won with a loot pick, a parley and a potion. The mage keeps the potion in
        /// the party, one stats entry reaches the overworld, looting follows the fight's end, and a
        /// second battle on the same overworld hears the upgrades and artefacts.
        /// </summary>
        [Fact]
        public void AWonBattleHandsOutTheChestsKeepsTheItemsAndReportsTheStats()
        {
            var log = new List<string>();
            Hero mage = null;
            var battle = Play.Battle("Last Stand", Logged(log, (b, p) =>
            {
                // Answers come in order: loot, then parley, then the potion, then direct kills.
                var loot = p.Actions.OfType<LootItemAction>().FirstOrDefault();
                // Loot goes to the mage by its OverworldId, with 0 as the second parameter;
                // earlier prompts have already set mage.
                if (loot != null) return (loot, new object[] { mage.OverworldId, 0 });
                var parley = p.Actions.OfType<ParleyAction>().FirstOrDefault();
                // Parley targets the first offered target with Intimidate and 1; the stats later
                // count one parley use.
                if (parley != null) return (parley, new object[] { parley.AvailableTargets[0].Id, "Intimidate", 1 });
                mage ??= b.Local.HeroesAlive.First(h => h.UniqueId == "Mage");
                var potion = Play.Cast(p, "Drink Potion");
                if (potion != null) return (potion, new object[] { potion.AvailableTargets[0].Id });
                // The meter is filled only while no parley has been used.
                if (b.Local.ParleyUses == 0) b.Local.AddParleyMeterFill(15);
                // The first goblin falls where its chest stays; the late one ends the battle.
                if (Enemies(b).Count > 1 || b.Local.enemiesDefeatedTotal == 1) Kill(b, Enemies(b)[0]);
                return null;
            }));

            Assert.True(battle.Local.Won);
            var heroes = battle.CurrentSession.Party.Heroes;
            // Only the mage in the party holds a Healing Potion; the knight has none.
            Assert.Contains(heroes.First(h => h.Name == "Mage").Items, i => i.Name == "Healing Potion");
            Assert.DoesNotContain(heroes.First(h => h.Name == "Knight").Items, i => i.Name == "Healing Potion");
            var stats = Assert.Single(battle.Overworld.ReceivedBattleStats);
            Assert.Equal("Last Stand", stats.EncounterName);
            Assert.Equal(1, stats.ParleyUses);
            Assert.Equal(0, stats.HeroSwitches);
            // AbilityCasts holds pairs of ability name and count, so one potion drink gives (Drink
            // Potion, 1).
            Assert.Contains(Tuple.Create("Drink Potion", 1), stats.AbilityCasts);
            Assert.True(stats.Duration > 0);
            var end = log.SkipWhile(e => e != "MainGameFlow.FightEnd()").ToList();
            // Looting starts right after the fight ends.
            Assert.Equal(new[] { "MainGameFlow.FightEnd()", "Player.LootingStart()" }, end.Take(2));
            // The last event is the battle end, carrying True for a won battle.
            Assert.Equal("MainGameFlow.BattleEnd(True)", log.Last());

            // A later battle on the same overworld hears the upgrades and artefacts once; the ended one no more.
            var next = new Context();
            // Two players are created in the new context, unlike the one-player case that stops
            // the flow.
            new Player(next, "You");
            new Player(next, "Enemy");
            var heard = new List<string>();
            next.EventHandler.OnAnyEvent += (e, a) => { if (e.StartsWith("Player.OnPlayerReceive")) heard.Add(e); };
            FlowRunner.Run(new MainGameFlow(next, battle, battle.Data, battle.Overworld, battle.Encounter), next, p =>
            {
                // Upgrades and artefacts are granted on the shared overworld at every prompt until
                // a receive event has been heard; after that, Play.Default plays on.
                if (!heard.Any()) { battle.Overworld.OnGainUpgrades(1, 1); battle.Overworld.OnGainArtefacts(1, 1); }
                return Play.Default(p);
            });
            // Upgrades are heard first, then artefacts.
            Assert.Equal(new[] { "Player.OnPlayerReceiveUpgrades", "Player.OnPlayerReceiveArtefacts" }, heard.Take(2));
            // The first battle's log is read again after the second run and still ends with its
            // own battle end.
            Assert.Equal("MainGameFlow.BattleEnd(True)", log.Last());
            // Each finished battle adds one stats entry to the overworld.
            Assert.Equal(2, battle.Overworld.ReceivedBattleStats.Count);
        }
    }
}
