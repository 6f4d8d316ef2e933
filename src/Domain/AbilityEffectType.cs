/*
 * Kinds of effect an ability applies: statuses, three damage kinds, healing, push and pull, status
 * clearing, gold, summons and repositioning. Values are implicitly numbered from 0.
 */
namespace UntamedTactics.Domain
{
    public enum AbilityEffectType
    {
        ApplyStatus,
        DamagePhysical,
        DamageMagical,
        DamageMental,
        HealTarget,
        Push,
        Pull,
        ClearAllStatusEffects,
        ClearAllBuffs,
        ClearAllDebuffs,
        ClearRandomBuff,
        ClearRandomDebuff,
        ClearRandomStatusEffect,
        GainGold,
        SummonUnit,
        SummonObstacle,
        SwapPositions,
        MoveTo,
        Teleport
    }
}
