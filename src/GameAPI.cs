using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;
using Nest.Components.Grid;
using UntamedTactics.Domain;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using UntamedTactics.Selectors;
using System;
using System.Linq;
using System.Collections.Generic;
using Tile = UntamedTactics.Domain.Tile;

namespace UntamedTactics
{
    /// <summary>
    /// Provides a set of in game functions
    /// to interact with the game itself.
    /// </summary>
    public class GameAPI
    {
        /// <summary>
        /// Scripts read and change game state through this context; every lookup below searches its
        /// NestObjects.
        /// </summary>
        public readonly Context context;

        /// <summary>
        /// The local player is the owner of the first Hero found in NestObjects. First throws if no
        /// Hero exists, so every member using this needs at least one hero on the board.
        /// </summary>
        private Player LocalPlayer
        {
            get
            {
                return (context.NestObjects.First(
                    o => (o is Hero)
                ) as Hero).Player;
            }
        }

        public GameAPI(Context context)
        {
            this.context = context;
        }

        /// <summary>
        /// Returns the value of parley
        /// to use as a gold wallet.
        /// </summary>
        public int GetParley()
        {
            return LocalPlayer.ParleyBarFill;
        }

        /// <summary>
        /// Sets the local
        /// player as winner.
        /// </summary>
        public void WinBattle()
        {
            LocalPlayer.Won = true;
        }

        /// <summary>
        /// Adds parley to the local
        /// player wallet.
        /// </summary>
        public void AddParley(int parley)
        {
            LocalPlayer.AddParleyMeterFill(parley);
        }

        /// <summary>
        /// Returns the level
        /// of the player.
        /// </summary>
        public int GetLevel()
        {
            // The level is taken from the first hero in the active party.
            return LocalPlayer.OverworldApi.ActiveParty.Heroes[0].Level;
        }

        /// <summary>
        /// Adds an specified loot 
        /// to the current inventory.
        /// </summary>
        public void AddLootToPlayer(LootItem lootItem)
        {
            LocalPlayer.AddLoot(lootItem);
        }

        /// <summary>
        /// Returns a list of all heroes in game.
        /// </summary>
        public List<Hero> GetHeroes()
        {
            return this.context.NestObjects.OfType<Hero>().ToList();
        }

        /// <summary>
        /// Adds an ability to
        /// an existing hero.
        /// </summary>
        public void AddAbilityOnHero(string ability, int heroOverworldId)
        {
            // The hero must exist; a null result would fail at the Owner assignment.
            Hero hero = this.context.NestObjects.FirstOrDefault(
                o => (o is Hero h)
                && h.OverworldId == heroOverworldId) as Hero;

            Ability newAbility = LocalPlayer.ObjectFactory.GenerateDefaultAbility(ability);

            newAbility.Owner = hero;
            hero.Abilities.Add(newAbility);
            // AvailableAbilities is rebuilt from the full ability list after the add, so it
            // includes the new ability.
            hero.AvailableAbilities.Value = hero.Abilities.Select(
                a => (AbilityData)a
            ).ToList();
        }

        /// <summary>
        /// Sets an specified gem to
        /// a given ability.
        /// </summary>
        public void EquipGem(int heroId, int abilityId, Gem gem)
        {

            var hero = context.NestObjects.OfType<Hero>().FirstOrDefault(h => h.OverworldId == heroId);

            // An unknown hero is ignored silently, but an unknown abilityId still throws at First.
            if (hero == null) return;

            var ability = hero.Abilities.First(a => a.Id == abilityId);
            // Only the gem's name is stored on the ability.
            ability.Gem = gem.Name;
        }

