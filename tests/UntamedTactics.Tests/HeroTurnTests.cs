/*
 * Drives whole battles through the game's main flow with a scripted answerer and checks what each
 * hero ability offers and does. Run feeds the battle's prompts to an ordered list of steps, one
 * step per matching prompt, and fails if the battle finishes before every step has answered. Steps
 * either cast an ability on a tile given as 10x + y, or run assertions and return null to end the
 * turn. Some steps first change unit values, such as dodge, crit chance or reactions, so that a
 * random roll gives a fixed result. Event recorders are attached from inside the first step, once
 * the battle exists.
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
    /// <summary>
    /// The hero's turn, run through MainGameFlow on Skirmish with seed 7: Knight on (2,1), Mage
    /// on (1,0), Cleric on (3,0); Goblin (2,3), Spider (3,3), Warlord (3,4), Ogre (5,5) asleep.
    /// Tiles are named by 10x + y.
    /// </summary>
    public class HeroTurnTests
    {
        /// <summary>
        /// A step returns the chosen action with its arguments, or null to decline the prompt.
        /// </summary>
        private delegate (PlayerAction, object[])? Step(Battle b, WaitForPlayerResponse p);

        /// <summary>
        /// Each step answers the next prompt of its hero; other heroes' prompts end their turn. A
        /// step answering null ends that hero's turn.
        /// </summary>
        private static Battle Run(string encounter, params (string hero, Step step)[] steps)
        {
            // Counts the steps answered so far, so each step is used exactly once and in order.
            var i = 0;
            // A prompt goes to the next step when that step's name matches the acting hero or
            // names an action the prompt offers, such as "LootGem", which no hero owns.
            var battle = Play.Battle(encounter, (b, p) =>
                i < steps.Length && (Acting(p)?.HeroId.Value == steps[i].hero || p.Actions.Any(a => a.Name == steps[i].hero)) ? steps[i++].step(b, p) : null);
            // Fails if the battle ended while steps were still waiting, for example because a hero
            // died early or an earlier step was never reached.
            Assert.Equal(steps.Length, i);
            return battle;
        }

        /// <summary>
        /// Subscribes when the wrapped step first runs, because the battle object exists only from
        /// the first prompt. Events raised before that prompt are not recorded.
        /// </summary>
        private static Step Listen(List<(string evt, object[] args)> events, Step step) => (b, p) =>
        {
            b.Context.EventHandler.OnAnyEvent += (evt, a) => events.Add((evt, a));
            return step(b, p);
        };

        /// <summary>
        /// The actor is the owner of the first unit ability on offer. It is null when the prompt
        /// offers no unit ability, for example a loot choice.
        /// </summary>
        private static Hero Acting(WaitForPlayerResponse p) => p.Actions.OfType<ActivateUnitAbility>().FirstOrDefault()?.ability.Owner as Hero;

        /// <summary>
        /// The before hook runs ahead of the lookup, so values it sets, such as 100 dodge, are in
        /// place for the cast. The argument passed is the target tile's id.
        /// </summary>
        private static Step Cast(string ability, int xy, Action<Battle> before = null) => (b, p) =>
        {
            before?.Invoke(b);
            var a = Play.Cast(p, ability);
            // An ability the prompt does not offer fails the test here, instead of passing null
            // into the flow.
            Assert.NotNull(a);
            return (a, new object[] { T(b, xy).Id });
        };

        /// <summary>
        /// Returning null after the assertions ends the current hero's turn.
        /// </summary>
        private static Step Check(Action<Battle, WaitForPlayerResponse> check) => (b, p) => { check(b, p); return null; };

        /// <summary>
        /// Dead units are skipped, and First throws when no living unit has the name.
        /// </summary>
        private static Unit U(Battle b, string name) => b.Context.NestObjects.OfType<Unit>().First(u => u.IsAlive && u.UniqueId == name);
        private static Hero H(Battle b, string name) => (Hero)U(b, name);
        private static Tile T(Battle b, int xy) => b.Context.NestObjects.OfType<Tile>().First(t => XY(t) == xy);
        /// <summary>
        /// For example, (2,1) gives 21 and (0,2) gives 2, which the tests write as 02.
        /// </summary>
        private static int XY(Tile t) => 10 * t.Coordinates.Value.X + t.Coordinates.Value.Y;
        private static int At(Unit u) => XY(u.Tile);
        /// <summary>
        /// Returns null when the ability is not offered and an empty array when it is offered with
        /// no targets. Both lists are sorted, so comparisons ignore the order of the targets.
        /// </summary>
        private static int[] Targets(WaitForPlayerResponse p, string ability) => Play.Cast(p, ability)?.AvailableTargets.Select(t => XY((Tile)t)).OrderBy(x => x).ToArray();
        private static int[] Ids(params int[] xy) => xy.OrderBy(x => x).ToArray();

        [Fact]
        public void MoveOffersReachableFreeTilesAndSpendsMovePoints()
        {
            ActivateUnitAbility oldMove = null;
            var moves = new List<List<int>>();
            Run("Skirmish",
                ("Knight", (b, p) =>
                {
                    // The Knight on 21 is offered only free tiles. Occupied tiles such as 10, 30
                    // and 23 are left out.
                    Assert.Equal(Ids(20, 40, 11, 31, 41, 51, 02, 12, 22, 32, 42, 13), Targets(p, "Move"));
                    // Records the tile path of every move that starts from here on.
                    b.Context.EventHandler.Subscribe<Placeable.OnUnitStartMove>((u, tiles) => moves.Add(tiles));
                    return Cast("Move", 22)(b, p);
                }),
                ("Knight", Check((b, p) =>
                {
                    // The path lists the starting tile 21 and then 22, as tile ids.
                    Assert.Equal(new List<int> { T(b, 21).Id, T(b, 22).Id }, moves.Single());
                    Assert.Equal(22, At(H(b, "Knight")));
                    Assert.Equal(2, H(b, "Knight").MovePointsRemaining);
                    // After the move the reachable set shrinks and is now centred on 22, using the
                    // points left.
                    Assert.Equal(Ids(20, 11, 21, 31, 02, 12, 32, 42, 13), Targets(p, "Move"));
                })),
                ("Mage", (b, p) =>
                {
                    // Keeps the Move action from this prompt so it can be replayed after the wall
                    // blocks 00.
                    oldMove = Play.Cast(p, "Move");
                    return Cast("Stone Wall", 00)(b, p);
                }),
                // The Mage's earlier move to 00 is refused: a boulder stands there now.
                ("Mage", (b, p) => (oldMove, new object[] { T(b, 00).Id })),
                ("Mage", Check((b, p) =>
                {
                    // The refused move leaves the Mage on its starting tile.
                    Assert.Equal(10, At(H(b, "Mage")));
                    // The refused move spends no move points.
                    Assert.Equal(3, H(b, "Mage").MovePointsRemaining);
                    Assert.DoesNotContain(00, Targets(p, "Move"));
                })));
        }
    
        [Fact]
        public void EachPatternOffersItsTargets()
        {
            Run("Skirmish",
                ("Knight", Check((b, p) =>
                {
                    Assert.Equal(Ids(23, 33), Targets(p, "Hook"));
                    // Assert.Empty throws on null, so Slash must still be offered even though no
                    // tile is a valid target.
                    Assert.Empty(Targets(p, "Slash"));
                    Assert.Equal(Ids(10, 30, 03, 23, 33), Targets(p, "Switcheroo"));
                    Assert.Equal(Ids(21), Targets(p, "Drink Potion"));
                    Assert.Equal(Targets(p, "Move"), Targets(p, "Charge"));
                    // Arcane Lance starts with a cooldown of 1, so it can be cast only in the next
                    // round, as the later steps do.
                    Assert.Equal(1, H(b, "Mage").Abilities.First(a => a.StaticId == "Arcane Lance").CurrentCooldown);
                })),
                ("Mage", Check((b, p) =>
                {
                    Assert.Equal(Ids(00, 01, 11, 12, 13, 20, 30, 21), Targets(p, "Lightning Bolt"));
                    Assert.Equal(Ids(00, 01, 11, 12, 13, 14, 20, 30, 21), Targets(p, "Arcane Lance"));
                    Assert.Equal(Ids(00, 20, 40, 11, 31, 02, 12, 22, 32, 13), Targets(p, "Blink"));
                })),
                ("Cleric", Check((b, p) => Assert.Equal(Ids(10, 30, 21), Targets(p, "Mend")))),
                // Next round the lance from 12 stops east at the Goblin on 22, clear of the Spider on 33.
                ("Mage", Cast("Move", 12)),
                ("Mage", Cast("Arcane Lance", 22)),
                ("Mage", Check((b, p) =>
                {
                    // Only the Goblin is hurt by the lance. The Spider stays at 13 health.
                    Assert.True(U(b, "Goblin").Health < 6);
                    Assert.Equal(13, U(b, "Spider").Health);
                })));
        }

        [Fact]
        public void DamageFollowsTypeResistanceCritAndDodge()
        {
            var events = new List<(string evt, object[] args)>();
            Run("Skirmish",
                ("Knight", Listen(events, Cast("Move", 22))),
                ("Knight", Cast("Venom Strike", 23, b => U(b, "Goblin").UpdateValue("Dodge", 100))),
                ("Knight", Check((b, p) =>
                {
                    // Exactly one dodge is recorded. The Goblin still loses health and is
                    // poisoned, so a dodge does not cancel the whole strike.
                    Assert.Single(events, e => e.evt == "Unit.OnUnitDodged");
                    Assert.True(U(b, "Goblin").Health < 13);
                    Assert.Contains(U(b, "Goblin").StatusEffects, s => s.Name == "Poison");
                    // The dodge does not count as a miss for the local side.
                    Assert.False(b.Local.HasMissedRecently);
                })),
                ("Mage", Cast("Fireball", 33, b =>
                {
                    // Resets the Goblin's dodge to 0 and raises the Mage's crit chance to 100, so
                    // the fireball hits without a dodge and every hit rolls a crit.
                    U(b, "Goblin").UpdateValue("Dodge", 0);
                    H(b, "Mage").UpdateValue("CritChance", 100);
                })),
                ("Mage", Check((b, p) =>
                {
                    // The Spider is weak to elemental damage and dies; the Goblin lives.
                    Assert.DoesNotContain(b.Context.NestObjects.OfType<Unit>(), u => u.IsAlive && u.UniqueId == "Spider");
                    // Picks the health updates whose sixth argument is the elemental damage type.
                    var hits = events.Where(e => e.evt == "Placeable.OnUnitHealthUpdate" && (int)e.args[5] == (int)DamageType.Elemental).ToList();
                    Assert.Equal(3, hits.Count);
                    // The seventh argument of each of the three elemental hits must be true,
                    // matching the forced crit chance.
                    Assert.All(hits, e => Assert.True((bool)e.args[6]));
                })));
        }

        [Fact]
        public void PushCollidesOrHitsTheEdgeForSevenPureAndPullStopsShort()
        {
            var events = new List<(string evt, object[] args)>();
            int warlord = 0, ogre = 0;
            Run("Skirmish",
                ("Knight", Listen(events, Cast("Switcheroo", 23))),
                ("Knight", Cast("Shield Bash", 34, b => warlord = U(b, "Warlord").Health)),
                ("Knight", Check((b, p) =>
                {
                    Assert.Equal(23, At(H(b, "Knight")));
                    Assert.Equal(21, At(U(b, "Goblin")));
                    // Pushed top-right onto 45, then off the map's top edge.
                    Assert.Equal(45, At(U(b, "Warlord")));
                    // The edge hit shows up as a health update with the environmental source type
                    // and the pure damage type.
                    Assert.Contains(events, e => e.evt == "Placeable.OnUnitHealthUpdate" && (int)e.args[3] == (int)DamageSourceType.Environmental && (int)e.args[5] == (int)DamageType.Pure);
                    // The Warlord loses at least 7 health: 7 from the edge, plus any damage from
                    // the bash itself.
                    Assert.True(warlord - U(b, "Warlord").Health >= 7);
                })),
                ("Knight", Cast("Hook", 33, b => ogre = U(b, "Ogre").Health)),
                ("Knight", Check((b, p) =>
                {
                    // The Hook leaves the Ogre's health unchanged.
                    Assert.Equal(ogre, U(b, "Ogre").Health);
                })));
        }
    
        [Fact]
        public void ARubyLootedMidBattleMakesLightningBoltPierce()
        {
            // Lever Heist, seed 7: Knight (3,0), Mage (1,0), Cleric (2,1); Treasure (0,2). The
            // Mage on (0,1) bolts right: the Cleric on (2,1) stops the line unless it pierces.
            var casts = new List<int[]>();
            // The same bolt step is used twice, once before the gem is looted and once after.
            Step bolt = Cast("Lightning Bolt", 11);
            Run("Lever Heist",
                ("Knight", Cast("Move", 31, b => b.Context.EventHandler.Subscribe<Unit.OnUnitUseAbility>((u, a, t, s, tiles) =>
                    { if (a.StaticId == "Lightning Bolt") casts.Add(tiles.Select(id => XY(b.Context.NestObjects.OfType<Tile>().First(x => x.Id == id))).ToArray()); }))),
                ("Knight", Check((b, p) => { })),
                ("Mage", Cast("Move", 01)),
                ("Mage", bolt),
                ("Mage", (b, p) =>
                {
                    // Opens the treasure on 02, next to the Mage on 01.
                    var interact = p.Actions.First(a => a.Name == "Interact");
                    return (interact, new object[] { interact.AvailableTargets.Single(t => XY(((Placeable)t).Tile) == 02).Id });
                }),
                ("LootGem", (b, p) => (p.Actions.Single(a => a.Name == "LootGem"), new object[] { H(b, "Mage").OverworldId, "Lightning Bolt" })),
                ("Mage", Check((b, p) =>
                {
                    var ability = H(b, "Mage").Abilities.Single(a => a.StaticId == "Lightning Bolt");
                    Assert.Equal("Ruby", ability.Gem);
                    // With the Ruby socketed, the bolt's maximum elemental damage is 6 and it also
                    // inflicts Burning.
                    Assert.Equal(6, ability.ValueOf<int>("DamageMaxElemental"));
                    Assert.Contains(ability.ValueOf<List<UntamedTactics.Overworld.Domain.GameDesign.StatusEffectInflict>>("AppliedStatusEffects"), s => s.StatusEffect.Name == "Burning");
                })),
                ("Mage", Check((b, p) => Assert.Null(Play.Cast(p, "Lightning Bolt")))),
                ("Mage", bolt));
            // The first bolt covers 11 and 21 and stops at the Cleric. After the Ruby, the bolt
            // pierces on to 31.
            Assert.Equal(new[] { new[] { 11, 21 }, new[] { 11, 21, 31 } }, casts);
        }
    
        [Fact]
        public void SummonsTransformSwapTeleportAndCharge()
        {
            var events = new List<(string evt, object[] args)>();
            Run("Skirmish",
                ("Knight", Listen(events, Cast("Charge", 22))),
                ("Knight", Cast("Switcheroo", 23)),
                ("Knight", Check((b, p) =>
                {
                    // Charging from 21 to 22 leaves the Knight 2 move points.
                    Assert.Equal(2, H(b, "Knight").MovePointsRemaining);
                    Assert.Equal(23, At(H(b, "Knight")));
                    // The swap puts the Goblin on 22, the tile the Knight charged to.
                    Assert.Equal(22, At(U(b, "Goblin")));
                })),
                ("Mage", Cast("Summon Wolf", 00)),
                ("Mage", Check((b, p) =>
                {
                    var wolf = U(b, "Wolf");
                    Assert.Equal(00, At(wolf));
                    // The summoned wolf belongs to the local actor and joins the flow's shared
                    // unit pool.
                    Assert.Same(b.Local.Actor, wolf.Owner);
                    Assert.Contains(wolf, MainGameFlow.s_instance.allUnitsPool);
                })),
                ("Cleric", Check((b, p) => { })),
                ("Knight", Check((b, p) =>
                    Assert.Contains(events, e => e.evt == "Unit.OnUnitTurn" && (int)e.args[0] == U(b, "Wolf").Id))),
                ("Mage", Cast("Stone Wall", 20)),
                ("Mage", Cast("Scorch", 11)),
                ("Mage", Cast("Blink", 02)),
                ("Mage", Check((b, p) =>
                {
                    Assert.Equal(02, At(H(b, "Mage")));
                    Assert.Contains(T(b, 20).Placeables, x => x is Obstacle);
                    // Scorch turns tile 11 into lava and gives it a tile effect.
                    Assert.Equal("SC_Lava", T(b, 11).Type);
                    Assert.NotNull(T(b, 11).TileEffect);
                })));
        }
    
        [Fact]
        public void ADestructibleObstacleTakesDamageUpToItsHealthThenCastsItsDestroyAbility()
        {
            var events = new List<(string evt, object[] args)>();
            Run("Skirmish",
                ("Mage", Listen(events, Cast("Fireball", 42))),
                ("Mage", Check((b, p) =>
                {
                    // The Barrel is gone after the fireball, and the recorded events include
                    // Explode being used.
                    Assert.DoesNotContain(b.Context.NestObjects.OfType<Obstacle>(), o => o.ObstacleId.Value == "Barrel");
                    Assert.Contains(events, e => e.evt == "Placeable.OnUnitHealthUpdate" && (int)e.args[2] == 5);
                    Assert.Contains(events, e => e.evt == "Unit.OnUnitUseAbility" && ((Ability)e.args[1]).StaticId == "Explode");
                })));

            // Hold the Line: the Knight swaps with the Goblin and bashes the Warlord into the Barrel,
            // whose blast ends the battle. The Warlord's level 1 scales the 7 to (int)(7 * 1.1 * 1.4)
            // = 10, plus its attack 5.
            events.Clear();
            // Uses a separate battle, so the recorded events come only from this run.
            Run("Hold the Line",
                ("Knight", Listen(events, Cast("Move", 22))),
                ("Knight", Cast("Switcheroo", 13)),
                ("Knight", Cast("Shield Bash", 23)));
            // The asserted second argument is 5 - 10 - 5 = -10.
            Assert.Contains(events, e => e.evt == "Placeable.OnUnitHealthUpdate" && (int)e.args[2] == 5 && (int)e.args[1] == 5 - 10 - 5);
        }

        [Fact]
        public void PowerCostsCooldownsRandomTargetsAndUnknownTiles()
        {
            var events = new List<(string evt, object[] args)>();
            Run("Skirmish",
                ("Knight", Listen(events, (b, p) => (Play.Cast(p, "Hook"), new object[] { 999 }))),
                ("Knight", (b, p) =>
                {
                    // The refused Hook spent no power.
                    Assert.Equal(3, H(b, "Knight").Power);
                    return Cast("Hook", 33)(b, p);
                }),
                ("Knight", Check((b, p) =>
                {
                    // The Hook costs 1 power, adds 1 to the parley bar, and cannot be cast again
                    // this turn.
                    Assert.Equal(2, H(b, "Knight").Power);
                    Assert.Equal(1, b.Local.ParleyBarFill);
                    Assert.Null(Play.Cast(p, "Hook"));
                })),
                ("Mage", Cast("Chaos Bolts", 32, b => events.Clear())),
                ("Mage", (b, p) =>
                {
                    var hit = events.Where(e => e.evt == "Placeable.OnUnitHealthUpdate").Select(e => (int)e.args[0]).Distinct().ToList();
                    Assert.Equal(2, hit.Count);
                    // Both targets hit are owned by someone other than the local actor.
                    Assert.All(hit, id => Assert.NotSame(b.Local.Actor, b.Context.NestObjects.First(o => o.Id == id).Owner));
                    Assert.Equal(2, H(b, "Mage").Power);
                    // With 2 power left, Summon Wolf is not offered but Stone Wall is.
                    Assert.Null(Play.Cast(p, "Summon Wolf"));
                    Assert.NotNull(Play.Cast(p, "Stone Wall"));
                    return Cast("Lightning Bolt", 11)(b, p);
                }),
                ("Mage", Check((b, p) => { })),
                ("Mage", Check((b, p) =>
                {
                    // Power is back up to 5 and the bolt still has a cooldown of 1, so it is not
                    // offered.
                    Assert.Equal(5, H(b, "Mage").Power);
                    Assert.Equal(1, H(b, "Mage").Abilities.Single(a => a.StaticId == "Lightning Bolt").CurrentCooldown);
                    Assert.Null(Play.Cast(p, "Lightning Bolt"));
                })));
        }

        [Fact]
        public void AHurtUnitReactsOnceAndReactionsNeverChain()
        {
            var events = new List<(string evt, object[] args)>();
            int spider = 0, knight = 0;
            Run("Skirmish",
                ("Knight", Listen(events, Cast("Move", 22, b => (spider, knight) = (U(b, "Spider").Id, H(b, "Knight").Id)))),
                ("Knight", Cast("Hook", 33)),
                ("Knight", Cast("Venom Strike", 33, b => U(b, "Spider").Reactions = 1)),
                ("Knight", Check((b, p) =>
                {
                    // The spider, killed by the strike with a reaction left, makes no reaction.
                    Assert.Contains(events, e => e.evt == "Unit.OnUnitDeath" && (int)e.args[0] == spider);
                    // The single reaction from the Spider came from the Hook, not from its death.
                    Assert.Single(events, e => e.evt == "Unit.OnUnitReact" && (int)e.args[0] == spider);
                    Assert.DoesNotContain(events, e => e.evt == "Unit.OnUnitReact" && (int)e.args[0] == knight);
                    events.Clear();
                })),
                ("Knight", Check((b, p) =>
                {
                    // In the enemies' turn the Goblin stabs the Knight, who ripostes.
                    Assert.Contains(events, e => e.evt == "Unit.OnUnitReact" && (int)e.args[0] == knight);
                    // After the Venom Strike, its Charges value is 1.
                    Assert.Equal(1, H(b, "Knight").Abilities.Single(a => a.StaticId == "Venom Strike").ValueOf<int>("Charges"));
                })));
        }
    
        [Fact]
        public void ACarriedItemIsDrunkOnceAndUnequippedAfterTheWin()
        {
            var power = new List<int>();
            Hero knight = null;
            var battle = Run("Last Stand",
                ("Knight", (b, p) =>
                {
                    knight = H(b, "Knight");
                    power.Add(knight.Power);
                    // The potion is drunk on the Knight's own tile.
                    return Cast("Drink Potion", At(knight))(b, p);
                }),
                ("Knight", Check((b, p) =>
                {
                    power.Add(knight.Power);
                    Assert.Empty(knight.Items);
                    Assert.Single(knight.UsedItems);
                    // The potion is now in the used items, and Drink Potion is no longer offered.
                    Assert.Null(Play.Cast(p, "Drink Potion"));
                })),
                ("Knight", Check((b, p) => power.Add(knight.Power))),
                ("Knight", Check((b, p) => power.Add(knight.Power))));
            // Power goes 3, then 2 after the potion, then 5 and 6 at the next two turns.
            Assert.Equal(new[] { 3, 2, 5, 6 }, power);
            Assert.True(battle.Local.IsAlive);
            // After the win the local side is alive and the party's Knight no longer carries the
            // Healing Potion.
            Assert.DoesNotContain(battle.CurrentSession.Party.Heroes.Single(h => h.Name == "Knight").Items, i => i.Name == "Healing Potion");
        }
    }
}
