/*
 * Damage kinds, implicitly numbered from 0, so Physical is 0 and Mental is 3.
 */
namespace UntamedTactics.Domain
{
    public enum DamageType
    {
        Physical,
        Elemental,
        Pure,
        Mental
    }
}
