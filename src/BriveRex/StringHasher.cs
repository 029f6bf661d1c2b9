internal sealed class StringHasher {
// Computes the FNV-1a hash of the string s's chars.

  internal static uint ComputeStringHash(string s) {
    // A null string hashes to 0, while an empty string hashes to the FNV offset basis.
    uint u = 0;
    if (s != null) {
      u = 2166136261 ;
      for (int i = 0 ; i < s.Length ; ++i)
        u = (((uint) s[i]) ^ u) * 16777619 ;
    }
    return u ; 
  }

}
