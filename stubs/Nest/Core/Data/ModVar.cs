// Stand-in for the Nest engine the battle core runs on (the real engine can't be had here).
using System;

namespace Nest.Core.Domain.Data;

public class ModVar<T>
{
    private T value;
    private bool unsigned;
    public Action<object> OnValueChange;
    public ModVar(T value, string name) => this.value = value;

    public T Value
    {
        get => value;
        set
        {
            var v = Clamp(value);
            if (Equals(this.value, v)) return;
            this.value = v;
            OnValueChange?.Invoke(v);
        }
    }

    public void MakeUnsigned()
    {
        unsigned = true;
        Value = value;
    }

    public static implicit operator T(ModVar<T> modVar) => modVar == null ? default : modVar.Value;
    public override string ToString() => value?.ToString() ?? "";

    private T Clamp(T v)
    {
        if (!unsigned) return v;
        object zero = (object)v switch
        {
            int i when i < 0 => (object)0,
            long l when l < 0 => 0L,
            double d when d < 0 => 0.0,
            float f when f < 0 => 0f,
            _ => null
        };
        return zero == null ? v : (T)zero;
    }
}
