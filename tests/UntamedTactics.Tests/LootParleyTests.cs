/*
 * Plays scripted battles through Play.Battle and checks the loot and parley rules: the loot each
 * minion rolls, the chest a minion leaves where it dies, the keep-or-sell choice after a won
 * battle, shrines, totems, levers and treasure, and spending the parley meter. Each test's lambda
 * runs at every player prompt. It finds units in the battle context by UniqueId and returns either
 * an action with its arguments or null. Captured locals carry state from one prompt to the next,
 * and the assertions after Play.Battle returns check the finished battle and the overworld.
 */
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Flows;
using UntamedTactics.Abilities;
using UntamedTactics.Domain;
using UntamedTactics.Example;
using UntamedTactics.Generation;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using UntamedTactics.Overworld.Domain.Other.Achievement;
using UntamedTactics.PlayerActions;
using Xunit;
using DesignMinion = UntamedTactics.Overworld.Domain.GameDesign.Battle.Minion;

namespace UntamedTactics.Tests
{
    public class LootParleyTests
    {
        /// <summary>
        /// Looks the tile up in the static BattleSetup grid, not in the battle that is passed to
        /// the script.
        /// </summary>
        private static Tile At(int x, int y) => (Tile)BattleSetup.Grid.GetTileAt(x, y);
        /// <summary>
        /// The acting hero is taken as the owner of the first offered ability that belongs to a
        /// Hero. It is null when no offered ActivateUnitAbility has a Hero owner.
        /// </summary>
        private static Hero Current(WaitForPlayerResponse p) => p.Actions.OfType<ActivateUnitAbility>().Select(a => a.ability.Owner).OfType<Hero>().FirstOrDefault();
        /// <summary>
        /// Searches every NestObject of type T by UniqueId. First throws when nothing matches,
        /// which fails the test.
        /// </summary>
        private static T Unit<T>(Battle b, string name) where T : Unit => b.Context.NestObjects.OfType<T>().First(u => u.UniqueId == name);
        /// <summary>
        /// Pairs the first offered MoveUnitAction with the destination tile id as its only
        /// argument. It does not check that the tile is a legal target, so callers test
        /// AvailableTargets before calling it.
        /// </summary>
        private static (PlayerAction, object[]) Move(WaitForPlayerResponse p, Tile to) => (p.Actions.OfType<ActivateUnitAbility>().First(a => a.ability is MoveUnitAction), new object[] { to.Id });
        /// <summary>
        /// Null when no offered InteractAction lists the target. Otherwise it returns the first
        /// InteractAction, which need not be the one that matched, with the target's id as the
        /// argument.
        /// </summary>
        private static (PlayerAction, object[])? Interact(WaitForPlayerResponse p, Interactable target) => p.Actions.OfType<InteractAction>().Any(a => a.AvailableTargets.Contains(target)) ? (p.Actions.OfType<InteractAction>().First(), new object[] { target.Id }) : null;

        [Fact]
        public void AMinionsRolledLootLiesInAChestWhereItDiesAndIsHandedOutAfterAWonBattle()
        {
            // Set on the first prompt and then used as a flag, so the checks and the two kills run
            // only once.
            Tile goblinTile = null, warlordTile = null;
            // Names of every item offered for sale, in the order the prompts offered them.
            var sold = new List<string>();
            var battle = Play.Battle("Skirmish", (b, p) =>
            {
                // A sell offer comes before everything else: each offered item is sold with no
                // arguments, and its name is recorded.
                var sell = p.Actions.OfType<SellLootAction>().FirstOrDefault();
                if (sell != null) { sold.Add(sell.Item.Value.Name); return (sell, new object[0]); }
                // After the first prompt the script makes no more choices.
                if (goblinTile != null) return null;
                var goblin = Unit<Minion>(b, "Goblin");
                var warlord = Unit<Minion>(b, "Warlord");
                // Loot is already rolled by the first prompt, so it can be checked before any
                // minion dies.
                Assert.Equal("Healing Potion", Assert.Single(goblin.Loot).Name);
                Assert.IsType<GoldLoot>(Assert.Single(Unit<Minion>(b, "Spider").Loot));
                Assert.IsType<Gem>(Assert.Single(warlord.Loot));
                Assert.Empty(Unit<Minion>(b, "Ogre").Loot);

                (goblinTile, warlordTile) = (goblin.Tile, warlord.Tile);
                // 999 damage kills outright, and Current(p) credits the acting hero as the source.
                goblin.ReceiveDamage(999, Current(p), false);
                // The chest must be the only placeable left on the dead goblin's tile.
                var chest = Assert.IsType<Interactable>(Assert.Single(goblinTile.Placeables));
                Assert.Equal("LootChest", chest.InteractableId.Value);
                // Same rather than Equal: the chest's Loot value is the goblin's own list, not a
                // copy.
                Assert.Same(goblin.Loot, chest.ValueOf<List<LootItem>>("Loot"));
                // the target's death wins the battle: no chest for the winner's last kill
                warlord.ReceiveDamage(999, Current(p), false);
                Assert.Empty(warlordTile.Placeables);
                return null;
            });

            // Only the goblin's chest loot reaches the post-battle offer. The warlord's gem,
            // dropped on the winning kill, never does.
            Assert.True(battle.Local.Won);
            Assert.Equal(new[] { "Healing Potion" }, sold);
            Assert.Equal(5, battle.Overworld.Gold);
        }

