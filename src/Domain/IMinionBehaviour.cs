/*
 * Minion behaviour run for a unit as a sequence of flow responses.
 */
using Nest.Core.Domain;
using System.Collections.Generic;

namespace UntamedTactics.Domain
{
    public interface IMinionBehaviour
    {
        IEnumerator<IFlowResponse> OnPlay(Unit unit);
    }
}
