using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Compliance.Data;
using Nest.Core.Domain.Data;
using UntamedTactics.Overworld.Domain.GameDesign.Battle;
using UntamedTactics.Domain;
using UntamedTactics.Generation;
using Nest.Core.Domain;

namespace UntamedTactics.Domain {
  /// <summary>
  /// Timed status on a unit. For stackable statuses Duration doubles as the stack count and may be
  /// negative.
  /// </summary>
  public class StatusEffect : DataBucket {

    public enum StatusAttr {
      Effects,                    // The effects applied by this status
      Stacks,                     // How many times this status has been stacked (starts at 1 - only applicable if CanStack == true)
      Duration,                   // How many turns this status will remain active for
      MaxDuration,                // The maximum duration this status can have
      IsBeneficial,               // If this status is beneficial to the unit it's applied to
      IsHidden,                   // If this status should be hidden from the player
      IsTile,                     // If this status has been applied to a tile instead of to a unit
      TriggersOnStartOfTurn,      // If this status triggers effects on start of turn
      TriggersOnApply,            // If this status triggers effects when it is applied
      TriggersOnEndOfTurn,        // If this status triggers effects on end of turn
      ExpiresOnTrigger,           // If this status expires after triggering
      ReducesDurationOnStartOfTurn, // If this status reduces its duration on start of turn
      ReducesDurationOnEndOfTurn, // If this status reduces its duration on end of turn
      CanBeRemoved,               // If this status can be removed by certain abilities
      CanStack,                   // If this status can stack with itself
      CombineGroup,               // String/Enum to identify which group of status effects this belongs to (e.g., all Burns)
      IsDamaging,                  // If this status deals damage over time
    }

    public Unit Unit { get; private set; }
    public Unit Source { get; private set; }

    private List<CompositeEffectData> EffectsData => ValueOf<List<CompositeEffectData>>(StatusAttr.Effects.ToString());

    public bool IsHidden => ValueOf<bool>(StatusAttr.IsHidden.ToString());
    public bool IsExpired { get; private set; } = false;
    public bool IsBeneficial => ValueOf<bool>(StatusAttr.IsBeneficial.ToString());
    /// <summary>
    /// A beneficial status only counts as a buff while its stacks are positive.
    /// </summary>
    public bool IsBuff => IsBeneficial && Stacks > 0;
    public bool ExpiresOnTrigger => ValueOf<bool>(StatusAttr.ExpiresOnTrigger.ToString());
    public int Stacks => CanStack ? Duration : 1; // If this effect can stack, the duration is the number of stacks
    public int Duration { get => ValueOf<int>(StatusAttr.Duration.ToString()); set => UpdateValue(StatusAttr.Duration.ToString(), value); }
    public int MaxDuration => ValueOf<int>(StatusAttr.MaxDuration.ToString());
    public bool TriggersOnStartOfTurn => ValueOf<bool>(StatusAttr.TriggersOnStartOfTurn.ToString());
    public bool TriggersOnApply => ValueOf<bool>(StatusAttr.TriggersOnApply.ToString());
    public bool TriggersOnEndOfTurn => ValueOf<bool>(StatusAttr.TriggersOnEndOfTurn.ToString());
    public bool ReducesDurationOnEndOfTurn => ValueOf<bool>(StatusAttr.ReducesDurationOnEndOfTurn.ToString());
    public bool ReducesDurationOnStartOfTurn => ValueOf<bool>(StatusAttr.ReducesDurationOnStartOfTurn.ToString());
    public bool CanStack => ValueOf<bool>(StatusAttr.CanStack.ToString());
    public bool RecentlyApplied { get; set; } = false;
    public string CombineGroup => ValueOf<string>(StatusAttr.CombineGroup.ToString());
    public bool IsDamaging => ValueOf<bool>(StatusAttr.IsDamaging.ToString());

    private readonly List<CompositeEffect> AppliedEffects = new List<CompositeEffect>();



    public StatusEffect(string name) : base(-1, name) { }

    public void OnStartOfTurn() {
      if (IsExpired) return;
      if (TriggersOnStartOfTurn) {
        Trigger();
      }

      if (ReducesDurationOnStartOfTurn) {
        ReduceDuration();
      }
    }

    public void OnEndOfTurn() {
      if (IsExpired) return;
      if (TriggersOnEndOfTurn) {
        Trigger();
      }
      if (ReducesDurationOnEndOfTurn) {
        ReduceDuration();
      }
    }

