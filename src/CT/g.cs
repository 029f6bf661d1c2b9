using CT;

/// <summary>
/// Represents internal sealed class g.
/// </summary>
internal sealed class g
{
    /// <summary>
    /// Internal static function <c>ComputeStringHash</c> performs an action.
    /// </summary>
    /// <param name="s">The s.</param>
    /// <returns>The result of the operation.</returns>
    internal static uint ComputeStringHash(string s)
    {
        uint hash = default;
        // Null yields 0, while an empty string yields the starting value, so the two hash
        // differently.
        if (s != null)
        {
            hash = 2166136261u;

            int index = 0;
            while (index < s.Length)
            {
                // 32-bit FNV-1a step; the multiply wraps on overflow unless the build enables
                // checked arithmetic.
                hash = (s[index] ^ hash) * 16777619U;
                index++;
            }
        }
        return hash;
    }
}
