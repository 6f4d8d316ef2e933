// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System.Collections.Generic;

namespace Nest.Core.Domain;

public interface IFlowResponse { }

// A routine; yielded from a flow it runs nested to its end (see FlowRunner).
public class Coroutine : IFlowResponse
{
    public Coroutine(IEnumerator<IFlowResponse> routine)
    {
        Routine = routine;
        IsDone = routine == null;
    }

    internal IEnumerator<IFlowResponse> Routine { get; }
    internal bool Started { get; set; } // taken by a runner (nested or via StartCoroutine)
    public bool IsDone { get; internal set; }
}
