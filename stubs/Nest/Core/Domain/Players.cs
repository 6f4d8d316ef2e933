// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Util;

namespace Nest.Core.Domain;

// A side in the battle. Creating one adds its actor to the context's Players.
public class NestPlayer
{
    public NestPlayer(Context c, string name)
    {
        Id = RNG.NextId;
        Name = name;
        Actor = new PlayerActor(this, Id, c);
        c?.Players.Add(Actor);
    }

    public int Id { get; }
    public string Name { get; }
    public PlayerActor Actor { get; }

    public IEnumerable<NestObject> OwnedObjects =>
        Actor.Context?.NestObjects.Where(o => o.Owner == Actor) ?? Enumerable.Empty<NestObject>();

    public bool HasSurrendered { get; set; }
    public virtual bool IsAlive => !HasSurrendered;
}

public class PlayerActor
{
    internal PlayerActor(NestPlayer player, int id, Context context) => (Player, Id, Context) = (player, id, context);

    public NestPlayer Player { get; }
    public int Id { get; }
    public Context Context { get; }
}

public abstract class PlayerAction
{
    protected PlayerAction(string name, NestPlayer p, List<NestObject> targets = null)
        => (Name, Player, AvailableTargets) = (name, p, targets ?? new List<NestObject>());

    public string Name { get; }
    public NestPlayer Player { get; }
    public List<NestObject> AvailableTargets { get; }

    public abstract IEnumerator<IFlowResponse> Use(params object[] parameters);
    public abstract double Weight(params object[] parameters);
    public abstract bool RequiresTarget { get; }
}