        [Fact]
        public void EachLootDropKindGivesItsKindOfLoot()
        {
            // One rolled loot list per drop type, filled once on the first prompt.
            var got = new Dictionary<LootDrop.LootDropType, List<LootItem>>();
            Play.Battle("Skirmish", (b, p) =>
            {
                if (got.Any()) return null;
                // Overwrites the goblin's default design data in place with the given drop,
                // generates a new enemy minion on the first tile with a free spot, and returns
                // that minion's rolled loot. SpecificLootId is set for every kind.
                List<LootItem> Roll(LootDrop.LootDropType kind, int chance)
                {
                    var data = (DesignMinion)b.Data.GetDefaultUnit("Goblin");
                    data.Loot = new LootDrop { LootType = kind, BaseDropChance = chance, SpecificLootId = "Ruby" };
                    return ((Minion)ObjectFactory.GenerateUnit(data, BattleSetup.Grid.Tiles.Cast<Tile>().First(t => t.HasFreeSpot), b.Context, b.Enemy.Actor)).Loot;
                }
                foreach (var kind in System.Enum.GetValues<LootDrop.LootDropType>())
                    got[kind] = Roll(kind, 100);
                // A negative drop chance yields nothing, even for SpecificItem.
                Assert.Empty(Roll(LootDrop.LootDropType.SpecificItem, -1));
                return null;
            });

            Assert.Empty(got[LootDrop.LootDropType.Nothing]);
            Assert.Equal("Ruby", Assert.Single(got[LootDrop.LootDropType.SpecificItem]).Name);
            Assert.IsType<Gem>(Assert.Single(got[LootDrop.LootDropType.RandomGem]));
            Assert.IsType<Rune>(Assert.Single(got[LootDrop.LootDropType.RandomRune]));
            Assert.IsType<Item>(Assert.Single(got[LootDrop.LootDropType.RandomItem]));
            Assert.IsType<GoldLoot>(Assert.Single(got[LootDrop.LootDropType.RandomGold]));
            Assert.IsType<Artefact>(Assert.Single(got[LootDrop.LootDropType.Artefact]));
            // RandomCommon and RandomEquipment are checked only by rarity; these asserts do not
            // fix their item type.
            Assert.Equal(Rarity.Common, Assert.Single(got[LootDrop.LootDropType.RandomCommon]).Rarity);
            Assert.Equal(Rarity.Common, Assert.Single(got[LootDrop.LootDropType.RandomEquipment]).Rarity);
        }

