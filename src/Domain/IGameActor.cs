/*
 * Contract for an actor with an Initiative value and alive state that acts through a Coroutine.
 */
using Nest.Core.Domain;

namespace UntamedTactics.Domain
{
    public interface IGameActor
    {
        int Initiative { get; }

        bool IsAlive { get; }

        Coroutine Act();
    }
}
