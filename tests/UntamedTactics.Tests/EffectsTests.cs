/*
 * Checks status effects, composite effects, runes, tile effects and minion scaling. Most checks
 * pause a battle at a player prompt, read or change units there, and assert on what was captured
 * once the battle ends. Units are found by UniqueId among the living, and abilities are cast on
 * tiles through Cast. SkirmishStart runs a look once and then kills the Skirmish target so the
 * battle ends. Composite effects are built by Effect from a trigger, an optional condition and one
 * effect, then fired by hand with Trigger instead of waiting for their trigger in play.
 */
using System.Collections.Generic;
using System.Linq;
using Nest.Components.Grid;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Flows;
using UntamedTactics.Domain;
using UntamedTactics.Example;
using UntamedTactics.Generation;
using UntamedTactics.Overworld.Domain.GameDesign;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using UntamedTactics.PlayerActions;
using Xunit;
using Hero = UntamedTactics.Domain.Hero;
using Tile = UntamedTactics.Domain.Tile;
using Unit = UntamedTactics.Domain.Unit;
using CE = UntamedTactics.Overworld.Domain.GameDesign.Battle.CompositeEffectData;

namespace UntamedTactics.Tests
{
    public class EffectsTests
    {
        /// <summary>
        /// First living unit with that UniqueId, or null; dead units are skipped, so a lookup can
        /// turn null mid-battle.
        /// </summary>
        private static Unit U(Battle b, string id) => b.Context.NestObjects.OfType<Unit>().FirstOrDefault(u => u.UniqueId == id && u.IsAlive);
        private static Tile At(int x, int y) => (Tile)BattleSetup.Grid.GetTileAt(x, y);
        /// <summary>
        /// The hero the prompt is for, as the owner of its first ActivateUnitAbility; null when
        /// there is none or the owner is not a Hero.
        /// </summary>
        private static Hero Who(WaitForPlayerResponse p) => p.Actions.OfType<ActivateUnitAbility>().FirstOrDefault()?.ability.Owner as Hero;
        /// <summary>
        /// Attack as the unit reports it, modifiers included: Blessed adds 3 and Rune of Fury adds
        /// 1 in these checks.
        /// </summary>
        private static int Attack(Unit u) => u.ValueOf<int>("Attack");

        /// <summary>
        /// The action with the tile object itself as its parameter, or null when the ability is not
        /// offered or the tile is not among its targets.
        /// </summary>
        private static (PlayerAction, object[])? Cast(WaitForPlayerResponse p, string ability, Tile t)
        {
            var a = Play.Cast(p, ability);
            return a != null && a.AvailableTargets.Contains(t) ? (a, new object[] { t }) : null;
        }

        // Looks at a Skirmish at its first prompt, then ends it by taking its target: difficulty 2
        // leaves minions without advanced abilities with nothing to do.
        private static void SkirmishStart(int difficulty, System.Action<Battle> look)
        {
            // The look runs once, on the first prompt.
            bool done = false;
            Play.Battle("Skirmish", (b, p) =>
            {
                if (done) return null;
                done = true;
                look(b);
                // 99999 damage from the Knight kills the Warlord, which ends the Skirmish.
                U(b, "Warlord").ReceiveDamage(99999, U(b, "Knight"), false);
                return null;
            }, difficulty);
        }

        /// <summary>
        /// Builds data with the trigger and one effect whose IntParameter is amount, plus one
        /// condition with its string parameter when one is given. It then generates the effect for
        /// the optional status and adds it to owner, with owner as source. The effect is returned
        /// so a test can fire it with Trigger.
        /// </summary>
        private static CompositeEffect Effect(Unit owner, CE.TriggerType trigger, CE.ConditionType? condition, string parameter, CE.EffectType effect, int amount = 1, StatusEffect status = null)
        {
            var data = new CE { Trigger = trigger, Effects = { new CE.EffectSetup { Effect = effect, IntParameter = amount } } };
            if (condition != null) data.Conditions.Add(new CE.ConditionSetup { Condition = condition.Value, StringParameter = parameter });
            var e = ObjectFactory.GenerateCompositeEffect(status, data);
            owner.AddCompositeEffect(e, owner);
            return e;
        }

