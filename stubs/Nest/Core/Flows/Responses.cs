// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;
using System.Collections.Generic;
using Nest.Core.Domain;

namespace Nest.Core.Flows;

public interface IGameFlow
{
    IEnumerator<IFlowResponse> GameFlow { get; }
}

// A pause; the stand-in lets it pass at once.
public class WaitForSeconds : IFlowResponse
{
    public WaitForSeconds(TimeSpan duration) { }
}

public class WaitUntil : IFlowResponse
{
    public WaitUntil(Func<bool> predicate) => Predicate = predicate;
    internal Func<bool> Predicate { get; }
}

public class WaitForPlayerResponse : IFlowResponse
{
    public WaitForPlayerResponse(List<PlayerAction> actions, PlayerActor actor)
        => (Actions, Actor) = (actions ?? new List<PlayerAction>(), actor);

    public List<PlayerAction> Actions { get; }
    public PlayerActor Actor { get; }
}
