namespace Selmeza.Core;

/// <summary>
/// Deterministic random numbers from a string seed: the seed is hashed (FNV-1a) and the stream
/// is SplitMix64, so the same seed always gives the same sequence on every machine.
/// </summary>
public sealed class SeededRandom
{
    private ulong state;

    public SeededRandom(string? seed)
    {
        ulong hash = 14695981039346656037UL;
        foreach (var ch in seed ?? "") { hash ^= ch; hash *= 1099511628211UL; }
        state = hash;
    }

    /// <summary>A double in [0, 1).</summary>
    public double Next()
    {
        ulong z = state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        z ^= z >> 31;
        return (z >> 11) * (1.0 / (1UL << 53));
    }

    /// <summary>A new list holding the values in a shuffled order (Fisher-Yates).</summary>
    public List<T> Shuffle<T>(IEnumerable<T> values)
    {
        var list = values.ToList();
        for (var i = list.Count - 1; i > 0; i--)
        {
            var j = (int)(Next() * (i + 1));
            (list[i], list[j]) = (list[j], list[i]);
        }
        return list;
    }
}
