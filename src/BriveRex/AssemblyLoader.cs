/*
 * Static class with a Load method whose body is empty, so calling it has no effect.
 */
namespace BriveRex
{
    public static class AssemblyLoader
    {
        public static void Load()
        {
        }
    }
}