        /// <summary>
        /// Blessed from spawn raises the Warlord's attack by 3 until it wears off, and Intimidate
        /// on the sleeping Ogre wakes it stunned. Venom Strike gives the Hexer 4 turns of Poison.
        /// The stunned unit's lost turn clears a status without an ability use or a move.
        /// </summary>
        [Fact]
        public void StatusEffectsFromSpawnAndAbilitiesStackStunAndWearOff()
        {
            List<(string Name, object[] Args)> events = null;
            int blessedAttack = -1, plainAttack = -1, poison = -1;
            bool ogreWokeStunned = false;
            Play.Battle("Skirmish", (b, p) =>
            {
                // Hooked on the first prompt while events is still null; the list is assigned on
                // the next line in the same call, before any event can fire.
                if (events == null) b.Context.EventHandler.OnAnyEvent += (e, a) => events.Add((e, a));
                events ??= new List<(string, object[])>();
                var hero = Who(p)?.UniqueId;
                Unit warlord = U(b, "Warlord"), ogre = U(b, "Ogre");
                // Round 1 is the round of the first prompt, whose start came before the hook; each
                // logged round start adds one.
                var round = 1 + events.Count(e => e.Name == "MainGameFlow.RoundStart");
                // Single throws unless the Warlord holds exactly one status; 0 is recorded when
                // that status is not Blessed.
                if (hero == "Knight" && round == 1) blessedAttack = warlord.StatusEffects.Single().Name == "Blessed" ? Attack(warlord) : 0;
                // Taken only once Blessed has worn off by round 3; the assertion expects exactly 3
                // less than the blessed value.
                if (hero == "Knight" && round == 3 && !warlord.StatusEffects.Any()) plainAttack = Attack(warlord);
                // The Cleric tries Intimidate as long as the Ogre sleeps; when the cast is not
                // possible the prompt gets null.
                if (hero == "Cleric" && ogre.IsSleeping) return Cast(p, "Intimidate", ogre.Tile);
                // Reached only once the Ogre is awake, and recorded only in round 1.
                if (hero == "Cleric" && round == 1) ogreWokeStunned = !ogre.IsSleeping && ogre.IsStunned;
                return null;
            });
            Play.Battle("Hex Den", (b, p) =>
            {
                var hexer = U(b, "Hexer");
                if (poison >= 0 || Who(p)?.UniqueId != "Knight") return null;
                // Venom Strike is cast until the Hexer is poisoned; after that its Poison duration
                // is read once.
                if (!hexer.StatusEffects.Any(s => s.Name == "Poison")) return Cast(p, "Venom Strike", hexer.Tile);
                poison = hexer.StatusEffects.Single(s => s.Name == "Poison").Duration;
                return null;
            });

            Assert.Equal(blessedAttack - 3, plainAttack);
            Assert.Equal(4, poison);
            Assert.True(ogreWokeStunned);
            // Finds the first stun event, then the stunned unit's last turn start at or before it;
            // FindLastIndex scans backward from the stun and matches the unit id in the first
            // argument.
            var stunned = events.FindIndex(e => e.Name == "Unit.OnUnitStunned");
            var turn = events.FindLastIndex(stunned, e => e.Name == "Unit.OnUnitTurn" && Equals(e.Args[0], events[stunned].Args[0]));
            // The events from that turn start up to the stun form the lost turn.
            var lostTurn = events.Skip(turn).Take(stunned - turn).Select(e => e.Name).ToList();
            Assert.Contains("Unit.OnUnitClearStatusEffect", lostTurn);
            Assert.DoesNotContain("Unit.OnUnitUseAbility", lostTurn);
            Assert.DoesNotContain("Placeable.OnUnitStartMove", lostTurn);
        }

