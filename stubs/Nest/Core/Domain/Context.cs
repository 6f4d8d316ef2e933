// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nest.Core.Domain;

public class Context
{
    private readonly List<NestObject> nestObjects = new List<NestObject>();
    private readonly List<Coroutine> started = new List<Coroutine>();
    public List<PlayerActor> Players { get; } = new List<PlayerActor>();

    // The actors whose player is alive, computed on each read.
    public List<PlayerActor> AlivePlayers => Players.Where(p => p.Player != null && p.Player.IsAlive).ToList();

    // A copy of the registered objects, so callers may destroy while iterating.
    public IEnumerable<NestObject> NestObjects => nestObjects.ToList();
    public Nest.Core.Events.EventHandler EventHandler { get; } = new Nest.Core.Events.EventHandler();

    public void Trigger<T>(NestObject source, params object[] a) where T : Delegate =>
        EventHandler.Raise(typeof(T), this, a ?? new object[0]);

    // Adds the object, sets its context and calls OnReceiveContext then OnCreate; once only.
    public void RegisterNestObject(NestObject o)
    {
        if (o == null || nestObjects.Contains(o)) return;
        nestObjects.Add(o);
        o.Context = this;
        o.ReceiveContext();
        o.Create();
    }

    public void DestroyNestObject(NestObject o) => nestObjects.Remove(o);

    public Coroutine StartCoroutine(IEnumerator<IFlowResponse> routine)
    {
        var c = new Coroutine(routine) { Started = true };
        started.Add(c);
        return c;
    }

    internal List<Coroutine> TakeStarted()
    {
        var list = started.ToList();
        started.Clear();
        return list;
    }
}
