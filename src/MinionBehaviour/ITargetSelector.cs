/*
 * Contract for anything that returns one primary target unit for a minion.
 */
using UntamedTactics.Domain;

namespace UntamedTactics.MinionBehaviour
{
    public interface ITargetSelector
    {
        Unit GetPrimaryTarget();
    }
}
