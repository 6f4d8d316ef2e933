// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;
using System.Collections.Generic;

namespace Nest.Core.Domain.Data;

// A named value. Value.Value is the effective value: the stored value with the active
// modifiers applied in order (clamped at 0 once made unsigned).
public class Attribute
{
    private object stored;
    private readonly List<ValueModifier> modifiers = new List<ValueModifier>();

    public Attribute(string name, object value)
    {
        Name = name;
        stored = value;
        Value = new ModVar<object>(value, name);
    }

    public string Name { get; }

    public ModVar<object> Value { get; }

    internal void SetStored(object value)
    {
        stored = value;
        Refresh();
    }

    // Identifier 0 changes the stored value at once; any other stays on top until removed.
    internal void AddModifier(ValueModifier modifier)
    {
        if (modifier.Identifier == 0) stored = Apply(stored, modifier);
        else modifiers.Add(modifier);
        Refresh();
    }

    internal void RemoveModifiersWithId(int id)
    {
        if (modifiers.RemoveAll(m => m.Identifier == id) > 0) Refresh();
    }

    private void Refresh()
    {
        var v = stored;
        foreach (var m in modifiers) v = Apply(v, m);
        Value.Value = v;
    }

    private static object Apply(object value, ValueModifier m)
    {
        value ??= 0;
        if (!(value is int || value is long || value is double || value is float || value is bool)) return value;
        double x = Convert.ToDouble(value), r = m.ChangeType switch
        {
            ValueModifier.AttributeChangeType.Addition => x + m.Amount,
            ValueModifier.AttributeChangeType.Multiplication => x * m.Amount / 100.0,
            _ => x - m.Amount // Subtraction and Absolute both take the amount off
        };
        return value switch
        {
            int _ => (int)Math.Round(r, MidpointRounding.AwayFromZero),
            long _ => (long)Math.Round(r, MidpointRounding.AwayFromZero),
            bool _ => r != 0,
            _ => Convert.ChangeType(r, value.GetType())
        };
    }
}

public class ValueModifier
{
    public enum AttributeChangeType { Addition, Subtraction, Multiplication, Absolute }

    public ValueModifier() { }

    public ValueModifier(string attribute, int amount, AttributeChangeType changeType)
        => (Attribute, Amount, ChangeType) = (attribute, amount, changeType);

    public string Attribute { get; set; }
    public int Amount { get; set; }
    public AttributeChangeType ChangeType { get; set; }
    public int Identifier { get; set; }
}
