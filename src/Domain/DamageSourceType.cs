/*
 * Origin of damage: environment, ability, unit or status effect, numbered from 0.
 */
namespace UntamedTactics.Domain
{
    public enum DamageSourceType
    {
        Environmental,
        Ability,
        Unit,
        StatusEffect
    }
}