        /// <summary>
        /// Get the list of spaces available for GrappleHook.
        /// </summary>
        public List<int> GetAdvantageTiles()
        {
            var heroes = this.context.NestObjects.OfType<Hero>().ToList();
            var advantageTilesForAllHeroes = new List<int>();
            heroes.ForEach(h =>
            {
                // Heroes whose turn it is are skipped; only the other heroes generate landing
                // tiles.
                if (h.IsPlaying) return;
                h.Tile.AllNeighbours.ForEach(n =>
                    {
                        // Null entries in AllNeighbours are skipped before the cast.
                        if (n == null) return;
                        var neighbor = n as Tile;
                        // A neighbour qualifies only if it holds a Unit with a different owner
                        // than the hero. The tile beyond that unit, mirrored from the hero, is the
                        // landing spot.
                        if(neighbor.Placeables != null 
                        && neighbor.Placeables.Any() 
                        && neighbor.Placeables.Any(
                            p => (
                                (p is Unit) 
                                && !((p as Unit).Owner.Id == h.Owner.Id)
                            ))) {
                            var oppositeTile = GetOppositeTile(neighbor, h.Tile);
                            if (oppositeTile != null)
                            {
                                // No de-duplication is done, so the same tile id can appear once
                                // per hero and enemy pair that points at it.
                                advantageTilesForAllHeroes.Add(
                                    oppositeTile.Id
                                );
                            }
                        }
                    });
            });
            return advantageTilesForAllHeroes;
        }

        /// <summary>
        /// Get the tile lying opposite to the origin tile across the center tile.
        /// </summary>
        public static Tile GetOppositeTile(Tile centerTile, Tile originTile)
        {
            var center = centerTile.Coordinates.Value;
            var origin = originTile.Coordinates.Value;

            // Only the center tile itself or one of its eight surrounding tiles (diagonals
            // included) can be mirrored. Anything farther returns null.
            if(Math.Abs(center.X - origin.X) > 1 
            || Math.Abs(origin.Y - center.Y) > 1)
            {
                return null;
            }

            // Mirrors the origin through the center. For example, center (3,4) and origin (2,5)
            // give (4,3). If origin equals center, the result is the center tile itself.
            var tile_x = 2 * center.X - origin.X;
            var tile_y = 2 * center.Y - origin.Y;

            // Mirroring off the board edge yields no tile, so this returns null rather than
            // letting GetTileAt fail.
            if (!centerTile.Grid.HasTileAt(tile_x, tile_y))
            {
                return null;
            }

            var oppositeTile = centerTile.Grid.GetTileAt(tile_x, tile_y) as Tile;

            return oppositeTile;
        }

