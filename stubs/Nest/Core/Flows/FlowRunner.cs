// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;
using System.Collections.Generic;
using Nest.Core.Domain;
using Nest.Core.Logging;

namespace Nest.Core.Flows;

// Drives a flow to its end. Each tick the main routine, then those from StartCoroutine, run
// until they wait: null waits a tick; a Coroutine runs nested (or is waited on if already
// running); WaitUntil waits; WaitForPlayerResponse runs the action `choose` gives (null: skip).
public static class FlowRunner
{
    private class Routine
    {
        public readonly Stack<Coroutine> Stack = new Stack<Coroutine>();
        public Func<bool> Wait;
        public bool Done => Stack.Count == 0;

        public Routine(Coroutine c)
        {
            c.Started = true;
            if (!c.IsDone) Stack.Push(c);
        }
    }

    public static void Run(IGameFlow flow, Context context,
        Func<WaitForPlayerResponse, (PlayerAction action, object[] parameters)> choose)
    {
        var main = new Routine(new Coroutine(flow.GameFlow));
        var others = new List<Routine>();
        while (true)
        {
            bool progressed = Step(main, choose);
            if (main.Done) return;
            for (int i = 0; i <= others.Count; i++)
            {
                if (context != null) others.AddRange(context.TakeStarted().ConvertAll(c => new Routine(c)));
                if (i < others.Count) progressed |= Step(others[i], choose);
            }
            others.RemoveAll(r => r.Done);
            if (!progressed)
            {
                Logger.LogError("[FlowRunner] The flow waits on something that nothing can change; stopping.");
                return;
            }
        }
    }

    // Runs a routine until it waits or ends; false if it could not move at all.
    private static bool Step(Routine r, Func<WaitForPlayerResponse, (PlayerAction action, object[] parameters)> choose)
    {
        if (r.Wait != null && !r.Wait()) return false;
        r.Wait = null;
        bool progressed = false;
        while (!r.Done)
        {
            progressed = true;
            var top = r.Stack.Peek();
            if (!top.Routine.MoveNext())
            {
                r.Stack.Pop().IsDone = true;
                continue;
            }
            switch (top.Routine.Current)
            {
                case null:
                    return true;
                case Coroutine c when !c.IsDone && !c.Started:
                    c.Started = true;
                    r.Stack.Push(c);
                    break;
                case Coroutine c when !c.IsDone:
                    r.Wait = () => c.IsDone;
                    return true;
                case WaitUntil w when w.Predicate != null && !w.Predicate():
                    r.Wait = w.Predicate;
                    return true;
                case WaitForPlayerResponse p:
                    var (action, parameters) = choose(p);
                    var use = action?.Use(parameters ?? new object[0]);
                    if (use != null) r.Stack.Push(new Coroutine(use) { Started = true });
                    break;
            }
        }
        return progressed;
    }
}
