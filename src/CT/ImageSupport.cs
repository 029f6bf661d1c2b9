using System;

namespace CT
{
    /// <summary>
    /// Makes the image shown for a web address (company logos). The program sets CreateImage to
    /// its bitmap maker (015 App); until then the address itself is the image source.
    /// </summary>
    public static class ImageSupport
    {
        public static Func<string, object> CreateImage = url => string.IsNullOrEmpty(url) ? null : new Uri(url);
    }
}
