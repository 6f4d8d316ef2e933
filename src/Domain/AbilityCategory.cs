/*
 * Ability categories, numbered from 1, so Secondary is 2 and Free is 5.
 */
namespace UntamedTactics.Domain
{
    public enum AbilityCategory
    {
        Primary = 1,
        Secondary,
        Special,
        Item,
        Free
    }
}
