/*
 * Holds what stands on one grid cell and decides who may stand there: nothing is placed on Hidden
 * tiles, and a blocking placeable needs a tile whose occupants are all non-blocking. PlaceUnit and
 * RemovePlaceable keep the Placeables list, the placeable's Tile property and the tile effect in
 * step, clear the shared pathfinder cache, and make units on neighbouring tiles recheck their
 * position. Entering a tile applies its effect to units and lets looters take its pickups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Components.Grid;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;
using UntamedTactics.Overworld.Domain.GameDesign;

namespace UntamedTactics.Domain
{
    public class Tile : Nest.Components.Grid.Tile
    {
        [Serializable]
        public enum TileAttr
        {
            TileType,
            TileEffectType
        }
        
        /// <summary>
        /// Mirrors the current effect's EffectId, or "none" without one; kept in step by the
        /// TileEffect setter.
        /// </summary>
        private ModVar<string> tileEffectType = new ModVar<string>("none", TileAttr.TileEffectType.ToString());
        public ModVar<bool> IsObjectiveRelevant = new ModVar<bool>(false, "isobjectiverelevant");
        public ModVar<bool> IsObjectiveTriggerdObject = new ModVar<bool>(false, "isObjectiveTriggerdObject");
        /// <summary>
        /// Every placeable on the tile; through PlaceUnit at most one blocking placeable can be
        /// added, while non-blocking ones may share it.
        /// </summary>
        public readonly List<Placeable> Placeables = new List<Placeable>();
        private TileEffect tileEffect;
        
        [Serializable]
        public enum TileType
        {
            Hidden,
            None,
            SVR_Sand,
            SVR_Rock,
            SVR_Water,
            SVR_Grass,
            SVR_Spikes,
            SVR_Roots,
            SVR_Bush,
            MF_Peat,
            MF_DryGrass,
            MF_Cobble,
            MF_Ooze,
            MF_Bush,
            MF_RoadDirt,
            MF_RoadConcrete,
            SC_BlackSand,
            SC_Dirt,
            SC_Grass,
            SC_Rocks,
            SC_Water,
            SC_Bush,
            SC_Lava,
            SC_Arcane,
            SC_Pier,
            SVR_DeepWater,
            Cave_Water,
            Cave_Moss,
            Cave_Rock,
            Cave_Dirt,
            Cave_Spikes,
            Cave_Bush,
            NG_Concrete,
            NG_Grid,
            NG_Hazard,
            NG_Metal,
            NG_Portal,
            NG_Shock,
            NG_Wrath
        }

        public string Type
        {
            get => ValueOf<string>(TileAttr.TileType.ToString());
            set => UpdateValue(TileAttr.TileType.ToString(), value);
        }


        /// <summary>
        /// 0 without an effect; a damaging effect scores as damaging even when also positive, since
        /// that check comes first.
        /// </summary>
        public override double PathfinderValue => tileEffect == null ? 0 : tileEffect.IsDamaging ? GlobalSettings.AIScore_DamagingTile :
            tileEffect.IsPositive ? GlobalSettings.AIScore_PositiveTile : GlobalSettings.AIScore_NegativeTile;

        /// <summary>
        /// Builds a new list on every read, so changes to the returned list leave Placeables
        /// unchanged.
        /// </summary>
        public List<Pickup> Pickups => Placeables.OfType<Pickup>().ToList();

        public bool HasFreeSpot => (Placeables.Count == 0 || Placeables.TrueForAll(p => !p.BlocksTile)) && Type != TileType.Hidden.ToString();

        public Tile(Grid grid) : base(grid, default(Coordinates))
        {
            Type = TileType.SVR_Sand.ToString();
        }

        /// <summary>
        /// Non-blocking placeables can join any non-Hidden tile, even one with a blocking occupant.
        /// </summary>
        public bool CanPlace(Placeable unit) => (Type != TileType.Hidden.ToString() && (!unit.BlocksTile || HasFreeSpot));

        public TileEffect TileEffect
        {
            get => tileEffect;
            set
            {
                tileEffect = value;
                tileEffectType.Value = value?.EffectId ?? "none";
            }
        }

        public void PlaceUnit(Placeable placeable)
        {
            // Occupancy changes paths, so cached pathfinder results are dropped first, even when
            // placement then throws.
            Pathfinder.ClearPathCache();
            if (!CanPlace(placeable))
            {
                throw new InvalidOperationException("A unit is already occupying this tile.");
            }

            // Placing on its current tile keeps it on that tile without removing it, and it is
            // listed once.
            if (placeable.Tile != null && placeable.Tile.Id != Id)
            {
                placeable.Tile.RemovePlaceable(placeable);
            }

            placeable.Tile = this;
            if (!Placeables.Contains(placeable)) Placeables.Add(placeable);

            // Only units get the effect's status effect on entry; damage and healing wait for
            // TriggerEffectOnTile.
            if (TileEffect != null && placeable is Unit)
                TileEffect.Apply(this);

            // A looter entering takes every pickup already on the tile; each is destroyed and
            // removed from Placeables.
            if (Pickups.Count > 0 && placeable is ILooter looter)
            {
                looter.Loot(Pickups);
                Pickups.ForEach(p => Context.DestroyNestObject(p));
                Pickups.Clear();
                Placeables.RemoveAll(p => p is Pickup);
            }

            if (placeable is Pickup pickup)
            {
                Pickups.Add(pickup);
            }

            AllNeighbours.Cast<Tile>().ToList().ForEach(t =>
                t.Placeables.OfType<Unit>().ToList().ForEach(unit => unit.CheckPosition()));
        }

        /// <summary>
        /// Leaves placeable.Tile pointing here, so callers must place it elsewhere afterwards.
        /// </summary>
        public void RemovePlaceable(Placeable placeable)
        {
            Pathfinder.ClearPathCache();
            
            Placeables.Remove(placeable);

            if (TileEffect != null && placeable is Unit removedUnit)
            {
                TileEffect.Clear(removedUnit);
            }

            AllNeighbours.Cast<Tile>().ToList().ForEach(t =>
                t.Placeables.OfType<Unit>().ToList().ForEach(unit => unit.CheckPosition()));
        }

        /// <summary>
        /// Empties the list only: no cache clearing, effect clearing or neighbour checks, and
        /// placeables keep this tile as their Tile.
        /// </summary>
        public void Clear()
        {
            Placeables.Clear();
        }

        /// <summary>
        /// Adds directly, without CanPlace, Tile assignment, duplicate check or looting.
        /// </summary>
        public void SetPickup(Pickup pickup)
        {
            Placeables.Add(pickup);
        }

        public void TriggerEffectOnTile()
        {
            TileEffect?.Trigger(this);
        }

        public void ClearEffect()
        {
            TileEffect = null;
            tileEffectType.Value = "none";
        }
    }
}
