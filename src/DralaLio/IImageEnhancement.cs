/*
 * Exposes one flag, Ready, for image enhancements.
 */
namespace DralaLio
{
    public interface IImageEnhancement
    {
        bool Ready { get; }
    }
}