        /// <summary>
        /// Returns true when a hero exists between the
        /// range of unit sleep.
        /// </summary>
        public static bool IsHeroWithinSleepRange(Unit unit)
        {
            var sleepRange = unit.ValueOf<int>(UntamedTactics.Domain.Unit.UnitAttr.SleepRange.ToString());

            // A sleep range of zero or less falls back to 10 tiles.
            if (sleepRange <= 0) sleepRange = GlobalSettings.SleepRange;

            var tilesBySleepRange = unit.Tile.Grid.GetTilesAroundByDistance(unit.Tile, sleepRange, false);

            for (int i = 0; i < tilesBySleepRange.Count; i++)
            {
                var tile = (tilesBySleepRange[i] as Tile);
                if (tile.Placeables.Exists(x => x is Hero))
                {
                    Logger.Log($"<color=red>Hero found at sleeping range {sleepRange} from unit {unit.Name}.</color>");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a list of tiles within the queen range.
        /// </summary>
        public List<int> GetQueenLanes(int heroTile, int reach, bool piercing = false, string minionId = null)
        {
            var sourceTile = context.NestObjects.First(o => o.Id == heroTile) as Tile;
            // A null or unmatched minionId leaves the minion null; the selector then receives
            // null.
            var sourceMinion = MainGameFlow.s_instance.allUnitsPool.FirstOrDefault(x => x.Id.ToString() == minionId);
            var minion = sourceMinion as Minion;
            var selector = new QueenSelector();
            // Reach is passed as both range arguments, so only that exact range is used.
            var lanes = selector.Select(sourceTile, null, reach, reach, false, minion);
            return lanes.Select(t => t.Id).ToList();
        }

        /// <summary>
        /// Returns a list of tiles along a line attack towards a target tile.
        /// </summary>
        public List<int> GetLineAttackLane(int heroTile, int targetingTile, int reach, bool piercing = false, string minionId = null)
        {
            var sourceMinion = MainGameFlow.s_instance.allUnitsPool.FirstOrDefault(x => x.Id.ToString() == minionId);
            var minion = sourceMinion as Minion;
            var sourceTile = context.NestObjects.First(o => o.Id == heroTile) as Tile;
            var targetTile = context.NestObjects.First(o => o.Id == targetingTile) as Tile;
            var selector = new LineSelector() {HasPiercing = piercing};
            var lanes = selector.Select(sourceTile, targetTile, reach, reach, false, minion);
            return lanes.Select(t => t.Id).ToList();
        }

        /// <summary>
        /// Calculates the direction of two tiles.
        /// </summary>
        public Direction CalculateDirection(int from, int to)
        {
            var sourceTile = context.NestObjects.First(o => o.Id == from) as Tile;
            var targetTile = context.NestObjects.First(o => o.Id == to) as Tile;
            var direction = Util.CalculateDirection(sourceTile, targetTile);
            return direction;
        }

        /// <summary>
        /// Gets the next tile of a given tile by direction.
        /// </summary>
        public int GetNextTileByDirection(int tileId, Direction direction)
        {
            // First throws for an unknown id. The null-conditionals only guard against an object
            // that is not a Tile.
            var tile = context.NestObjects.First(o => o.Id == tileId) as Tile;
            switch (direction)
            {
                // Returns 0 when there is no neighbour in that direction, so callers should treat
                // 0 as "no tile".
                case Direction.Left: return tile?.Left?.Id ?? 0;
                case Direction.Right: return tile?.Right?.Id ?? 0;
                case Direction.Top: return tile?.Top?.Id ?? 0;
                case Direction.Bottom: return tile?.Bottom?.Id ?? 0;
                // Diagonals are reached through two steps, vertical then horizontal. If the
                // vertical step is missing, the result is 0 even when a diagonal tile exists.
                case Direction.TopLeft: return tile?.Top?.Left?.Id ?? 0;
                case Direction.TopRight: return tile?.Top?.Right?.Id ?? 0;
                case Direction.BottomLeft: return tile?.Bottom?.Left?.Id ?? 0;
                case Direction.BottomRight: return tile?.Bottom?.Right?.Id ?? 0;
                default: return 0;
            }
        }

        /// <summary>
        /// Calculates the amount of stacks based on level.
        /// </summary>
        public static int CalculateDoTStacks(int level, int baseStacks)
        {
            // Truncated toward zero. For example, level 2 with 4 base stacks gives 4 + 2*0.75*4 =
            // 10.
            var stacks = (int)(baseStacks + (level * GlobalSettings.DamageScaleFactorDoTsPerLevel * baseStacks));
            return stacks;
        }

        /// <summary>
        /// Calculates the amount of buff stacks based on level.
        /// </summary>
        public static int CalculateBuffStacks(int level, int baseStacks)
        {
            // For example, level 2 with 4 base stacks gives 4 + 2*0.5*4 = 8.
            var stacks = (int)(baseStacks + (level * GlobalSettings.BuffScaleFactorPerLevel * baseStacks));
            return stacks;
        }

        /// <summary>
        /// Calculates the amount of damage based on level, 
        /// base value, attack and deffence values
        /// </summary>
        public static int CalculateDamage(int level, int baseValue, int attack, int defense)
        {
            // first scale applies 10% increase to the base value from skill and attack.
            var scaledBaseValue = baseValue * GlobalSettings.BaseDamageMultiplier;
            // second scale applies an increase of 40% for each level over.
            var scaledLevelValue = (int)(scaledBaseValue + (level * GlobalSettings.DamageScaleFactorPerLevel * scaledBaseValue));
            // substracts deffence value.
            var total = (scaledLevelValue + attack - defense);
            // Not clamped, so a defense higher than the scaled value gives a negative result. For
            // example, level 2, base 10, attack 5 and defense 3 give 11 scaled to 19.8, truncated
            // to 19, for a total of 21.
            return total;
        }

        /// <summary>
        /// Calculates the amount of damage based on minion related stats 
        /// base value, attack and deffence values
        /// </summary>
        public static int CalculateDamageByMinion(int level, int baseValue, int attack, int defense, DamageType sourceType,
                                    ResistanceLevel physicalRes, ResistanceLevel elementalRes, ResistanceLevel mentalRes)
        {
            // The base is scaled by 1.1 and truncated here, then the damage formula scales it by
            // 1.1 again. For example, base 10 becomes 11 here and 12.1 inside.
            var scaledBaseValue = (int)(baseValue * GlobalSettings.MinionDamageMultiplier);
            var totalDamage = CalculateDamage(level, scaledBaseValue, attack, defense, sourceType, physicalRes, elementalRes, mentalRes);
            return totalDamage;
        }

        /// <summary>
        /// Calculates the amount of damage based on level, 
        /// base value, attack and deffence values.
        /// </summary>
        public static int CalculateDamage(int level, int baseValue, int attack, int defense, DamageType sourceType,
                                    ResistanceLevel physicalRes, ResistanceLevel elementalRes, ResistanceLevel mentalRes)
        {
            // Zero or negative base damage ends at 0 before attack or resistances are applied.
            if (baseValue <= 0) return 0;
            // Pure damage ignores both defense and every resistance.
            if (sourceType == DamageType.Pure) return CalculateDamage(level, baseValue, attack, 0);
            var totalDamage = CalculateDamage(level, baseValue, attack, defense);

            bool isResWeak = false;
            bool isResStrong = false;
            bool isResImmune = false;

            // Only the resistance that matches the damage type counts. Types not listed here leave
            // the damage unmodified.
            switch (sourceType)
            {
                case DamageType.Physical:
                    if (physicalRes == ResistanceLevel.Weak) isResWeak = true;
                    else if (physicalRes == ResistanceLevel.Strong) isResStrong = true;
                    else if (physicalRes == ResistanceLevel.Immune) isResImmune = true;
                    break;
                case DamageType.Elemental:
                    if (elementalRes == ResistanceLevel.Weak) isResWeak = true;
                    else if (elementalRes == ResistanceLevel.Strong) isResStrong = true;
                    else if (elementalRes == ResistanceLevel.Immune) isResImmune = true;
                    break;
                case DamageType.Mental:
                    if (mentalRes == ResistanceLevel.Weak) isResWeak = true;
                    else if (mentalRes == ResistanceLevel.Strong) isResStrong = true;
                    else if (mentalRes == ResistanceLevel.Immune) isResImmune = true;
                    break;
            }

            // one and a half damage
            if (isResWeak)
            {
                // Truncated. For example, 21 becomes 31.
                totalDamage = (int)(totalDamage * GlobalSettings.WeaknessModifier);
            }
            // half damage
            else if (isResStrong)
            {
                // Truncated. For example, 21 becomes 10.
                totalDamage = (int)(totalDamage * GlobalSettings.ResistanceModifier);
            }
            // no damage
            else if (isResImmune)
            {
                totalDamage = 0;
            }

            return totalDamage;
        }

        /// <summary>
        /// Calculates the amount of healing based on level, 
        /// base value, attack.
        /// </summary>
        public static int CalculateHealing(int level, int baseValue, int attack, int defense)
        {
            // first scale keeps the base value unchanged.
            var scaledBaseValue = baseValue * GlobalSettings.BaseHealingMultiplier;
            // second scale applies an increase of 40% for each level over.
            var scaledLevelValue = (int)(scaledBaseValue + (level * 0.4 * scaledBaseValue));
            // Half of attack is added after truncation. For example, level 1, base 10 and attack 5
            // give 14 + 2 = 16.
            var scaledAttackValue = scaledLevelValue + (int)(attack * GlobalSettings.HealingAttackMultiplier);
            return scaledAttackValue;
        }

        /// <summary>
        /// Accounts for the tiles reachable by a unit using a specified ability.
        /// </summary>
        public List<int> GetAbilityReach(int unitId, int abilityId)
        {
            // Both the unit and the ability must exist, because First throws otherwise.
            var unit = context.NestObjects.First(o => o.Id == unitId) as Unit;
            var ability = unit.Abilities.First(a => a.Id == abilityId);
            var reachableTiles = ability.ReachableTiles(unit.Tile);
            return reachableTiles.Select(t => t.Id).ToList();
        }

        /// <summary>
        /// Gets the path to walk between two tiles.
        /// </summary>
        public List<int> GetWalkPath(int unitId, int tileId)
        {
            var unit = context.NestObjects.First(o => o.Id == unitId) as Unit;
            var tile = context.NestObjects.First(o => o.Id == tileId) as Tile;
            var path = unit.GetPathTo(tile);

            // An unreachable tile gives an empty list instead of null.
            if (path == null) return new List<int>();

            var destination = unit.GetPathTo(tile);

            return destination.Select(t => t.Id).ToList();
        }

        /// <summary>
        /// Accounts for the tiles reachable from 
        /// a specified tile given its movement points.
        /// </summary>

        public List<int> GetWalkPathBetweenTiles(int unitId, int originTileId, int targetTileId)
        {
            var nestObjects = context.NestObjects;

            // These checks return an empty list for any unknown id, so the First calls below
            // cannot throw for a missing object.
            if (nestObjects.All(o => o.Id != unitId)) return new List<int>();
            if (nestObjects.All(o => o.Id != originTileId)) return new List<int>();
            if (nestObjects.All(o => o.Id != targetTileId)) return new List<int>();

            var unit = context.NestObjects.First(o => o.Id == unitId) as Unit;
            var originTile = context.NestObjects.First(o => o.Id == originTileId) as Tile;
            var targetTile = context.NestObjects.First(o => o.Id == targetTileId) as Tile;

            var movementPoints = unit.ValueOf<int>(UntamedTactics.Domain.Unit.UnitAttr.Move.ToString());

            // The search limit is the unit's Move attribute plus one.
            var path = Pathfinder.ApproachTile(originTile, targetTile, 400, unit.CanWalkToTile, null, false, movementPoints + 1);

            return path.Select(t => t.Id).ToList();
        }

        /// <summary>
        /// Returns a list of all possible tiles at a given range in a circle shape.
        /// </summary>
        public List<int> GetCircleRange(int tileId, int range)
        {
            // True when the tile exists. A missing tile returns null, not an empty list.
            var tileFound = context.NestObjects.Any(o => o.Id == tileId);
            if (tileFound)
            {
                var tile = context.NestObjects.First(o => o.Id == tileId) as Tile;
                return tile.Grid.GetTilesAroundByDistance(tile, range, true).Select(
                    t => t.Id
                ).ToList();
            }

            return null;
        }

        /// <summary>
        /// Returns a list of all possible tiles at a given range in a square shape.
        /// </summary>
        public List<int> GetSquareRange(int tileId, int range)
        {
            // True when the tile exists. A missing tile returns null.
            var tileFound = context.NestObjects.Any(o => o.Id == tileId);

            if (tileFound)
            {
                var tile = context.NestObjects.First(o => o.Id == tileId) as Tile;
                return tile.Grid.GetTilesAroundBySearch(tile, range, true).Select(
                   t => t.Id
                ).ToList();
            }

            return null;
        }

        /// <summary>
        /// Returns a list of all neighbour tiles from a single tile.
        /// </summary>
        public List<int> GetNeighbourTiles(int tileId)
        {
            // True when the tile exists. A missing tile returns null.
            var tileFound = context.NestObjects.Any(o => o.Id == tileId);

            if (tileFound)
            {
                var tile = context.NestObjects.First(o => o.Id == tileId) as Tile;
                // Null entries in AllNeighbours are skipped, as in the other neighbour scans.
                return tile.AllNeighbours.Where(t => t != null).Select(
                   t => t.Id
                ).ToList();
            }

            return null;
        }
    }
}
