/*
 * Builds battle objects (heroes, minions, obstacles, interactables and loot chests) from
 * game-design data, and picks random loot from the design tables. The constructor stores the data
 * controller, context and loot controller and publishes the factory as the static Instance, which
 * the static methods read for gem lookups, loot generation and the shared heroGearScaling total. A
 * unit flows through GenerateUnit: it picks basic or advanced abilities by difficulty, builds a
 * Hero or Minion, and copies its attributes. A minion is then scaled, made elite if asked, and
 * given loot and status effects. Every unit is then healed to full, has its core stats made
 * unsigned, is registered, placed on its tile and gets its runes. Each hero adds its gear scaling
 * to heroGearScaling, so heroes generated before minions raise those minions' scale level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;
using Nest.Core.Util;
using Nest.Core.Factories;
using UntamedTactics.Domain;
using UntamedTactics.Overworld;
using UntamedTactics.Overworld.Domain.GameDesign;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using Unit = UntamedTactics.Domain.Unit;
using Hero = UntamedTactics.Domain.Hero;
using Minion = UntamedTactics.Domain.Minion;
using Obstacle = UntamedTactics.Domain.Obstacle;

namespace UntamedTactics.Generation
{
    public class ObjectFactory 
    {
		private readonly IGameDataController dataController;
		private readonly Nest.Core.Domain.Context context;
        public readonly LootController lootController;

        /// <summary>
        /// Running total that grows by the gear scaling of each hero generated; each minion
        /// generated afterwards adds the whole total to its scale level.
        /// </summary>
        public int heroGearScaling;
        /// <summary>
        /// Overwritten by every constructor call, so the static methods use whichever factory was
        /// built last.
        /// </summary>
        public static ObjectFactory Instance {get; private set;}
        public ObjectFactory(IGameDataController dataController, Context context, LootController lootController)
        {
            this.dataController = dataController;
            this.context = context;
            this.lootController = lootController;
            this.heroGearScaling = 0;

            Instance = this;
        }
        #region Stats

        /// <summary>
        /// Copies each attribute by the attribute's own Name rather than its dictionary key, unlike
        /// GenerateAbility; null data is logged and gives null.
        /// </summary>
        public static StatusEffect GenerateStatusEffect(DataObject data)
        {
            if(data == null)
            {
                Logger.LogError("[ObjectFactory] Status effect data is null");
                return null;
            }

            var buff = new StatusEffect(data.Name);

            foreach(var v in data.Attributes)
            {
                buff.UpdateValue(v.Value.Name, v.Value.Value.Value);
            }
            return buff;
        }

        /// <summary>
        /// Yields null when the data controller has no entry for the tile's type; otherwise wraps
        /// that type's default buff data.
        /// </summary>
        public TileEffect GenerateTileEffectForTile(Tile tile)
        {
            if(!dataController.HasData(tile.Type)) return null;
            var dataBuff = dataController.GetDefaultBuff(tile.Type);
            var tileEffect = new TileEffect(tile.Type, dataBuff);

            return tileEffect;
        }

        /// <summary>
        /// If the lookup yields null, GenerateStatusEffect logs an error and this also returns
        /// null.
        /// </summary>
        public StatusEffect GenerateDefaultStatusEffect(string staticId)
        {
            return GenerateStatusEffect(dataController.GetDefaultBuff(staticId));
        }
        public DataObject GetDefaultBuff(string staticId)
        {
            return dataController.GetDefaultBuff(staticId);
        }

        /// <summary>
        /// Attributes are copied by dictionary key after construction, so a Gem attribute in the
        /// data is what triggers the gem step below; that step reads the static Instance and needs
        /// a constructed factory.
        /// </summary>
        public static Ability GenerateAbility(AbilityData abilityData)
        {
            var ability = new Ability(abilityData.Name, 3, 0);

            foreach(var v in abilityData.Attributes)
            {
                ability.UpdateValue(v.Key, v.Value.Value.Value);
            }

            if(!String.IsNullOrEmpty(ability.Gem) && Instance.dataController != null)
            {
                var gemObject = Instance.dataController.GetDefaultObject(ability.Gem);
                // The 'as' cast gives null if the object is not a Gem; ApplyGemEffects then does
                // nothing.
                var gemRecipe = gemObject as Gem;

                Logger.Log($"[ObjectFactory] Applying Gem #{ability.Gem} ({gemRecipe?.DisplayName}) on ability {ability.StaticId}", 1);
                ability.ApplyGemEffects(gemRecipe);
            }

            return ability;
        }

        /// <summary>
        /// Re-runs the same gem lookup and ApplyGemEffects as GenerateAbility on an existing
        /// ability, going through Instance rather than this factory.
        /// </summary>
        public void UpdateAbilityMidGame(Ability ability)
        {
            if(!String.IsNullOrEmpty(ability.Gem) && Instance.dataController != null)
            {
                var gemObject = Instance.dataController.GetDefaultObject(ability.Gem);
                var gemRecipe = gemObject as Gem;

                Logger.Log($"<color=magenta>[ObjectFactory][loot] Updating Gem ({gemRecipe?.DisplayName}) on ability {ability.ToString()}</color>", 1);
                ability.ApplyGemEffects(gemRecipe);
            }
        }

        public Ability GenerateDefaultAbility(string staticId)
        {
            return GenerateAbility(dataController.GetDefaultAbility(staticId));
        }

        /// <summary>
        /// With no owner both factors stay 1. With an owner they come from the active session, and
        /// the unit is always built as non-elite with this factory's context.
        /// </summary>
        public UntamedTactics.Domain.Unit GenerateUnit(UntamedTactics.Overworld.Domain.GameDesign.Unit data, Tile tile, PlayerActor owner = null)
        {
            int levelScale = 1;
            // Here we give the "pass" "levelScale" at tilemap generation when populating the owner
            int diffScale = 1;
            if(owner != null)
            {
                // With an owner, the session factors replace the default of 1. If the player or
                // API is missing, the level scale stays 1 and the difficulty becomes 0.
                levelScale = (owner.Player as Player)?.OverworldApi?.ActiveSession.LevelScaleFactor ?? 1;
                diffScale = (owner.Player as Player)?.OverworldApi?.ActiveSession.CurrentDifficultyFactor ?? 0;
            }

            return GenerateUnit(data, tile, context, owner, levelScale, false, diffScale);
        }
        /// <summary>
        /// Later steps depend on the order: Health is set from the final MaxHealth only after every
        /// scaling step, and runes are added last, after registration and placement.
        /// </summary>
        public static UntamedTactics.Domain.Unit GenerateUnit(UntamedTactics.Overworld.Domain.GameDesign.Unit data, Tile tile, Context context, PlayerActor owner = null,
            int levelScaling = 1, bool isElite = false, int difficultyScaling = 1)
        {
            var abilities = new List<Ability>();

            var abilitiesList = new List<AbilityData>();
            
            // Heroes always take the basic list. Other units take the basic list below difficulty
            // 2 and the advanced list from 2 up; for example, a minion at difficulty 3 uses
            // AbilitiesAdvanced. A null list leaves the unit with no abilities.
            if(data is UntamedTactics.Overworld.Domain.GameDesign.Battle.Hero || difficultyScaling < 2)
            {
                if(data.Abilities != null) abilitiesList = data.Abilities;
            }
            else if(difficultyScaling > 1)
            {
                if(data.AbilitiesAdvanced != null) abilitiesList = data.AbilitiesAdvanced;
            }

            // Dropping null entries here means every AbilityData reaching GenerateAbility is
            // non-null.
            abilitiesList = abilitiesList.Where(a => a != null).ToList();

            if(abilitiesList.Any())
            {
                foreach( var a in abilitiesList )
                {
                    if(a == null) continue; 
                    var ability = GenerateAbility(a);
                    abilities.Add(ability);
                }
            }

            Ability reactAbility = null;

            // When the first branch fails for lack of a basic reaction, a hero at difficulty 2 or
            // more still falls through to ReactAbilityAdvanced. A minion at difficulty 1 with no
            // basic reaction gets none.
            if(data.ReactAbility != null && (data is UntamedTactics.Overworld.Domain.GameDesign.Battle.Hero || difficultyScaling < 2))
                reactAbility = GenerateAbility(data.ReactAbility);
            else if(difficultyScaling > 1 && data.ReactAbilityAdvanced != null)
                reactAbility = GenerateAbility(data.ReactAbilityAdvanced);

            UntamedTactics.Domain.Unit spawn;

            switch(data)
            {
                // Power is forced to 0 after the data attributes are copied, so any Power in the
                // data is overwritten. Effects are added as composite effects with no status
                // effect. The hero's gear scaling is then added to the factory total that later
                // minions use.
                case UntamedTactics.Overworld.Domain.GameDesign.Battle.Hero hData:
                {
                    // Create Hero
                    spawn = new Hero(hData.Name, abilities, reactAbility, hData.Id, null, owner);
                    foreach(var v in hData.Attributes)
                    {
                        spawn.UpdateValue(v.Key, v.Value.Value.Value);
                    }

                    spawn.UpdateValue(Hero.HeroAttr.Power.ToString(), 0);

                    ((Hero)spawn).Items.AddRange(hData.Items.ToList());

                    var effects = hData.Effects;
                    if(effects.Any())
                        effects.ForEach(p =>  {
                            ((Hero)spawn).AddCompositeEffect(GenerateCompositeEffect(null, p), spawn);
                        });

                    // Now hack away for lv scaling

                    Instance.heroGearScaling += UntamedTactics.Domain.GlobalSettings.GetGearScaling(spawn as Hero);

                    break;
                }
                // The order is attributes, Elite flag, scaling, elitify, Level, health multiplier,
                // loot, then status effects. The stored Level is the plain levelScaling, without
                // the elite bonus or gear scaling used for stats.
                case UntamedTactics.Overworld.Domain.GameDesign.Battle.Minion mData:
                {
                    // create Minion
                    spawn = new Minion(data.Name, abilities, reactAbility, mData.Id, null, owner, data.IsMoveable);

                    // Set Attributes
                    foreach(var v in data.Attributes)
                        spawn.UpdateValue(v.Key, v.Value.Value.Value);
                    
                    // See if Unit is Elite
                    spawn.UpdateValue(Unit.UnitAttr.Elite.ToString(), isElite);

                    // Scale Unit's attributes. Elite scaling +1 level
                    var scaleLevel = isElite || spawn.Boss ? levelScaling + GlobalSettings.EliteLevelScaling : levelScaling;

                    // Apply Factory Scaling for gear
                    scaleLevel += Instance.heroGearScaling;

                    // Elite or boss minions add EliteLevelScaling before the gear total; with
                    // levelScaling 2, EliteLevelScaling 1 and heroGearScaling 3, stats scale at
                    // level 6 while Level is still set to 2.
                    ScaleUnit(spawn, scaleLevel, diffScale: difficultyScaling);
                    
                    // Only difficulty exactly 3 uses the very-hard rune amount; any other
                    // difficulty uses EliteRuneAmount.
                    if(isElite)
                    {
                        // Elitify
                        var eliteRuneAmount = // On Nightmare they change statuses depending the gear so they are like mini mooses
                        difficultyScaling == 3 ? GlobalSettings.VeryHardEliteRuneAmount : GlobalSettings.EliteRuneAmount;

                        spawn.Elitify(runeAmount: eliteRuneAmount);
                    }

                    // Status Effects

                    //Set levle attr
                    spawn.UpdateValue(Unit.UnitAttr.Level.ToString(), levelScaling);
                    
                    // Raise max health by 30%
                    spawn.UpdateValue(Unit.UnitAttr.MaxHealth.ToString(), 
                        (int)(spawn.ValueOf<int>(Unit.UnitAttr.MaxHealth.ToString())*GlobalSettings.MinionHealthMultiplier));

                    // The health multiplier above truncates to int, so a multiplier of 1.3 turns
                    // MaxHealth 45 into 58. Loot is rolled once, here at creation, and only when
                    // the data defines a drop.
                    if(mData.Loot != null)
                    {
                        ((Minion)spawn).Loot = GenerateMinionLoot(mData.Loot, levelScaling);
                    }

                    var statusEffects = mData.StatusEffects;

                    // Each status effect data entry becomes a fresh StatusEffect applied to the
                    // minion, which is also passed as the second argument.
                    if(statusEffects != null && statusEffects.Any())
                    {
                        statusEffects.ForEach(f => 
                        {
                            spawn.ApplyStatusEffect(GenerateStatusEffect(f), spawn, null);
                        });
                    }

                    break;
                }
                // Any unit data that is neither a hero nor a minion throws before anything is
                // healed, registered or placed.
                default: 
                    throw new InvalidOperationException("Data given is neither UnitOwner nor Minion");
            }

            // Heal unit to max (FINAL)
            spawn.UpdateValue(Unit.UnitAttr.Health.ToString(), 
                spawn.ValueOf<int>(Unit.UnitAttr.MaxHealth.ToString()));

            // Runs after Health has been set from the final MaxHealth, so the stats are marked
            // unsigned only once their scaled values are in place.
            MakeUnsigned(spawn);

            // The factory's context is used here, whereas obstacles and interactables register
            // with the tile's own context.
            context.RegisterNestObject(spawn);
            tile.PlaceUnit(spawn);

            // Rune effects come after healing, so the Health set above reflects MaxHealth before
            // any rune effect is added.
            ApplyRunesOnUnit(data, spawn, difficultyScaling);

            return spawn;
        }

        
        /// <summary>
        /// Gives an empty list or a list with one item. The Nothing type returns before any roll,
        /// so no random number is drawn for it.
        /// </summary>
        private static List<LootItem> GenerateMinionLoot(LootDrop lootDrop, int scale)
        {
            List<LootItem> loot = new List<LootItem>();

            if(lootDrop.LootType == LootDrop.LootDropType.Nothing) return loot;

            // The roll is an integer from 0 to 99. The item drops when the roll is below
            // BaseDropChance, so a chance of 0 never drops.
            var lootChance = Nest.Core.Util.RNG.Range(0, 100);

            // With BaseDropChance 25, rolls 0 to 24 drop an item and rolls 25 to 99 do not, a 25
            // in 100 chance.
            if(lootChance >= lootDrop.BaseDropChance) return loot;

            LootItem itemDrop = null;
            // RandomCommon and RandomEquipment make the same request for common loot. SpecificItem
            // is looked up by id in the data controller, and a type with no case leaves itemDrop
            // null.
            switch(lootDrop.LootType)
            {
                case LootDrop.LootDropType.SpecificItem:
                    itemDrop = Instance.dataController.GetDefaultLoot(lootDrop.SpecificLootId);
                break;

                case LootDrop.LootDropType.RandomCommon:
                    itemDrop = Instance.lootController.GenerateRandomLoot(Rarity.Common);
                break;

                case LootDrop.LootDropType.RandomGem:
                    itemDrop = Instance.lootController.GenerateRandomLootGem();
                break;

                case LootDrop.LootDropType.RandomRune:
                    itemDrop = Instance.lootController.GenerateRandomLootRune();
                break;

                case LootDrop.LootDropType.RandomItem:
                    itemDrop = Instance.lootController.GenerateRandomLootItem();
                break;

                case LootDrop.LootDropType.RandomEquipment:
                    itemDrop = Instance.lootController.GenerateRandomLoot(Rarity.Common);
                break;

                case LootDrop.LootDropType.RandomGold:
                    itemDrop = Instance.lootController.GenerateGold(Rarity.Common);
                break;
                case LootDrop.LootDropType.Artefact:
                    itemDrop = Instance.lootController.GenerateArtefact();
                break;
            }
            
            // A null from any source, including an unknown specific id, yields an empty list
            // rather than a list holding null.
            if(itemDrop != null)
                loot.Add(itemDrop);
            
            return loot;
        }

        /// <summary>
        /// Only MaxHealth is scaled on obstacles, using the same factor formula as units.
        /// </summary>
        private static void ScaleObstacle(Obstacle obst, int level, int diffScale)
        {
            ScaleStat(obst, "MaxHealth", GlobalSettings.CalculateScaleFactor("MaxHealth", level, diffScale));
        }
        /// <summary>
        /// Reads the stat as an int and truncates the product toward zero; for example, 15 times
        /// 0.9 gives 13.
        /// </summary>
        private static void ScaleStat(Obstacle obst, string statName, double scaleFactor)
        {
            var baseScale = obst.ValueOf<int>(statName);
            var computedScale = (int)(baseScale*scaleFactor);

            obst.UpdateValue(statName, computedScale);
        }

        /// <summary>
        /// Each stat named in Scaling_ScalableFactors is scaled on its own with its own factor for
        /// the same level and difficulty.
        /// </summary>
        private static void ScaleUnit(UntamedTactics.Domain.Unit unit, int level, int diffScale = 1)
        {
            GlobalSettings.Scaling_ScalableFactors.ForEach(f => 
            {
                ScaleStat(unit, f, GlobalSettings.CalculateScaleFactor(f, level, diffScale));
            });
        }

        /// <summary>
        /// Same truncating multiply as the obstacle overload; a base of 0 stays 0 whatever the
        /// factor.
        /// </summary>
        private static void ScaleStat(UntamedTactics.Domain.Unit unit, string statName, double scaleFactor)
        {
            var baseScale = unit.ValueOf<int>(statName);
            var computedScale = (int)(baseScale*scaleFactor);

            unit.UpdateValue(statName, computedScale);
        }

        /// <summary>
        /// Difficulty below 2 takes the basic runes and any higher value the advanced set. Both
        /// branches set the Runes attribute, to the rune names or to an empty list, so it is always
        /// present afterwards.
        /// </summary>
        private static void ApplyRunesOnUnit(UntamedTactics.Overworld.Domain.GameDesign.Unit data, 
            UntamedTactics.Domain.Unit unit, int difficultyScaling = 1)
        {
            // Apply RUNES (And Gear, they are runes)
            var runes = new List<Rune>();
            if(difficultyScaling < 2) runes = data.Runes; 
            else if(difficultyScaling > 1) runes = data.RunesAdvanced;
                
            if (runes != null && runes.Any())
            {
                runes.ForEach(r => 
                {
                    r.Effects.ForEach(f => 
                    {
                        var eff = GenerateCompositeEffect(null, f);
                        unit.AddCompositeEffect(eff, unit);
                    });
                });

                unit.UpdateValue(UntamedTactics.Domain.Unit.UnitAttr.Runes.ToString(), runes.Select(r => r.Name).ToList());
            }
            else
            {
                unit.UpdateValue(UntamedTactics.Domain.Unit.UnitAttr.Runes.ToString(), new List<string>());
            }
        }

        /// <summary>
        /// Expects all eight attributes to exist on the unit, since each is dereferenced without a
        /// check.
        /// </summary>
        private static void MakeUnsigned(UntamedTactics.Domain.Unit unit)
        {
            unit.AttributeOf(Unit.UnitAttr.CritChance.ToString()).Value.MakeUnsigned();
            unit.AttributeOf(Unit.UnitAttr.CritDamage.ToString()).Value.MakeUnsigned();
            unit.AttributeOf(Unit.UnitAttr.Attack.ToString()).Value.MakeUnsigned();
            unit.AttributeOf(Unit.UnitAttr.Defense.ToString()).Value.MakeUnsigned();
            unit.AttributeOf(Unit.UnitAttr.Dodge.ToString()).Value.MakeUnsigned();
            unit.AttributeOf(Unit.UnitAttr.MaxHealth.ToString()).Value.MakeUnsigned();
            unit.AttributeOf(Unit.UnitAttr.Move.ToString()).Value.MakeUnsigned();
            unit.AttributeOf(Unit.UnitAttr.Speed.ToString()).Value.MakeUnsigned();
        }

        #endregion 

        #region Loot

        /// <summary>
        /// Picks uniformly among the Item entries of AllLoot, with the exclusive upper bound of
        /// RNG.Range used as an index.
        /// </summary>
        public LootItem GenerateRandomLootItem()
        {
            var items = dataController.GameDesign.AllLoot.OfType<Item>().ToList();
            return items[RNG.Range(0, items.Count)];
        }

        public LootItem GenerateRandomLoot()
        {
            var loot = dataController.GameDesign.AllLoot;
            return loot[RNG.Range(0, loot.Count)];
        }

        /// <summary>
        /// Filters by rarity before the uniform pick, so each item of that rarity is equally
        /// likely.
        /// </summary>
        public LootItem GenerateRandomLootOfRarity(Rarity rarity)
        {
            var loot = dataController.GameDesign.AllLoot.Where(l => l.Rarity == rarity).ToList();
            return loot[RNG.Range(0, loot.Count)];
        }

        /// <summary>
        /// Matches the id against loot Name and gives null when none matches; with duplicates, the
        /// first in AllLoot wins.
        /// </summary>
        public LootItem GenerateDefaultLoot(string lootId)
        {
            var loot = dataController.GameDesign.AllLoot.FirstOrDefault(l => l.Name == lootId);
            
            return loot;
        }
        #endregion 
       
        #region UNITY

        public UntamedTactics.Overworld.Domain.GameDesign.Battle.Obstacle GetDefaultObstacleData(string staticId)
        {
            return dataController.GetDefaultObstacle(staticId);
        }
        public DataObject GetDefaultObject(string staticId)
        {
            return dataController.GetDefaultObject(staticId);
        }

        public UntamedTactics.Overworld.Domain.GameDesign.Unit GetDefaultUnitData(string staticId)
        {
            return dataController.GetDefaultUnit(staticId);
        }

        /// <summary>
        /// After a hero's data is swapped for the party's version, the unit goes through the
        /// instance GenerateUnit, so level and difficulty come from the owner's session.
        /// </summary>
        public UntamedTactics.Domain.Unit GenerateDefaultUnit(string staticId, Tile tile, PlayerActor owner = null)
        {
            var dat = dataController.GetDefaultUnit(staticId);

            if(dat is UntamedTactics.Overworld.Domain.GameDesign.Battle.Hero)
            {
                // A hero needs an owner whose Player has an active party. If the party has no hero
                // with that display name, the default data stays.
                var heroes = (owner.Player as Player).OverworldApi.ActiveParty.Heroes;
                var hero = heroes.FirstOrDefault(h => h.DisplayName == dat.DisplayName);
                if(hero != null) dat = hero;
            }

            return GenerateUnit(dat, tile, owner);
        }

        /// <summary>
        /// The status effect may be null, as every caller in this class passes.
        /// </summary>
        public static CompositeEffect GenerateCompositeEffect(StatusEffect statusEffect, CompositeEffectData data)
        {
            return new CompositeEffect(data, statusEffect);
        }

        /// <summary>
        /// Copies attributes by key, places the interactable, and only then registers it with the
        /// tile's own context.
        /// </summary>
        public static IInteractable GenerateInteractable(DataObject data, Tile tile)
        {
            var i = new Interactable(data.Name, null);

            foreach(var v in data.Attributes)
            {
                i.UpdateValue(v.Key, v.Value.Value.Value);
            }

            tile.PlaceUnit(i);

            tile.Context.RegisterNestObject(i);

            return i;
        }

        /// <summary>
        /// Scaling runs only when scale exceeds 1 or diffScale is positive, so the defaults of 0
        /// and 0, or scale 1 with diffScale 0, leave health as in the data.
        /// </summary>
        public static Obstacle GenerateObstacle(UntamedTactics.Overworld.Domain.GameDesign.Battle.Obstacle data, Tile tile, int scale = 0, int diffScale = 0)
        {

            var o = new Obstacle(data.Name, data.Destructible, data.Health, data.Movable, data.DisablesTile, data.IsUntargetable);

            foreach(var v in data.Attributes)
            {
                o.UpdateValue(v.Key, v.Value.Value.Value);
            }

            if(scale > 1 || diffScale > 0) ScaleObstacle(o, scale, diffScale);

            tile.PlaceUnit(o);

            tile.Context.RegisterNestObject(o);

            return o;
        }

        /// <summary>
        /// When the tile has no free spot, nothing is created and the loot list is not placed
        /// anywhere.
        /// </summary>
        public void GenerateLootPickup(List<LootItem> loot, Tile tile)
        {
            if(!tile.HasFreeSpot) return;

            var interactable = Interactable.GenerateLootChest(loot, tile.Context);
            tile.PlaceUnit(interactable);
            tile.Context.RegisterNestObject(interactable);
        }
        #endregion
    }
}