        [Fact]
        public void StatusEffectsCombineByNameOrGroupAndClearOnlyRemovableOnes()
        {
            var applied = 0;
            SkirmishStart(1, b =>
            {
                var mage = U(b, "Mage");
                var f = ((Player)b.Local).ObjectFactory;
                int attack = Attack(mage), health = mage.Health;

                // Blessed adds 3 attack.
                mage.ApplyStatusEffect(f.GenerateDefaultStatusEffect("Blessed"), mage);
                Assert.Equal(attack + 3, Attack(mage));
                // With the duration cut to 1, applying Blessed again keeps one entry, and its
                // duration becomes 2.
                mage.StatusEffects[0].Duration = 1;
                mage.ApplyStatusEffect(f.GenerateDefaultStatusEffect("Blessed"), mage);
                Assert.Equal(2, mage.StatusEffects.Single().Duration);
                // Rage shares the Attack combine group and has a maximum duration of 5; applying
                // it leaves a single status, still named Blessed later on, with duration 5.
                var rage = new StatusEffect("Rage");
                rage.UpdateValue("CombineGroup", "Attack");
                rage.UpdateValue("MaxDuration", 5);
                mage.ApplyStatusEffect(rage, mage);
                Assert.Equal(5, mage.StatusEffects.Single().Duration);

                mage.ApplyStatusEffect(f.GenerateDefaultStatusEffect("Poison"), mage);
                mage.ApplyStatusEffect(f.GenerateDefaultStatusEffect("Poison"), mage);
                // Two Poison applications give one Poison entry with 4 stacks.
                Assert.Equal(4, mage.StatusEffects.Single(s => s.Name == "Poison").Stacks);
                // The counter starts after the Poisons, so only Spiteful could raise it; applying
                // Spiteful fires no apply event.
                b.Context.EventHandler.OnAnyEvent += (e, a) => applied += e == "Unit.OnUnitApplyStatusEffect" ? 1 : 0;
                mage.ApplyStatusEffect(f.GenerateDefaultStatusEffect("Spiteful"), mage);
                Assert.Equal(0, applied);

                // Clearing debuffs removes Poison only, clearing buffs then removes Blessed and
                // its 3 attack, and clearing everything still leaves Spiteful.
                mage.ClearAllDebuffs();
                Assert.Equal(new[] { "Blessed", "Spiteful" }, mage.StatusEffects.Select(s => s.Name));
                mage.ClearAllBuffs();
                Assert.Equal(attack, Attack(mage));
                mage.ClearAllStatusEffects();
                Assert.Equal("Spiteful", mage.StatusEffects.Single().Name);

                // After a fresh Poison and one upkeep, health is 2 below the value read at the
                // start, which nothing had changed before, and the Poison duration is 1.
                mage.ApplyStatusEffect(f.GenerateDefaultStatusEffect("Poison"), mage);
                mage.Upkeep();
                Assert.Equal(health - 2, mage.Health);
                Assert.Equal(1, mage.StatusEffects.Single(s => s.Name == "Poison").Duration);
            });
        }

        /// <summary>
        /// In Hex Den the Cleric blesses the Knight, and by the Knight's first Slash prompt the
        /// blessing sits on the Hexer instead. The Poison durations read on the Knight's later
        /// prompts must be 2, 1 and 1.
        /// </summary>
        [Fact]
        public void PassivesOfAStatusStealBuffsAndPoisonAttackers()
        {
            bool blessed = false, stolen = false;
            var poison = new List<int>();
            Play.Battle("Hex Den", (b, p) =>
            {
                var hero = Who(p);
                var knight = U(b, "Knight");
                var hexer = U(b, "Hexer");
                // Stops after three durations, or when the prompt has no acting hero or the Knight
                // or Hexer is gone.
                if (hero == null || knight == null || hexer == null || poison.Count >= 3) return null;
                if (!blessed && hero.UniqueId == "Cleric")
                {
                    var bless = Cast(p, "Bless", knight.Tile);
                    blessed = bless != null;
                    // Bless is cast when the Knight is a target, otherwise the Cleric moves to (2,
                    // 0); blessed stays false until Bless is cast.
                    return bless ?? Cast(p, "Move", At(2, 0));
                }
                if (!blessed || hero.UniqueId != "Knight") return null;
                // A Knight prompt without Slash only records the Knight's Poison duration; Single
                // throws if the Knight has no Poison.
                if (Play.Cast(p, "Slash") == null)
                {
                    poison.Add(knight.StatusEffects.Single(s => s.Name == "Poison").Duration);
                    return null;
                }
                // On the first Slash prompt the Knight must hold no status and the Hexer must hold
                // Blessed; on later Slash prompts the Poison duration is recorded before slashing
                // again.
                if (poison.Count == 0) stolen = !knight.StatusEffects.Any() && hexer.StatusEffects.Any(s => s.Name == "Blessed");
                else poison.Add(knight.StatusEffects.Single(s => s.Name == "Poison").Duration);
                return Cast(p, "Slash", hexer.Tile);
            });
            Assert.True(stolen);
            Assert.Equal(new[] { 2, 1, 1 }, poison);
        }