        [Fact]
        public void AShrineBlessesTwiceAndStaysWhileATotemSummonsAWolfIntoTheTurnOrder()
        {
            // Found on the first prompt and kept across prompts.
            Interactable shrine = null, totem = null;
            int shrineUses = 0;
            Minion wolf = null;
            var battle = Play.Battle("Skirmish", (b, p) =>
            {
                shrine ??= b.Context.NestObjects.OfType<Interactable>().First(i => i.InteractableId.Value == "Shrine");
                totem ??= b.Context.NestObjects.OfType<Interactable>().First(i => i.InteractableId.Value == "Wolf Totem");
                var hero = Current(p);
                // Nothing is left to do when no hero is acting or the wolf has already been
                // checked.
                if (hero == null || wolf != null) return null;
                // The shrine is used while it is offered and fewer than two uses are counted. The
                // use is the InteractAction with the shrine's id.
                if (Interact(p, shrine) is { } use && shrineUses < 2)
                {
                    shrineUses++;
                    return use;
                }
                // Runs on every later prompt until the wolf is found, so the spent shrine must
                // stay inactive, owned by the player, on (0,1) and unoffered throughout.
                if (shrineUses == 2)
                {
                    Assert.False(shrine.IsActive);
                    Assert.Same(shrine, At(0, 1).Placeables.Single());
                    Assert.Equal(b.Local.Actor, shrine.Owner);
                    Assert.Contains(b.Context.NestObjects.OfType<Hero>(), h => h.StatusEffects.Any(s => s.Name == "Blessed"));
                    Assert.DoesNotContain(p.Actions, a => a is InteractAction i && i.AvailableTargets.Contains(shrine));
                }
                // A hero on (4,0) uses the totem. Once the totem is no longer offered, the
                // summoned wolf must be on (5,0), owned by the player and in the running
                // MainGameFlow's allUnitsPool.
                if (hero.Tile == At(4, 0))
                {
                    if (Interact(p, totem) is { } t) return t;
                    wolf = b.Context.NestObjects.OfType<Minion>().Single(m => m.UniqueId == "Wolf");
                    Assert.Equal(b.Local.Actor, wolf.Owner);
                    Assert.Same(At(5, 0), wolf.Tile);
                    Assert.Contains(wolf, MainGameFlow.s_instance.allUnitsPool);
                    Assert.False(totem.IsActive);
                    return null;
                }
                // The Knight is excluded, so another hero with 3 move points left walks to (4,0)
                // when that tile is a move target.
                if (hero.UniqueId != "Knight" && hero.MovePointsRemaining == 3 && p.Actions.OfType<ActivateUnitAbility>().Any(a => a.ability is MoveUnitAction && a.AvailableTargets.Contains(At(4, 0))))
                    return Move(p, At(4, 0));
                return null;
            });

            Assert.Equal(2, shrineUses);
            Assert.NotNull(wolf);

            // A summoned hero that the party lacks comes with its default data.
            battle.CurrentSession.Party.Heroes.RemoveAll(h => h.Name == "Knight");
            // Generated for the local actor on the first free tile through the battle's
            // ObjectFactory, after the Knight has been removed from the party.
            var knight = battle.Local.ObjectFactory.GenerateDefaultUnit("Knight", BattleSetup.Grid.Tiles.Cast<Tile>().First(t => t.HasFreeSpot), battle.Local.Actor);
            Assert.Equal(30, Assert.IsType<Hero>(knight).MaxHealth);
        }

