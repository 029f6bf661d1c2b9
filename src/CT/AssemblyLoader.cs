/*
 * Declares a Load method whose body is empty, so calling it does nothing.
 */
using CT;

namespace CT
{
  public static class AssemblyLoader
  {
    public static void Load()
    {
    }
  }
}
