/*
 * Elements numbered from 0, with None last at value 3 rather than 0.
 */
namespace UntamedTactics.Domain
{
    public enum Element
    {
        Physical,
        Elemental,
        Mental,
        None
    }
}
