namespace BelroRel
{
    public static class AssemblyLoader
    {
        /// <summary>
        /// Calling this merely makes the runtime load the assembly.
        /// </summary>
        public static void Load()
        {
            // A no-op - just forces the assembly to load
        }
    }
}
