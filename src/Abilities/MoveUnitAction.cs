/*
 * Defines the movement ability for a hero. The constructor runs the grid pathfinder from the
 * hero's tile within the given range and keeps every reachable tile with a free spot in
 * AvailableMoveTiles. It also records the hero's id and clears the self, enemy and ally targeting
 * flags. CanUseOnTile then accepts only tiles from that list, and OnUse moves the hero to the
 * chosen tile.
 */
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UntamedTactics.Abilities;
using UntamedTactics.Domain;

namespace UntamedTactics.Abilities
{
    public class MoveUnitAction : Ability
    {
        private Hero hero;

        public int MoveRange { get; private set; }

        public ModVar<int> UnitId = new ModVar<int>(0, "unitid");

        public List<Tile> AvailableMoveTiles;

        public MoveUnitAction(Hero hero, int range) : base("Move", range + 2, 0)
        {
            this.hero = hero;
            this.MoveRange = range;
            this.UnitId.Value = hero.Id;
            UpdateValue(Attr.Category.ToString(), 0);
            UpdateValue(Attr.TargetsSelf.ToString(), false);
            UpdateValue(Attr.TargetsEnemies.ToString(), false);
            UpdateValue(Attr.TargetsAllies.ToString(), false);

            var sw = new Stopwatch();
            sw.Start();
            // The predicate lets the search pass only through tiles with a free spot. The list is
            // computed once here, so it reflects the board as it was when this object was built.
            AvailableMoveTiles = Nest.Components.Grid.Pathfinder.FindReachableTiles(hero.Tile, range, t => (t as Tile).HasFreeSpot).Select(t => t as Tile).ToList();
            sw.Stop();
            Logger.Log($"[Pathfinder] Took {sw.ElapsedMilliseconds}ms to find {AvailableMoveTiles.Count} available move tiles for {range} speed.");
        }

        protected override void OnUse(Tile tile)
        {
            hero.MoveTo(tile);
        }

        public override bool CanUseOnTile(Tile origin, Tile tile)
        {
            // Checked again because a tile from the stored list may have been occupied since
            // construction.
            if (!tile.HasFreeSpot)
                return false;

            // Tiles are matched by Id, not by reference, and the origin argument plays no part in
            // the check.
            return AvailableMoveTiles.Any(t => t.Id == tile.Id);
        }
    }
}
