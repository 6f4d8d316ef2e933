/*
 * Builds a battle from an encounter description: it creates the tile grid, places the party's
 * heroes, enemy units, obstacles and interactables, then flags objective units or tiles according
 * to the win condition. SetupEncounter must run first, because it assigns the static Grid that
 * GetSpawnTile, ActivateEscapeTiles and the marking methods read. Enemies with a positive spawn
 * delay are not created at once. They are queued in delayedSpawns, and each TickDelayedSpawns call
 * counts them down and creates each unit when its counter reaches zero. For InteractAndEscape
 * encounters, setup also clears and refills targetInteractableIds on the encounter's selected
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Nest.Core.Domain;
using Nest.Core.Events;
using Nest.Core.Logging;
using Nest.Core.Util;
using Nest.Components.Grid;
using UntamedTactics.Domain;

using Data = UntamedTactics.Overworld.Domain;
using Tile = UntamedTactics.Domain.Tile;

namespace UntamedTactics.Generation
{
    public class BattleSetup
    {
        private readonly Context context;
        private readonly ObjectFactory factory;
        private readonly ISessionController sessionController;

        /// <summary>
        /// Static, so every instance shares the same grid, and each SetupEncounter call replaces
        /// it.
        /// </summary>
        public static Grid Grid { get; private set; }

        /// <summary>
        /// Reads the controller's current session on every access instead of caching it.
        /// </summary>
        private Overworld.Domain.SaveState.Session Session => this.sessionController.CurrentSession;
        
        /// <summary>
        /// Each entry holds the spawn tile, the unit data and the number of ticks left before the
        /// unit appears.
        /// </summary>
        private List<Tuple<Tile, Overworld.Domain.GameDesign.Unit, int>> delayedSpawns = new List<Tuple<Tile, Overworld.Domain.GameDesign.Unit, int>>();
        
        public BattleSetup(Context context, ObjectFactory factory, ISessionController sessionController)
        {
            this.context = context;
            this.factory = factory;
            this.sessionController = sessionController;
        }
        
        public void SetupEncounter(Data.GameDesign.WorldSetup.BattleEncounter encounter)
        {
            // The grid must exist before any spawning, because every spawn step resolves its tiles
            // through the static Grid.
            Grid = CreateGrid(encounter.Map);
            
            SetupPlayer(encounter);
            var enemies = SetupEnemies(encounter);
            SetupObstacles(encounter);
            SetupInteractables(encounter);

            switch (encounter.WinCondition)
            {
                case Data.GameDesign.WinCondition.DefeatSingle:
                case Data.GameDesign.WinCondition.SurviveUntilPlayerTurns:
                {
                    // The target is matched by UniqueId only among units spawned immediately, so a
                    // target whose spawn is delayed is not found here and the warning is logged.
                    var target = enemies.FirstOrDefault(e => e.UniqueId == encounter.Map.SelectedLayout.TargetEnemy);

                    if (target != null)
                    {
                        target.IsObjectiveRelevant.Value = true;
                    }
                    else
                    {
                        Logger.LogWarning($"[Battle Setup] Target enemy in Defeat Single map {encounter.Map.DisplayName}#{encounter.Map.Name} has no reference");
                    }
                    break;
                }
                // SurviveUntilEscape and EscapeThroughTiles mark tiles the same way.
                case Data.GameDesign.WinCondition.SurviveUntilEscape:
                    MarkEscapeTiles(encounter.Map.SelectedLayout.EscapeTiles, Grid);
                    break;
                case Data.GameDesign.WinCondition.EscapeThroughTiles:
                    MarkEscapeTiles(encounter.Map.SelectedLayout.EscapeTiles, Grid);
                    break;
                case Data.GameDesign.WinCondition.InteractAndEscape:
                    MarkInteractAndEscapeTiles(encounter.Map.SelectedLayout.EscapeTiles, Grid);
                    break;
            }
        }

        /// <summary>
        /// Unlike MarkEscapeTiles, this also pushes the flag through UpdateValue under the key
        /// "isobjectiverelevant". It reads the static Grid, so it needs SetupEncounter to have run.
        /// </summary>
        public static void ActivateEscapeTiles(List<Data.GameDesign.WorldSetup.BattleMap.Position> positions)
        {
            Grid.Tiles.ForEach(t =>
            {
                // A tile matches only when both X and Y are equal, and every tile scans the whole
                // position list.
                if (positions.Any(p => p.X == t.Coordinates.Value.X && p.Y == t.Coordinates.Value.Y))
                {
                    ((Tile) t).IsObjectiveRelevant.Value = true;
                    ((Tile) t).UpdateValue("isobjectiverelevant", true);
                }
            });
        }
        
        private void MarkEscapeTiles(List<Data.GameDesign.WorldSetup.BattleMap.Position> position, Grid grid)
        {
            grid.Tiles.ForEach(t =>
            {
                if (position.Any(p => p.X == t.Coordinates.Value.X && p.Y == t.Coordinates.Value.Y))
                {
                    ((Tile) t).IsObjectiveRelevant.Value = true;
                }
            });
        }
        
        /// <summary>
        /// Sets IsObjectiveTriggerdObject rather than IsObjectiveRelevant, so these tiles act as
        /// triggers for the interact-then-escape objective.
        /// </summary>
        private void MarkInteractAndEscapeTiles(List<Data.GameDesign.WorldSetup.BattleMap.Position> position, Grid grid)
        {
            grid.Tiles.ForEach(t =>
            {
                if (position.Any(p => p.X == t.Coordinates.Value.X && p.Y == t.Coordinates.Value.Y))
                {
                    ((Tile) t).IsObjectiveTriggerdObject.Value = true;
                }
            });
        }
        
        private Grid CreateGrid(Data.GameDesign.WorldSetup.BattleMap map)
        {
            var grid = new Grid(this.context);
            
            grid.ConstructGrid(map.Width, map.Length, () => new Tile(grid));
            grid.Tiles.ForEach(t =>
            {
                var tile = (Tile) t;
                // First throws if the map has no entry for a grid coordinate, so the map must
                // describe every cell of the Width by Length grid.
                var types = map.Tiles.First(ti => ti.Position.X == tile.Coordinates.Value.X && ti.Position.Y == tile.Coordinates.Value.Y).Types;
                // A random index chooses one of the types listed for this cell. The tile effect is
                // generated only after the type has been set.
                tile.Type = types[RNG.Range(0, types.Count)];
                tile.TileEffect = this.factory.GenerateTileEffectForTile(tile);
            });
            
            return grid;
        }

        private void SetupPlayer(Data.GameDesign.WorldSetup.BattleEncounter encounter)
        {
            var player = this.context.Players[0];
            // The player's spawn tiles are shuffled, so heroes without a named spawn land on
            // random player spawns.
            var heroSpawnTiles = GetHeroSpawns(encounter.Map).Randomize().ToList();
            var heroesToSpawn = Session.Party.Heroes.ToList();

            // The first pass fills spawns that name a specific hero. Iterating a ToList copy lets
            // the loop remove entries from heroSpawnTiles. For example, with spawns A "Knight", B
            // "" and party Knight and Archer, Knight takes A and Archer later takes B.
            heroSpawnTiles
                .Where(s => !string.IsNullOrEmpty(s.Item2))
                .ToList()
                .ForEach(spawn =>
                {
                    var hero = heroesToSpawn.FirstOrDefault(h => h.Name == spawn.Item2);

                    if (hero != null)
                    {
                        // Named placements pass 1 and false explicitly, while the second pass
                        // relies on GenerateUnit's defaults.
                        ObjectFactory.GenerateUnit(hero, spawn.Item1, this.context, player, 1, false);
                        heroesToSpawn.Remove(hero);
                        // If a spawn names a hero who is not in the party, the spawn stays in the
                        // list and can still be used by the second pass.
                        heroSpawnTiles.Remove(spawn);
                    }
                });
            
            heroesToSpawn.ForEach(h =>
            {
                var spawn = heroSpawnTiles.FirstOrDefault();

                // When the list is empty, spawn is null and Remove(null) removes nothing.
                heroSpawnTiles.Remove(spawn);

                if (spawn == null)
                {
                    // Heroes beyond the number of available spawn tiles are not placed.
                    Logger.LogWarning($"[Battle Setup] There is no hero spawn tile for {h.DisplayName}.");
                    return;
                }

                ObjectFactory.GenerateUnit(h, spawn.Item1, this.context, player);
            });
        }

        /// <summary>
        /// Returns false, without spawning, when the tile and all of its neighbours are full.
        /// TickDelayedSpawns ignores this result and drops the entry anyway.
        /// </summary>
        private bool SetupDelayedEnemy(Data.GameDesign.Unit unit, Tile tile)
        {
            var enemy = this.context.Players[1];

            if (!tile.HasFreeSpot)
            {
                if(tile.AllNeighbours.TrueForAll(t => !((Tile) t).HasFreeSpot)) return false;
                
                // The first free neighbour in AllNeighbours order is used.
                tile = (Tile) tile.AllNeighbours.First(t => ((Tile) t).HasFreeSpot);
            }
            
            var u = ObjectFactory.GenerateUnit(unit, tile, this.context, enemy, this.sessionController.CurrentSession.LevelScaleFactor, false, this.sessionController.CurrentSession.CurrentDifficultyFactor);
            // The Sleeping status is set to 0 on the new unit.
            u.UpdateValue(Unit.UnitStatus.Sleeping.ToString(), 0);

            return true;
        }
        
        private List<Unit> SetupEnemies(Data.GameDesign.WorldSetup.BattleEncounter encounter)
        {
            var enemy = this.context.Players[1];
            
            var spawns = encounter.Map.UnitSpawns;

            // Clearing the queue stops delays from an earlier encounter from firing in this one.
            delayedSpawns.Clear();

            var units = new List<Unit>();
            spawns.ForEach(spawn =>
            {
                if (string.IsNullOrEmpty(spawn.Spawn))
                {
                    Logger.LogWarning("[BattleSetup] Enemy spawn is empty.");
                    return;
                }

                var tile = GetSpawnTile(spawn.Position.X, spawn.Position.Y);
                var unit = this.factory.GetDefaultUnitData(spawn.Spawn);

                // ThreatRange overrides SleepRange on the unit data only when it is positive.
                if (unit != null && spawn.ThreatRange > 0)
                {
                    unit.UpdateValue(Unit.UnitAttr.SleepRange.ToString(), spawn.ThreatRange);
                }

                if (unit == null)
                {
                    Logger.LogWarning($"[BattleSetup] Spawn {spawn.Spawn} is not a registered object.");
                    return;
                }

                // Delayed spawns skip the friendly-owner choice and the target flag, because
                // SetupDelayedEnemy always assigns Players[1].
                if (spawn.SpawnDelay > 0)
                {
                    delayedSpawns.Add(new Tuple<Tile, Data.GameDesign.Unit, int>(tile, unit, spawn.SpawnDelay));
                    return;
                }
    
                var isTarget = false;

                if (encounter.WinCondition == Data.GameDesign.WinCondition.DefeatSingle)
                {
                    // The target check here compares the unit's Name with TargetEnemy.
                    isTarget = unit.Name == encounter.Map.SelectedLayout.TargetEnemy;
                }

                // Player-friendly spawns join Players[0] but are still scaled by the session's
                // level and difficulty factors.
                var owner = spawn.isPlayerFriendly ? this.context.Players[0] : this.context.Players[1];
                
                units.Add(ObjectFactory.GenerateUnit(unit, tile, this.context, owner, this.sessionController.CurrentSession.LevelScaleFactor, isTarget, this.sessionController.CurrentSession.CurrentDifficultyFactor));
            });

            return units;
        }

        private void SetupObstacles(Data.GameDesign.WorldSetup.BattleEncounter encounter)
        {
            var spawns = encounter.Map.ObstacleSpawns;
            
            spawns.ForEach(spawn =>
            {
                if (string.IsNullOrEmpty(spawn.Spawn))
                {
                    Logger.LogWarning("[BattleSetup] Obstacle spawn is empty.");
                    return;
                }
                
                var tile = GetSpawnTile(spawn.Position.X, spawn.Position.Y);
                var obstacle = this.factory.GetDefaultObstacleData(spawn.Spawn);

                if (obstacle == null)
                {
                    Logger.LogWarning($"[BattleSetup] Spawn {spawn.Spawn} is not a registered object.");
                    return;
                }
                
                // When there is no current session, both scale factors fall back to 0.
                ObjectFactory.GenerateObstacle(obstacle, tile, sessionController.CurrentSession != null ? sessionController.CurrentSession.LevelScaleFactor : 0, sessionController.CurrentSession != null ? sessionController.CurrentSession.CurrentDifficultyFactor : 0);
            });
        }

        private void SetupInteractables(Data.GameDesign.WorldSetup.BattleEncounter encounter)
        {
            var spawns = encounter.Map.InteractableSpawns;

            if (encounter.WinCondition == Data.GameDesign.WinCondition.InteractAndEscape)
            {
                // The list is cleared first so that only interactables spawned in this encounter
                // are recorded.
                encounter.Map.SelectedLayout.targetInteractableIds.Clear();
            }
            
            spawns.ForEach(spawn =>
            {
                if (string.IsNullOrEmpty(spawn.Spawn))
                {
                    Logger.LogWarning("[BattleSetup] Interactable spawn is empty.");
                    return;
                }
                
                var tile = GetSpawnTile(spawn.Position.X, spawn.Position.Y);
                var obj = this.factory.GetDefaultObject(spawn.Spawn);

                if (obj == null)
                {
                    Logger.LogWarning($"[BattleSetup] Spawn {spawn.Spawn} is not a registered object.");
                    return;
                }
                
                var interactable = (Interactable) ObjectFactory.GenerateInteractable(obj, tile);

                if (encounter.WinCondition == Data.GameDesign.WinCondition.InteractAndEscape)
                {
                    // The design InteractableId selects the target, but the runtime Id string is
                    // what gets recorded, once per object.
                    if (interactable.InteractableId == encounter.Map.SelectedLayout.TargetInteractable)
                    {
                        interactable.IsObjectiveRelevant.Value = true;
                        
                        if(!encounter.Map.SelectedLayout.targetInteractableIds.Contains(interactable.Id.ToString())) encounter.Map.SelectedLayout.targetInteractableIds.Add(interactable.Id.ToString());
                    }
                }
            });
        }
        
        private List<Tuple<Tile, string>> GetHeroSpawns(Data.GameDesign.WorldSetup.BattleMap map)
        {
            // Item2 carries the spawn's Spawn string, which SetupPlayer treats as a hero name.
            return map.SelectedLayout.Spawns
                .Where(s => s.SpawnType == Data.GameDesign.WorldSetup.BattleMap.SpawnType.Player)
                .Select(h => new Tuple<Tile, string>(GetSpawnTile(h.Position.X, h.Position.Y), h.Spawn))
                .ToList();
        }

        private Tile GetSpawnTile(int x, int y)
        {
            // Coordinates outside the grid fall back to the first tile with a free spot. First
            // throws if no tile has one.
            return Grid.HasTileAt(x, y) ? (Tile) Grid.GetTileAt(x, y) : (Tile) Grid.Tiles.First(t => ((Tile)t).HasFreeSpot);
        }

        public void TickDelayedSpawns()
        {
            // Call once per tick. For example, a unit with delay 2 drops to 1 on the first call,
            // then reaches 0 on the second call and is spawned and removed.
            if(delayedSpawns == null || !delayedSpawns.Any()) return;
            
            for (int i = 0; i < delayedSpawns.Count; i++)
            {
                var s = delayedSpawns[i];
                // Tuples are immutable, so a new one with the decremented count replaces the old
                // entry.
                var tuple = new Tuple<Tile, Data.GameDesign.Unit, int>(s.Item1, s.Item2, s.Item3 - 1);
                delayedSpawns[i] = tuple;
                if (tuple.Item3 == 0)
                {
                    this.SetupDelayedEnemy(tuple.Item2, tuple.Item1);
                }
            }
            
            // Removal waits until after the loop, so the index-based iteration is not disturbed.
            delayedSpawns.RemoveAll(s => s.Item3 == 0);
        }
    }
}
