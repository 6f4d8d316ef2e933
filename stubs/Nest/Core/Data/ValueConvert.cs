// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace Nest.Core.Domain.Data;

// Converts values to the type asked for: numbers, bools, enums (from numbers or names), strings,
// lists (per element; one value gives a one-item list), objects with an int Id to the id.
// Anything else gives the type's default.
internal static class ValueConvert
{
    public static T To<T>(object value) => (T)To(value, typeof(T));
    public static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

    public static object To(object value, Type type)
    {
        try { return Convert(value, type); }
        catch (Exception) { return Default(type); }
    }

    private static object Convert(object v, Type t)
    {
        if (v == null) return Default(t);
        if (t.IsInstanceOfType(v)) return v;
        var underlying = Nullable.GetUnderlyingType(t);
        if (underlying != null) return To(v, underlying);
        if (t == typeof(string))
            return v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : v.ToString();
        if (t.IsEnum)
            return v is string s ? Enum.Parse(t, s, true) : Enum.ToObject(t, System.Convert.ToInt64(v));
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var element = t.GetGenericArguments()[0];
            var list = (IList)Activator.CreateInstance(t);
            if (v is IEnumerable items && !(v is string))
                foreach (var item in items) list.Add(To(item, element));
            else
                list.Add(To(v, element));
            return list;
        }
        if (!(v is IConvertible) && IdOf(v) is int id) v = id;
        if (v is Enum) v = System.Convert.ToInt64(v);
        if (v is IConvertible && typeof(IConvertible).IsAssignableFrom(t))
            return System.Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        return Default(t);
    }

    private static int? IdOf(object v)
    {
        for (var type = v.GetType(); type != null; type = type.BaseType)
        {
            var p = type.GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (p != null && p.PropertyType == typeof(int))
                return (int)p.GetValue(v);
        }
        return null;
    }
}
