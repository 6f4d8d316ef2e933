// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System.Collections.Generic;
using Nest.Core.Domain.Data;
using Attribute = Nest.Core.Domain.Data.Attribute;

namespace Nest.Core.Domain;

public interface INestSerializable { }

// Attributes by name; a list of attributes converts to one, keyed by Name.
public class AttributeMap : Dictionary<string, Attribute>
{
    public static implicit operator AttributeMap(List<Attribute> attributes)
    {
        if (attributes == null) return null;
        var map = new AttributeMap();
        foreach (var a in attributes)
            if (a?.Name != null) map[a.Name] = a;
        return map;
    }
}

public class MessageData
{
    public string Name { get; set; }
    public AttributeMap Attributes { get; set; } = new AttributeMap();
    public bool HasAttribute(string name) => name != null && Attributes != null && Attributes.ContainsKey(name);
    public T GetValue<T>(string name) => HasAttribute(name) ? ValueConvert.To<T>(Attributes[name]?.Value.Value) : default;
    public T ValueOf<T>(string name) => GetValue<T>(name);
}
