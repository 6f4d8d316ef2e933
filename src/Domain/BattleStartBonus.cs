/*
 * Bonus a battle may start with, with explicit values; None is 0.
 */
namespace UntamedTactics.Domain
{
    public enum BattleStartBonus
    {
        None = 0,
        FirstStrike = 1,
        Ambush = 2
    }
}