        [Fact]
        public void ConditionsFilterBuffEffectsActOnTheRightUnitAndResistsTrigger()
        {
            var resisted = new List<object>();
            bool done = false;
            var battle = Play.Battle("Hex Den", (b, p) =>
            {
                if (done || Who(p)?.UniqueId != "Knight") return null;
                done = true;
                var f = ((Player)b.Local).ObjectFactory;
                Unit knight = U(b, "Knight"), mage = U(b, "Mage"), cleric = U(b, "Cleric");
                mage.ApplyStatusEffect(f.GenerateDefaultStatusEffect("Poison"), mage);
                cleric.ApplyStatusEffect(f.GenerateDefaultStatusEffect("Blessed"), cleric);
                // Four OnKill probes paying 1, 10, 100 and 1000 gold, for a Poisoned target, a
                // target without Poison, a buffed target, and Chance with no parameter.
                var probes = new[]
                {
                    Effect(knight, CE.TriggerType.OnKill, CE.ConditionType.TargetHasStatus, "Poison", CE.EffectType.AwardGold),
                    Effect(knight, CE.TriggerType.OnKill, CE.ConditionType.TargetDoesntHaveStatus, "Poison", CE.EffectType.AwardGold, 10),
                    Effect(knight, CE.TriggerType.OnKill, CE.ConditionType.TargetHasBuff, null, CE.EffectType.AwardGold, 100),
                    Effect(knight, CE.TriggerType.OnKill, CE.ConditionType.Chance, null, CE.EffectType.AwardGold, 1000)
                };
                // The poisoned Mage passes only the first probe, giving 1 gold.
                probes.ToList().ForEach(e => e.Trigger(null, mage));
                Assert.Equal(1, b.Overworld.Gold);
                // The blessed Cleric passes the second and third probes, giving 1 + 10 + 100 =
                // 111; the Chance probe pays nothing on either pass.
                probes.ToList().ForEach(e => e.Trigger(null, cleric));
                Assert.Equal(111, b.Overworld.Gold);

                Hero k = (Hero)knight, m = (Hero)mage, c = (Hero)cleric;
                // Powers start at 0, so each change shows.
                k.Power = m.Power = c.Power = 0;
                // The Knight's effect aimed at the Cleric raises the Cleric's power to 1 and
                // leaves the Knight at 0.
                Effect(knight, CE.TriggerType.OnKill, null, null, CE.EffectType.AdjustPowerToTargetPerStack).Trigger(null, cleric);
                var poisoned = mage.StatusEffects.Single();
                // An effect tied to the Mage's Poison raises the Mage's power by that status's
                // stacks.
                Effect(mage, CE.TriggerType.OnKill, null, null, CE.EffectType.AdjustPowerToSelfPerStack, 1, poisoned).Trigger();
                Assert.Equal((0, poisoned.Stacks, 1), (k.Power, m.Power, c.Power));
                // The Venom Strike ability's own list of inflicted statuses; its count shows the
                // effect below adding an entry and removing it again.
                var inflicts = Play.Cast(p, "Venom Strike").ability.ValueOf<List<StatusEffectInflict>>("AppliedStatusEffects");
                var appended = Effect(knight, CE.TriggerType.OnKill, null, null, CE.EffectType.ApplyToSelfOnSpecificAbilityUse);
                // The status parameter is set before Trigger, which appends a Blessed entry;
                // removing the composite effect takes that entry out.
                appended.Effects[0].StatusEffectParameter = "Blessed";
                appended.Trigger();
                Assert.Equal(2, inflicts.Count);
                knight.RemoveCompositeEffect(appended);
                Assert.Single(inflicts);

                knight.ApplyStatusEffect(f.GenerateDefaultStatusEffect("Blessed"), knight);
                // RemoveBuffSelf removes the Knight's own Blessed even with the Cleric as target,
                // and the Cleric keeps its buff.
                Effect(knight, CE.TriggerType.OnKill, null, null, CE.EffectType.RemoveBuffSelf).Trigger(null, cleric);
                Assert.Empty(knight.StatusEffects);
                Assert.Single(cleric.StatusEffects);
                int attack = Attack(knight);
                // StealBuffSelf moves the Cleric's Blessed to the Knight, along with its 3 attack.
                Effect(knight, CE.TriggerType.OnKill, null, null, CE.EffectType.StealBuffSelf).Trigger(null, cleric);
                Assert.Empty(cleric.StatusEffects);
                Assert.Equal("Blessed", knight.StatusEffects.Single().Name);
                Assert.Equal(attack + 3, Attack(knight));
                knight.ApplyStatusEffect(f.GenerateDefaultStatusEffect("Poison"), knight);
                // After the two clearing effects, one aimed at the Cleric and one at the Knight,
                // the Knight has lost Poison and kept Blessed.
                Effect(knight, CE.TriggerType.OnKill, null, null, CE.EffectType.ClearDebuffSelf).Trigger(null, cleric);
                Effect(knight, CE.TriggerType.OnKill, null, null, CE.EffectType.ClearDebuff).Trigger(null, knight);
                Assert.Equal("Blessed", knight.StatusEffects.Single().Name);

                // Records the second argument of each resist event, which must be a status name.
                b.Context.EventHandler.OnAnyEvent += (e, a) => { if (e == "Unit.OnUnitResisted") resisted.Add(a[1]); };
                // Pays 1 gold for each OnTargetResist trigger.
                Effect(knight, CE.TriggerType.OnTargetResist, null, null, CE.EffectType.AwardGold);
                var strike = Play.Cast(p, "Venom Strike");
                // Every status that Venom Strike applies gets an inflict chance of 1 before the
                // cast.
                strike.ability.ValueOf<List<StatusEffectInflict>>("AppliedStatusEffects").ForEach(s => s.InflictChance = 1);
                return (strike, new object[] { U(b, "Hexer").Tile });
            });
            Assert.NotEmpty(resisted);
            Assert.All(resisted, r => Assert.Equal("Poison", r));
            // Gold is the 111 from the probes plus 1 per resist.
            Assert.Equal(111 + resisted.Count, battle.Overworld.Gold);
        }

