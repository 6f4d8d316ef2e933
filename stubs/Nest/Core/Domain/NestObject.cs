// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;
using Nest.Core.Domain.Data;

namespace Nest.Core.Domain;

public class NestObject : DataBucket
{
    // Only remembers the context; Context.RegisterNestObject adds the object to it.
    protected NestObject(Context c = null, string name = null, PlayerActor owner = null) : base(-1, name)
    {
        Context = c;
        Owner = owner;
    }

    public Context Context { get; internal set; }

    public PlayerActor Owner { get; set; }

    public void Trigger<T>(params object[] a) where T : Delegate => Context?.Trigger<T>(this, a);
    public void Destroy() => Context?.DestroyNestObject(this);

    protected virtual void OnCreate() { }

    protected virtual void OnReceiveContext() { }

    internal void ReceiveContext() => OnReceiveContext();
    internal void Create() => OnCreate();
}
