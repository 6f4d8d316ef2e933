// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Logging;

namespace Nest.Core.Events;

public class EventHandler
{
    private readonly Dictionary<Type, List<Delegate>> handlers = new Dictionary<Type, List<Delegate>>();

    // For the host: every event's name ("Unit.OnSpawn") and raw arguments.
    public Action<string, object[]> OnAnyEvent;

    public void Subscribe<T>(T handler) where T : Delegate
    {
        if (handler == null) return;
        if (!handlers.TryGetValue(typeof(T), out var list)) handlers[typeof(T)] = list = new List<Delegate>();
        list.Add(handler);
    }

    // Fits the arguments to the delegate's parameters; a failing handler is logged, never thrown.
    internal void Raise(Type type, Context context, object[] args)
    {
        var name = type.DeclaringType != null ? type.DeclaringType.Name + "." + type.Name : type.Name;
        try { OnAnyEvent?.Invoke(name, args); }
        catch (Exception e) { Logger.LogError($"Event {name}: OnAnyEvent failed: {e}"); }

        if (!handlers.TryGetValue(type, out var list) || list.Count == 0) return;
        var parameters = type.GetMethod("Invoke").GetParameters();
        var fitted = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            var t = parameters[i].ParameterType;
            fitted[i] = i < args.Length ? FitArgument(args[i], t, context) : ValueConvert.Default(t);
        }

        foreach (var handler in list.ToList())
        {
            try { handler.DynamicInvoke(fitted); }
            catch (Exception e) { Logger.LogError($"Event {name}: handler failed: {e.InnerException ?? e}"); }
        }
    }

    // An id given for an object is looked up in the context; the rest is converted (or default).
    private static object FitArgument(object arg, Type type, Context context)
    {
        if (arg is int id && typeof(NestObject).IsAssignableFrom(type) && context != null)
            return context.NestObjects.FirstOrDefault(o => o.Id == id && type.IsInstanceOfType(o));
        return ValueConvert.To(arg, type);
    }
}
