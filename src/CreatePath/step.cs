/*
 * Declares Step, a public class that has no members.
 */
namespace CreatePath
{
    public class Step
    {
    }
}
