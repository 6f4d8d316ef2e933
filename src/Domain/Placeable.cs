/*
 * Gives each board object a tile position and the actions that change it: pushing, pulling,
 * swapping, teleporting and walking a path. Every move goes through Tile.PlaceUnit, which assigns
 * the Tile property back, so the tile reference and the mirrored tileId and coords stay in step
 * with the tile's Placeables list. Shove advances one neighbouring tile per step and stops at the
 * map edge, at an attackable occupant or at a tile with no free spot. Path moves cost one
 * MovedPoints per tile entered. Lifecycle events go out through Trigger with the delegate types
 * declared here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Components.Grid;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;

namespace UntamedTactics.Domain
{
    public abstract class Placeable : NestObject
    {
        /// <summary>
        /// tileId and coords are written only by the Tile setter, so they mirror the current tile
        /// for whatever reads these ModVars.
        /// </summary>
        public ModVar<int> tileId = new ModVar<int>(0, "tileid");
        public ModVar<Coordinates> coords = new ModVar<Coordinates>(default(Coordinates), "coordinates");
        public ModVar<bool> Movable = new ModVar<bool>(true, "movable");
        public ModVar<bool> IsObjectiveRelevant = new ModVar<bool>(false, "isobjectiverelevant");

        private Tile tile;

        /// <summary>
        /// Event signatures used with Trigger&lt;T&gt;; the arguments at each Trigger call follow
        /// these parameter lists.
        /// </summary>
        public delegate void OnEntityCollided(int unitId);
        public delegate void OnEntityMove(int unitId, List<int> tiles);
        public delegate void OnUnitEndMove(int unitId);

        public delegate void OnUnitHealthUpdate(
            int unitId,
            int newHealth,
            int previousHealth,
            DamageSourceType source,
            int sourceId,
            DamageType damageType,
            bool isCritical
        );

        public delegate void OnUnitPullStart(int unitId);
        public delegate void OnUnitPushPullEnd(int unitId);
        public delegate void OnUnitPushStart(int unitId);
        public delegate void OnUnitStartMove(int unitId, List<int> tiles);
        public delegate void OnUnitTeleport(int unitId);

        /// <summary>
        /// When true the placeable holds its tile alone: Tile.HasFreeSpot turns false, and no other
        /// blocking placeable can be placed there.
        /// </summary>
        public abstract bool BlocksTile { get; }

        public Coordinates Coordinates => tile.Coordinates;

        public Tile Tile
        {
            get => tile;
            set
            {
                // The field must be set before coords is written, because Coordinates reads it;
                // OnTileChange runs last so overrides see the new position.
                tile = value;
                tileId.Value = value.Id;
                coords.Value = Coordinates;
                OnTileChange();
            }
        }

        /// <summary>
        /// For example Move 4 with MovedPoints 1 leaves 3; MoveOnPath and MoveTo stop once this
        /// reaches 0.
        /// </summary>
        public int MovePointsRemaining => Move - MovedPoints;

        public int Move => ValueOf<int>(Unit.UnitAttr.Move.ToString());
        public int MovedPoints
        {
            get => ValueOf<int>(Unit.UnitAttr.MovedPoints.ToString());
            set => UpdateValue(Unit.UnitAttr.MovedPoints.ToString(), value);
        }

        protected Placeable(string name, Context context = null, PlayerActor owner = null) : base(context, name, owner)
        {
            Movable.Value = true;
        }

        protected virtual void OnTileChange()
        {
        }

        #region ACTIONS
        /// <summary>
        /// Direction runs from the current tile toward origin and damage is off, so a pull that
        /// meets an attackable occupant ends without damage or collision events.
        /// </summary>
        public void PullTowards(Tile origin, int steps, NestObject source = null)
        {
            Logger.Log(
                $"{(source != null ? source.Name : null)}#{(source != null ? (int?)source.Id : null)} pulled unit {Name}#{Id} into tile {origin.Id} for {steps}.",
                LogTier.DEBUG
            );
            Trigger<OnUnitPullStart>(Id);
            Shove(Util.CalculateDirection(tile, origin), steps, source, false);
        }

        /// <summary>
        /// Direction runs from origin through the current tile, so the placeable moves away from
        /// origin; returns the tiles actually entered.
        /// </summary>
        public virtual List<Tile> PushAway(Tile origin, int steps, NestObject source = null)
        {
            Logger.Log(
                $"{(source != null ? source.Name : null)}#{(source != null ? (int?)source.Id : null)} pushed unit {Name}#{Id} from {origin.Id} for {steps}.",
                LogTier.DEBUG
            );
            Trigger<OnUnitPushStart>(Id);
            return Shove(Util.CalculateDirection(origin, tile), steps, source);
        }

        /// <summary>
        /// Returns only the tiles entered; zero or negative steps return an empty list but still
        /// raise the end event. Example: a 3-step push whose second tile holds an attackable unit
        /// enters the first tile, then both sides take CollisionDamage and the result holds just
        /// that tile.
        /// </summary>
        public List<Tile> Shove(Direction direction, int steps, NestObject source = null, bool applyDamage = true)
        {
            List<Tile> path = new List<Tile>();

            for (int i = 0; i < steps; i++)
            {
                Logger.Log($"Pushing unit towards {direction}", LogTier.DEBUG);
                Tile destTile = GetTileAtDirection(direction);

                // A missing neighbour, including any direction GetTileAtDirection does not handle,
                // counts as the map edge.
                if (destTile == null)
                {
                    // Hit the boundary.
                    Logger.Log("Unit reached end of map", LogTier.DEBUG);
                    if (this is IAttackable attackable)
                    {
                        if (applyDamage)
                            attackable.ReceiveDamage(GlobalSettings.CollisionDamage, this, false, DamageType.Pure,
                                DamageSourceType.Environmental);
                        Trigger<OnEntityCollided>(attackable.SourceComponent.Id);
                    }

                    Trigger<OnUnitPushPullEnd>(Id);

                    return path;
                }

                if (destTile.Placeables.Any(p => p is IAttackable))
                {
                    if (!applyDamage)
                    {
                        Trigger<OnUnitPushPullEnd>(Id);
                        return path;
                    }

                    Logger.Log("Unit collided", LogTier.DEBUG);
                    // The shoved placeable's damage is credited to source, while the occupants'
                    // damage is credited to this placeable.
                    if (this is IAttackable attackable)
                    {
                        if (applyDamage)
                            attackable.ReceiveDamage(GlobalSettings.CollisionDamage, source, false, DamageType.Pure,
                                DamageSourceType.Environmental);
                        Trigger<OnEntityCollided>(attackable.SourceComponent.Id);
                    }

                    // The target tile collided with a unit.
                    destTile
                        .Placeables
                        .OfType<IAttackable>()
                        .ToList()
                        .ForEach(at =>
                        {
                            if (applyDamage)
                                at.ReceiveDamage(GlobalSettings.CollisionDamage, this, false, DamageType.Pure, DamageSourceType.Environmental);
                            Trigger<OnEntityCollided>((at as Placeable).Id);
                        });

                    Trigger<OnUnitPushPullEnd>(Id);

                    return path;
                }

                // We are unable to be shoved here because we take too much space.
                if (!destTile.HasFreeSpot)
                {
                    if (this is IAttackable destroyable)
                    {
                        if (applyDamage)
                            destroyable.ReceiveDamage(GlobalSettings.CollisionDamage, this, false, DamageType.Pure, DamageSourceType.Environmental);
                        Trigger<OnEntityCollided>(Id);
                    }

                    Trigger<OnUnitPushPullEnd>(Id);

                    return path;
                }

                Logger.Log("Unit pushed", LogTier.DEBUG);
                destTile.PlaceUnit(this);
                path.Add(destTile);
            }

            Trigger<OnUnitPushPullEnd>(Id);

            return path;
        }

        /// <summary>
        /// Diagonals go through two edges, Bottom or Top first, and the null-conditional yields
        /// null when that first neighbour is missing.
        /// </summary>
        private Tile GetTileAtDirection(Direction direction)
        {
            switch (direction)
            {
                case Direction.Bottom:
                    return tile.Bottom as Tile;
                case Direction.Top:
                    return tile.Top as Tile;
                case Direction.Left:
                    return tile.Left as Tile;
                case Direction.Right:
                    return tile.Right as Tile;
                case Direction.BottomLeft:
                    return tile.Bottom?.Left as Tile;
                case Direction.BottomRight:
                    return tile.Bottom?.Right as Tile;
                case Direction.TopRight:
                    return tile.Top?.Right as Tile;
                case Direction.TopLeft:
                    return tile.Top?.Left as Tile;
            }

            return null;
        }

        /// <summary>
        /// Swap positions of 2 placeables.
        /// </summary>
        public void SwapPositions(Placeable p)
        {
            // Removing this first frees its tile so a blocking p passes CanPlace; p's PlaceUnit
            // then takes p off pTile, and the final call removes this from thisTile again, finding
            // nothing.
            Tile pTile = p.Tile;
            Tile thisTile = Tile;
            thisTile.RemovePlaceable(this);
            thisTile.PlaceUnit(p);
            pTile.PlaceUnit(this);
        }

        public void TeleportTo(Tile tile)
        {
            if (!CanMoveTo(tile))
                throw new InvalidOperationException("Unit cannot move to target tile.");

            Trigger<OnUnitTeleport>(Id);
            Tile.RemovePlaceable(this);
            tile.PlaceUnit(this);
        }

        public void MoveOnPath(List<Tile> path)
        {
            if (path == null || !path.Any())
                return;

            Trigger<OnUnitStartMove>(Id, path.Select(t => t.Id).ToList());

            foreach (Tile pathTile in path)
            {
                // Tiles equal to the current one are skipped and cost no move points, so a path
                // may start with the current tile.
                if (pathTile.Id == Tile.Id)
                    continue;

                // Adjacency is not checked; for example with 2 points left, path [start, a, b, c]
                // enters a and b, then stops before c.
                if (MovePointsRemaining == 0 || !pathTile.CanPlace(this))
                {
                    Trigger<OnUnitEndMove>(Id);
                    return;
                }

                pathTile.PlaceUnit(this);
                MovedPoints++;
            }

            Trigger<OnUnitEndMove>(Id);
        }

        public void
            MoveTo(Tile tile)
        {
            // HasPathTo runs the pathfinder and GetPathTo runs it again; with no path only the end
            // event is raised, without a start event.
            if (!HasPathTo(tile))
            {
                Logger.Log("No path to target tile.", LogTier.DEBUG);
                Trigger<OnUnitEndMove>(Id);
                return;
            }

            List<Tile> path = GetPathTo(tile).ToList();
            Trigger<OnUnitStartMove>(Id, path.Select(t => t.Id).ToList());

            foreach (Tile pathTile in path)
            {
                if (pathTile.Id == Tile.Id)
                    continue;

                if (MovePointsRemaining == 0 || !pathTile.CanPlace(this))
                {
                    Trigger<OnUnitEndMove>(Id);
                    return;
                }

                pathTile.PlaceUnit(this);
                MovedPoints++;
            }

            Trigger<OnUnitEndMove>(Id);
        }

        #endregion

        #region RULES

        /// <summary>
        /// Checks whether a given tile can be seen as free by the moving unit.
        /// Just helper around <code>Tile.CanPlace(unit)</code>
        /// </summary>
        /// <param name="tile">tile to validate</param>
        /// <returns>true if the tile is free for this unit to move to, false otherwise</returns>
        public bool CanMoveTo(Tile tile) => tile.CanPlace(this);

        /// <summary>
        /// Passed to the pathfinder as its walkability check; only the destination tile is tested,
        /// and subclasses may override it.
        /// </summary>
        public virtual bool CanWalkToTile(Nest.Components.Grid.Tile from, Nest.Components.Grid.Tile to) => (to as Tile).CanPlace(this);

        public bool HasPathTo(Tile tile) => GetPathTo(tile) != null;

        /// <summary>
        /// Returns null when the pathfinder finds no path, otherwise its tiles cast to this Tile
        /// type.
        /// </summary>
        public List<Tile> GetPathTo(Tile tile)
        {
			// Hero instances call the pathfinder with different arguments (400 and a trailing
			// true) from every other placeable (100 and false).
			if (this is UntamedTactics.Domain.Hero)
			{
                var path = Nest.Components.Grid.Pathfinder.GetPath(this.tile, tile, 400, CanWalkToTile, null, false, 10, true);
                return path?.Select(t => t as UntamedTactics.Domain.Tile).ToList();
			}
			else
			{
                var path = Nest.Components.Grid.Pathfinder.GetPath(this.tile, tile, 100, CanWalkToTile, null, false, 10, false);
                return path?.Select(t => t as UntamedTactics.Domain.Tile).ToList();
			}

		}

        #endregion
    }
}