        [Fact]
        public void RunesFromDataAndLootAddTheirEffects()
        {
            foreach (var difficulty in new[] { 1, 2 })
            {
                List<CE.TriggerType> ogre = null, knight = null;
                int mageAttack = -1, equipped = -1, unequipped = -1;
                SkirmishStart(difficulty, b =>
                {
                    ogre = U(b, "Ogre").ActiveCompositeEffects.Select(e => e.TriggerType).ToList();
                    knight = U(b, "Knight").ActiveCompositeEffects.Select(e => e.TriggerType).ToList();
                    var mage = (Hero)U(b, "Mage");
                    mageAttack = Attack(mage);
                    // Equipping Rune of Fury adds 1 attack, and unequipping it by its Id takes
                    // that attack away.
                    var rune = (Rune)b.Data.GetDefaultLoot("Rune of Fury");
                    mage.EquipRune(rune);
                    equipped = Attack(mage);
                    mage.UnequipRune(rune.Id);
                    unequipped = Attack(mage);
                });
                // The Ogre carries one OnStart effect at difficulty 1 and gains an OnTakingDamage
                // effect at 2; the Knight's effects do not change with difficulty.
                Assert.Equal(difficulty == 1 ? new[] { CE.TriggerType.OnStart } : new[] { CE.TriggerType.OnStart, CE.TriggerType.OnTakingDamage }, ogre);
                Assert.Equal(new[] { CE.TriggerType.OnStart }, knight);
                Assert.Equal(mageAttack + 1, equipped);
                Assert.Equal(mageAttack, unequipped);
            }
        }

