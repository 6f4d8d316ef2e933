/*
 * Resistance strengths, None, Weak, Strong and Immune, implicitly numbered from 0 upward.
 */
namespace UntamedTactics.Domain
{
    public enum ResistanceLevel
    {
        None,
        Weak,
        Strong,
        Immune
    }
}
