/// <summary>
/// Hashes a string by XOR-ing each character into a fixed seed, then multiplying by a constant;
/// null yields 0.
/// </summary>
internal sealed class StringHasher
{
    internal static uint ComputeStringHash(string s)
    {
        uint hash = default;
        if (s is null) return hash;

        const int _P = 16777619;

        hash = 2166136261;
        for (var i = 0; i < s.Length; i++)
            hash = (hash ^ s[i]) * _P;
        
        return hash;
    }
}
