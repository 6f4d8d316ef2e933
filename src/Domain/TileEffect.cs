/*
 * Describes what a tile does to the units on it, stored as Damage, Heal and StatusEffect
 * attributes. Tile.PlaceUnit calls Apply so entering units gain the status effect,
 * TriggerEffectOnTile calls Trigger to deal damage and healing, and RemovePlaceable calls Clear to
 * take the status effect away again. Apply and Trigger both record the tile, which becomes the
 * source of that damage and healing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;
using UntamedTactics.Generation;
using UntamedTactics.Overworld.Domain.GameDesign;

namespace UntamedTactics.Domain
{
    public sealed class TileEffect : DataBucket
    {
        public delegate void OnTileEffectApply(Unit unit, TileEffect effect);

        public enum TileEffectAttr
        {
            Damage,
            Heal,
            StatusEffect
        }

        public readonly string EffectId;

        public bool IsDamaging => EffectInstance.IsDamaging;
        public bool IsPositive => EffectInstance.IsBeneficial;

        private Tile Tile;

        public int Damage => ValueOf<int>(TileEffectAttr.Damage.ToString());

        public int Heal => ValueOf<int>(TileEffectAttr.Heal.ToString());

        /// <summary>
        /// Builds a fresh instance on every read, so IsDamaging and IsPositive each generate one
        /// too.
        /// </summary>
        public StatusEffect EffectInstance => ObjectFactory.GenerateStatusEffect(StatusEffect);
        public DataObject StatusEffect
        {
            get => ValueOf<DataObject>(TileEffectAttr.StatusEffect.ToString());
            set => UpdateValue(TileEffectAttr.StatusEffect.ToString(), value);
        }

        /// <summary>
        /// Damage and Heal start at 0, so Trigger does nothing until they are updated.
        /// </summary>
        public TileEffect(string effectId, DataObject statusEffect = null) : base(-1, "")
        {
            EffectId = effectId;
            UpdateValue(TileEffectAttr.Damage.ToString(), 0);
            UpdateValue(TileEffectAttr.Heal.ToString(), 0);
            UpdateValue(TileEffectAttr.StatusEffect.ToString(), statusEffect);
        }

        public void Apply(Tile tile)
        {
            List<Unit> units = tile.Placeables.OfType<Unit>().ToList();

            // Each unit on the tile is handled in turn, the event raised on the tile before the
            // status effect is applied.
            if (units.Any())
            {
                units.ForEach(u =>
                {
                    Tile = tile;
                    tile.Trigger<OnTileEffectApply>(u.Id, EffectId);
                    OnApply(u);
                });
            }
        }

        public void Trigger(Tile tile)
        {
            List<Unit> units = tile.Placeables.OfType<Unit>().ToList();

            if (units.Any())
            {
                units.ForEach(u =>
                {
                    Tile = tile;
                    tile.Trigger<OnTileEffectApply>(u.Id, EffectId);
                    OnTrigger(u);
                });
            }
        }

        public void Clear(Unit unit)
        {
            DataObject effect = StatusEffect;
            Logger.Log(
                $"Clearing tile effect {effect?.DisplayName} from Unit {unit}",
                LogTier.DEBUG
            );
            // No status effect, or one displayed as "None", means nothing to clear.
            if (effect is null || effect.DisplayName == "None") return;

            unit.ClearStatusEffect(effect.Name);
        }

        private void OnTrigger(Unit unit)
        {
            if (Damage > 0)
            {
                // Heroes are damaged through Hero's own ReceiveDamage; the damage is Pure and the
                // tile is its source.
                if (unit is Hero) (unit as Hero).ReceiveDamage(Damage, Tile, false, DamageType.Pure, DamageSourceType.Ability);
                else unit.ReceiveDamage(Damage, Tile, false, DamageType.Pure, DamageSourceType.Ability);
            }
            // Checked on its own, so an effect with both values damages and then heals.
            if (Heal > 0)
            {
                unit.RestoreHealth(Heal, Tile);
            }
        }

        private void OnApply(Unit unit)
        {
            DataObject effect = StatusEffect;
            if (effect is null || effect.DisplayName == "None") return;
            // A unit already holding a status effect with the same Name gets no second copy; the
            // unit itself is passed as the source.
            if (unit.StatusEffects.Any(u => u.Name == effect.Name)) return;

            unit.ApplyStatusEffect(ObjectFactory.GenerateStatusEffect(effect), unit);
        }

        /// <summary>
        /// Sends EffectId and the attribute values only; the recorded tile is not included.
        /// </summary>
        public static implicit operator MessageData(TileEffect effect) => new TileEffectData
        {
            EffectId = effect.EffectId,
            Attributes = effect.Attributes.Values.ToList()
        };

        [Serializable]
        public class TileEffectData : MessageData
        {
            public string EffectId;
        }
    }
}