        [Fact]
        public void ATileTypeWithAStatusGivesItOnceOnEntryBurnsAndClearsOnLeavingAndPathsAvoidIt()
        {
            var burns = new List<object>();
            var seen = new List<int>();
            Play.Battle("Skirmish", (b, p) =>
            {
                var knight = U(b, "Knight");
                // The tile at (3, 1) gives Burning and has a PathfinderValue of -10000.
                var lava = At(3, 1);
                // Only the Knight's prompts count, until three readings exist.
                if (Who(p) != knight || knight == null || seen.Count == 3) return null;
                // The third reading, on a prompt after leaving, is the Knight's total status
                // count, which must be 0.
                if (seen.Count == 2) { seen.Add(knight.StatusEffects.Count); return null; }
                // The Knight moves onto (3, 1) first; Cast gives null while Move cannot reach it.
                if (knight.Tile != lava) return Cast(p, "Move", lava);
                // From the Knight's first prompt on the tile, its trigger events are recorded by
                // the effect name in the second argument.
                if (seen.Count == 0) b.Context.EventHandler.OnAnyEvent += (e, a) => { if (e == "Unit.OnUnitTriggerEffect" && Equals(a[0], knight.Id)) burns.Add(a[1]); };
                // Applying the tile effect again while standing on it must still leave a single
                // Burning.
                lava.TileEffect.Apply(lava);
                seen.Add(knight.StatusEffects.Count(s => s.Name == "Burning"));
                // After the first reading the Knight stays; after the second it moves to (4, 1),
                // or to (2, 1) if (4, 1) is not a target.
                return seen.Count == 1 ? null : Cast(p, "Move", At(4, 1)) ?? Cast(p, "Move", At(2, 1));
            });
            // Burning is 1 after entering, still 1 after a later re-apply, and 0 after leaving.
            Assert.Equal(new[] { 1, 1, 0 }, seen);
            // Exactly one trigger event, Burning, is recorded while the Knight stands on the tile.
            Assert.Equal(new object[] { "Burning" }, burns);
            // Among shortest paths, Pathfinder keeps the highest PathfinderValue total. From (2,
            // 0) to (4, 2) is 4 steps, so 5 tiles with the start, and any route through (3, 1)
            // adds -10000 and loses.
            var path = Pathfinder.GetPath(At(2, 0), At(4, 2), 100, (t1, t2) => true);
            Assert.Equal(-10000, At(3, 1).PathfinderValue);
            Assert.Equal(5, path.Count);
            Assert.DoesNotContain(At(3, 1), path);
        }

        [Fact]
        public void MinionsAreScaledElitifiedAndHeroesStartWithoutPower()
        {
            foreach (var difficulty in new[] { 1, 2 })
            {
                var seen = new Dictionary<string, (int health, int max, bool elite, int effects, string abilities)>();
                int magePower = -1, attackFloor = -1;
                SkirmishStart(difficulty, b =>
                {
                    foreach (var name in new[] { "Warlord", "Goblin", "Ogre" })
                    {
                        var u = U(b, name);
                        // Abilities are joined by StaticId, so they compare as one string.
                        seen[name] = (u.Health, u.MaxHealth, u.Elite, u.ActiveCompositeEffects.Count, string.Join(",", u.Abilities.Select(a => a.StaticId)));
                    }
                    magePower = ((Hero)U(b, "Mage")).Power;
                    var goblin = U(b, "Goblin");
                    // Subtracting 100 from the Goblin's attack must leave it at 0, not below.
                    goblin.AddModifier(new ValueModifier("Attack", 100, ValueModifier.AttributeChangeType.Subtraction));
                    attackFloor = Attack(goblin);
                });
                // Difficulty 2 raises health: Warlord 37 to 48, Goblin 13 to 16, Ogre 35 to 42.
                // The Goblin gains Cleave and the Ogre a second effect. Only the Warlord is elite,
                // and each starts at full health.
                Assert.Equal(difficulty == 1 ? (37, 37, true, 2, "Stab,Cleave") : (48, 48, true, 2, "Stab,Cleave"), seen["Warlord"]);
                Assert.Equal(difficulty == 1 ? (13, 13, false, 0, "Stab") : (16, 16, false, 0, "Stab,Cleave"), seen["Goblin"]);
                Assert.Equal(difficulty == 1 ? (35, 35, false, 1, "Club") : (42, 42, false, 2, "Club"), seen["Ogre"]);
                // The Mage's power is 0 at the first prompt at either difficulty.
                Assert.Equal(0, magePower);
                Assert.Equal(0, attackFloor);
            }
        }
    }
}
