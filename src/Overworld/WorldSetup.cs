using System.Collections.Generic;
using Nest.Core.Domain.Data;

namespace UntamedTactics.Overworld.Domain.GameDesign.WorldSetup
{
    public class BattleEncounter
    {
        public string Name { get; set; }
        public BattleMap Map { get; set; }
        public WinCondition WinCondition { get; set; }
    }

    public class BattleMap : DataObject
    {
        public class Position
        {
            public int X { get; set; }
            public int Y { get; set; }
        }

        public enum SpawnType
        {
            None,
            Player
        }

        /// <summary>
        /// One shape for unit, obstacle, interactable and layout spawns.
        /// </summary>
        public class SpawnData
        {
            /// <summary>
            /// Id of the unit, obstacle or interactable; for hero spawns the hero's name, or empty.
            /// </summary>
            public string Spawn { get; set; }
            public Position Position { get; set; }
            public SpawnType SpawnType { get; set; }
            /// <summary>
            /// Overrides the unit's SleepRange when above 0.
            /// </summary>
            public int ThreatRange { get; set; }
            /// <summary>
            /// Rounds before the unit appears.
            /// </summary>
            public int SpawnDelay { get; set; }
            public bool isPlayerFriendly { get; set; }
        }

        public class TileData
        {
            public Position Position { get; set; }
            /// <summary>
            /// One is picked at random.
            /// </summary>
            public List<string> Types { get; set; } = new List<string>();
        }

        public class Layout
        {
            public List<SpawnData> Spawns { get; set; } = new List<SpawnData>();
            public List<Position> EscapeTiles { get; set; } = new List<Position>();
            /// <summary>
            /// UniqueId of the unit to kill.
            /// </summary>
            public string TargetEnemy { get; set; }
            /// <summary>
            /// InteractableId of the objects to interact with.
            /// </summary>
            public string TargetInteractable { get; set; }
            /// <summary>
            /// Filled by the battle setup; emptied as the targets are used.
            /// </summary>
            public List<string> targetInteractableIds { get; set; } = new List<string>();
            /// <summary>
            /// Name of the interactable to rescue.
            /// </summary>
            public string TargetNPC { get; set; }
            /// <summary>
            /// Kills needed to win a Survive battle.
            /// </summary>
            public int SurvivalRoundTarget { get; set; }
        }

        public int Width { get; set; }
        public int Length { get; set; }
        public List<TileData> Tiles { get; set; } = new List<TileData>();
        public List<SpawnData> UnitSpawns { get; set; } = new List<SpawnData>();
        public List<SpawnData> ObstacleSpawns { get; set; } = new List<SpawnData>();
        public List<SpawnData> InteractableSpawns { get; set; } = new List<SpawnData>();
        public Layout SelectedLayout { get; set; } = new Layout();
    }
}
