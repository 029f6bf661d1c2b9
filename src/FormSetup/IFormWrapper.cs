/*
 * Exposes the wrapped Form shared by WrappedForm and WrappedMainForm.
 */
using FormClass;

namespace FormSetup
{
    public interface IFormWrapper
    {
        Form Form { get; }
    }
}