        [Fact]
        public void TheLeverOpensTheEscapeAndTheTreasureIsKeptOrSold()
        {
            // Argument arrays of every OnPlayerReceiveGold event, captured through OnAnyEvent.
            var gold = new List<object[]>();
            var kept = new List<string>();
            Hero mage = null;
            int mageMaxHealth = 0;
            var battle = Play.Battle("Lever Heist", (b, p) =>
            {
                // ??= installs the handler only on the first prompt, so each event is recorded
                // once. EndsWith matches the event name whatever prefix comes before it.
                b.Context.EventHandler.OnAnyEvent ??= (evt, a) => { if (evt.EndsWith("OnPlayerReceiveGold")) gold.Add(a); };
                mage ??= Unit<Hero>(b, "Mage");
                // The mage's overworld id names the party hero that receives kept loot.
                var ow = mage.OverworldId;
                var sell = p.Actions.OfType<SellLootAction>().FirstOrDefault();
                if (sell != null)
                {
                    // The keep action is the first offered action that is not the sell offer. Its
                    // arguments depend on the loot: a tome takes the hero, a gem the hero and the
                    // ability to fit it into, a rune the hero and 0, and upgrade loot nothing. Any
                    // other loot is sold. Every offered name is recorded, whether kept or sold.
                    var keep = p.Actions.First(a => a != sell);
                    kept.Add(sell.Item.Value.Name);
                    // Sampled at every offer. The last sample is taken after the tome was kept, so
                    // it shows the tome's effect on the battle hero.
                    mageMaxHealth = mage.MaxHealth;
                    return sell.Item.Value switch
                    {
                        Tome => (keep, new object[] { ow }),
                        Gem => (keep, new object[] { ow, "Fireball" }),
                        Rune => (keep, new object[] { ow, 0 }),
                        UpgradeLoot => (keep, new object[0]),
                        _ => (sell, new object[0])
                    };
                }
                var lever = b.Context.NestObjects.OfType<Interactable>().First(i => i.InteractableId.Value == "Lever");
                var treasure = b.Context.NestObjects.OfType<Interactable>().FirstOrDefault(i => i.InteractableId.Value == "Treasure" && i.IsActive);
                var hero = Current(p);
                // While the lever is active, the script only pulls it. Interact returns null when
                // the lever is not offered this prompt.
                if (lever.IsActive) return Interact(p, lever);
                // From here on the lever has been pulled, so the objective tiles and the escape
                // goal must be set.
                Assert.True(At(1, 1).IsObjectiveRelevant.Value && At(3, 1).IsObjectiveRelevant.Value);
                Assert.True(b.Local.ShouldEscape);
                Assert.Same(lever, At(2, 2).Placeables.Single());
                if (treasure == null || hero == null) return null;
                // A hero on (0,1) takes the treasure; otherwise a hero with 3 move points walks
                // there if it can.
                if (hero.Tile == At(0, 1)) return Interact(p, treasure);
                if (hero.MovePointsRemaining == 3 && p.Actions.OfType<ActivateUnitAbility>().Any(a => a.ability is MoveUnitAction && a.AvailableTargets.Contains(At(0, 1))))
                    return Move(p, At(0, 1));
                return null;
            });

            // Offer order is fixed; all six names appear because selling also records.
            Assert.Equal(new[] { "Tome of Might", "Ruby", "Gold Pouch", "Echo Shard", "Old Idol", "Rune of Thorns" }, kept);
            var partyMage = battle.Overworld.Heroes.Single(h => h.Id == mage.OverworldId);
            // The tome's gain shows as 25 both on the party hero and in the battle hero's last
            // sample.
            Assert.Equal(25, partyMage.ValueOf<int>("MaxHealth"));
            Assert.Equal(25, mageMaxHealth);
            Assert.Equal("Ruby", battle.Overworld.EquippedGems[(mage.OverworldId, "Fireball")].Name);
            Assert.Equal("Ruby", mage.Abilities.Single(a => a.StaticId == "Fireball").Gem);
            Assert.Equal("Rune of Thorns", partyMage.Runes.Single().Name);
            Assert.Equal("Rune of Thorns", mage.Runes.Single().Name);
            // 48 is the sum of the two gold events, 8 + 40.
            Assert.Equal(48, battle.Overworld.Gold);
            Assert.Equal(new[] { 8, 40 }, gold.Select(a => (int)a[1]));
        }

        [Fact]
        public void KeptLootReplacesTheChosenItemAndRune()
        {
            Hero knight = null;
            Item oldPotion = null;
            Rune fury = null;
            var battle = Play.Battle("Skirmish", (b, p) =>
            {
                // The first prompt records the Knight's one item and its one party rune, then adds
                // a potion and a rune as player loot. The offers arrive on later prompts.
                if (knight == null)
                {
                    knight = Unit<Hero>(b, "Knight");
                    oldPotion = knight.Items.Single();
                    fury = b.Overworld.Heroes.Single(h => h.Id == knight.OverworldId).Runes.Single();
                    MainGameFlow.s_instance.GameApi.AddLootToPlayer(b.Data.GetDefaultLoot("Healing Potion"));
                    MainGameFlow.s_instance.GameApi.AddLootToPlayer(b.Data.GetDefaultLoot("Rune of Thorns"));
                    return null;
                }
                var sell = p.Actions.OfType<SellLootAction>().FirstOrDefault();
                if (sell == null) return null;
                var keep = p.Actions.First(a => a != sell);
                // Keeping passes the hero and the id of what gets replaced: the old rune for a
                // rune, the old potion for anything else.
                return (keep, new object[] { knight.OverworldId, sell.Item.Value is Rune ? fury.Id : oldPotion.Id });
            });

            var partyKnight = battle.Overworld.Heroes.Single(h => h.Id == knight.OverworldId);
            var potion = Assert.Single(partyKnight.Items);
            // A new potion has replaced the old one, and the old id is listed in the battle
            // Knight's UsedItems.
            Assert.NotEqual(oldPotion.Id, potion.Id);
            Assert.Contains(oldPotion.Id, knight.UsedItems);
            Assert.Equal("Rune of Thorns", partyKnight.Runes.Single().Name);
        }

