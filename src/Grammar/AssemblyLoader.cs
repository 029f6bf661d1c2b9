namespace Grammar
{
  public static class AssemblyLoader
  {
    /// <summary>
    /// Does nothing; calling it only makes sure the Grammar classes are loaded.
    /// </summary>
    public static void Load()
    {
    }
  }
}