    /// <summary>
    /// Effects are created and added before stacks are scaled and written, so
    /// OnExtendDuration/OnReduceDuration triggers fire once per scaled stack against live effects.
    /// </summary>
    public void Apply(Unit unit, Unit source = null) {

      RecentlyApplied = true;
      Unit = unit;
      Source = source;
      IsExpired = false;
      // Scaled from the unscaled value; Duration itself is not changed here, only the Stacks
      // attribute.
      int stacks = DetermineScaledStacks(Stacks, unit);

      ApplyEffects(EffectsData);


      if (CanStack) {
        for (int i = 0; i < Math.Abs(stacks) ; i++) {
          // The direction follows the sign of the unscaled Stacks, while the count comes from the
          // scaled value.
          Trigger(Stacks > 0 ? CompositeEffectData.TriggerType.OnExtendDuration : CompositeEffectData.TriggerType.OnReduceDuration);
        }
      }


      UpdateValue(StatusAttr.Stacks.ToString(), stacks);

      if (TriggersOnApply) Trigger();
    }

    private int DetermineScaledStacks(int stacks, Unit unit) {
      int level = unit.ValueOf<int>(Unit.UnitAttr.Level.ToString());
      int finalStacks = stacks;
      // Only these combine groups scale with level; any other group keeps its stack count.
      if (CombineGroup == "Poison" || CombineGroup == "Bleed" || CombineGroup == "Torment" || CombineGroup == "Restore" || CombineGroup == "Burn") {
        finalStacks = GameAPI.CalculateDoTStacks(level, stacks);
      }
      else if (CombineGroup == "Attack" || CombineGroup == "Defense" || CombineGroup == "Speed") {
        finalStacks = GameAPI.CalculateBuffStacks(level, stacks);
      }

      return finalStacks;
      
    }


    /// <summary>
    /// The default None type triggers effects not tied to duration changes. Effects stop firing
    /// once one of them expires the status.
    /// </summary>
    private void Trigger(CompositeEffectData.TriggerType type = CompositeEffectData.TriggerType.None) {
        List<CompositeEffect> effects = AppliedEffects.Where(a => a.TriggerType == type).ToList();
      if (!effects.Any()) return;

      effects.ForEach(a => { if (!IsExpired) a.Trigger(); });
      // Expires only if at least one effect matched the type.
      if (ExpiresOnTrigger) Expire();
    }


    /// <summary>
    /// Moves Duration one step toward zero, so negative stacks wear off too. For example, -2
    /// becomes -1 and fires OnExtendDuration.
    /// </summary>
    private void ReduceDuration() {
      if (Duration < 0) {
        Duration += 1;
        this.Trigger(CompositeEffectData.TriggerType.OnExtendDuration);
      }
      else {
        Duration -= 1;
        this.Trigger(CompositeEffectData.TriggerType.OnReduceDuration);
        
      }
      UpdateValue(StatusAttr.Stacks.ToString(), Stacks);
      // Reaching exactly zero expires the status.
      if (Duration == 0) {
        Expire();
      }

    }

    /// <summary>
    /// Idempotent, so effects are removed from the unit only once.
    /// </summary>
    public void Expire() {
      if (IsExpired) return;
      IsExpired = true;
      OnRemove();
    }

    private void ApplyEffects(List<CompositeEffectData> effectsData) {
      // A status without effects expires at once.
      if (effectsData == null || !effectsData.Any()) {
        Expire();
      }
      else {
        // Create and store the composite effects based on the effects data
        List<CompositeEffect> effects = effectsData.Where(e => e != null).Select(e => ObjectFactory.GenerateCompositeEffect(this, e)).ToList();
        effects.ForEach(f => f.Id = Id);
        // Add the effects to our internal list of applied effects
        AppliedEffects.AddRange(effects);
        
        // Apply the effects to the unit
        var toApply = AppliedEffects.ToList();
        foreach (CompositeEffect effect in toApply) {
          Unit.AddCompositeEffect(effect, Source);
          if (!Unit.IsAlive) {
            break;
          }

        }
      }
    }


    /// <summary>
    /// Stackable statuses add durations: 3 combined with -5 gives -2 and fires five
    /// OnReduceDuration triggers. Others reset to the larger MaxDuration.
    /// </summary>
    public void Combine(StatusEffect effect) {
      if (CanStack) {
        Duration += effect.Duration;
        UpdateValue(StatusAttr.Stacks.ToString(), Stacks);
        for (int i = 0; i < Math.Abs(effect.Duration); i++) {
          Trigger(effect.Duration < 0 ? CompositeEffectData.TriggerType.OnReduceDuration : CompositeEffectData.TriggerType.OnExtendDuration);
        }
      }
      else {
        Duration = Math.Max(MaxDuration, effect.MaxDuration);
      }
      if (Duration == 0) {
        Expire();
      }
    }

    private void OnRemove() {
      AppliedEffects.ForEach(f => {
        Unit.RemoveCompositeEffect(f);
      });
      AppliedEffects.Clear();
    }

  }
}