        [Fact]
        public void AFullParleyMeterIsSpentOnAnIntimidatingWordThatWakesAndStunsTheMinion()
        {
            // stage counts hero prompts. A nonzero healthBefore marks the post-parley checks as
            // pending.
            int stage = 0, healthBefore = 0;
            Minion ogre = null;
            Hero cleric = null;
            var battle = Play.Battle("Skirmish", (b, p) =>
            {
                var hero = Current(p);
                if (hero == null) return null;
                // Because of stage++, the first hero prompt hits case 0 and the second hits case
                // 1; later prompts fall through to the code below.
                switch (stage++)
                {
                    case 0:
                        // Drinking the potion leaves the bar at 1, which does not offer a parley.
                        return (Play.Cast(p, "Drink Potion"), new object[] { hero.Tile.Id });
                    case 1:
                        Assert.Equal(1, b.Local.ParleyBarFill);
                        Assert.DoesNotContain(p.Actions, a => a is ParleyAction);
                        // Adding 14 must make the meter active.
                        MainGameFlow.s_instance.GameApi.AddParley(14);
                        Assert.True(b.Local.ParleyMeterActive);
                        return null;
                }
                var parley = p.Actions.OfType<ParleyAction>().SingleOrDefault();
                // On the Cleric's first prompt, the ogre is still asleep and the parley targets
                // are exactly the tiles of the living minions.
                if (cleric == null && hero.UniqueId == "Cleric")
                {
                    (ogre, cleric) = (Unit<Minion>(b, "Ogre"), hero);
                    Assert.True(ogre.IsSleeping);
                    Assert.Equal(b.Enemy.MinionsAlive.Select(m => (NestObject)m.Tile), parley.AvailableTargets);
                    cleric.Health -= 5;
                    healthBefore = cleric.Health;
                    // The arguments are the target tile, the word and 1.
                    return (parley, new object[] { ogre.Tile.Id, "Intimidate", 1 });
                }
                // The next hero prompt after the parley checks its effects once and then clears
                // healthBefore.
                if (cleric != null && healthBefore > 0)
                {
                    Assert.Null(parley);
                    Assert.Equal(0, b.Local.ParleyBarFill);
                    Assert.False(ogre.IsSleeping);
                    Assert.True(ogre.IsStunned);
                    Assert.Equal(healthBefore + 3, cleric.Health);
                    healthBefore = 0;
                }
                return null;
            });

            Assert.NotNull(cleric);
            Assert.Equal(0, healthBefore);
            // The single parley counts once in the battle and once toward the ParleyUse
            // achievement.
            Assert.Equal(1, battle.Local.ParleyUses);
            Assert.Equal(1, battle.Overworld.AchievementsController.Progress[AchievementType.ParleyUse]);
        }

        [Fact]
        public void ParleyEffectsGiveLootKillTurnOrOnlyWakeTheMinion()
        {
            // Rarity of each item offered after the battle, in offer order.
            var rarities = new List<Rarity>();
            var done = false;
            Play.Battle("Skirmish", (b, p) =>
            {
                var sell = p.Actions.OfType<SellLootAction>().FirstOrDefault();
                if (sell != null) { rarities.Add(sell.Item.Value.Rarity); return (sell, new object[0]); }
                if (done) return null;
                var (goblin, spider, ogre, warlord) = (Unit<Minion>(b, "Goblin"), Unit<Minion>(b, "Spider"), Unit<Minion>(b, "Ogre"), Unit<Minion>(b, "Warlord"));
                Assert.True(ogre.IsSleeping);
                // An empty word returns false and leaves the ogre asleep. Intimidate also returns
                // false but wakes it.
                Assert.False(ogre.ParleyEffectUsed(""));
                Assert.True(ogre.IsSleeping);
                Assert.False(ogre.ParleyEffectUsed("Intimidate"));
                Assert.False(ogre.IsSleeping);

                // Each call applies its effect at once, outside any prompt action.
                Assert.True(warlord.ParleyEffectUsed("Charming Joke"));
                Assert.True(warlord.ParleyEffectUsed("Hilarious Joke"));
                Assert.True(warlord.ParleyEffectUsed("Hilarious Joke 2"));
                Assert.True(spider.ParleyEffectUsed("Seductive Remark 2"));
                // Seductive Remark 2 turns the spider to the player's side, and Seductive Remark
                // kills the goblin.
                Assert.Equal(b.Local.Actor, spider.Owner);
                Assert.True(goblin.ParleyEffectUsed("Seductive Remark"));
                Assert.False(goblin.IsAlive);
                done = true;
                return null;
            });

            // The offers arrive in rising rarity, one per rarity.
            Assert.Equal(new[] { Rarity.Common, Rarity.Uncommon, Rarity.Rare }, rarities);
        }
    }
}
