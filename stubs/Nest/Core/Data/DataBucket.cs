// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System.Collections.Generic;
using Nest.Core.Util;

namespace Nest.Core.Domain.Data;

public class DataBucket
{
    // An id of -1 takes a fresh one from RNG.NextId.
    public DataBucket(int id = -1, string name = null)
    {
        Id = id == -1 ? RNG.NextId : id;
        Name = name;
    }

    public int Id { get; set; }
    public string Name { get; set; }
    public Dictionary<string, Attribute> Attributes { get; } = new Dictionary<string, Attribute>();
    public bool HasAttribute(string name) => name != null && Attributes.ContainsKey(name);

    // The effective value converted to T; default(T) when missing or not convertible.
    public T ValueOf<T>(string name) =>
        name != null && Attributes.TryGetValue(name, out var a) ? ValueConvert.To<T>(a.Value.Value) : default;

    public Attribute AttributeOf(string name)
    {
        if (!Attributes.TryGetValue(name, out var a)) Attributes[name] = a = new Attribute(name, null);
        return a;
    }

    public void UpdateValue(string name, object value) => AttributeOf(name).SetStored(value);

    // A modifier on a missing attribute creates it at 0.
    public void AddModifier(ValueModifier modifier)
    {
        if (modifier?.Attribute == null) return;
        if (!HasAttribute(modifier.Attribute)) Attributes[modifier.Attribute] = new Attribute(modifier.Attribute, 0);
        Attributes[modifier.Attribute].AddModifier(modifier);
    }

    public void AddModifiers(List<ValueModifier> modifiers) => modifiers?.ForEach(AddModifier);

    public void RemoveModifiersWithId(int id)
    {
        foreach (var a in new List<Attribute>(Attributes.Values)) a.RemoveModifiersWithId(id);
    }
}

public class DataObject : DataBucket
{
    public DataObject(int id = -1, string name = null) : base(id, name) { }

    public string DisplayName { get; set; }
}
