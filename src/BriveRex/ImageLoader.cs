/*
 * Resolves URIs to ImageSource objects, both from XAML through ProvideValue and from code through
 * the static Get overloads. Each call funnels into Get(Uri, Boolean), which checks a static cache
 * before building a BitmapImage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows;
using CT;

namespace BriveRex
{
    [MarkupExtensionReturnType(typeof(ImageSource))]
    public class ImageLoader : MarkupExtension
    {
        // used in both invocations
        static Dictionary<Uri, ImageSource> sources = new Dictionary<Uri, ImageSource>();
        
        public Uri Uri { get; set; }

        public Boolean Force { get; set; }

        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            return Get(this.Uri, this.Force);
        }

        public static ImageSource Get(String uri)
        {
            return Get(new Uri(uri, UriKind.RelativeOrAbsolute), false);
        }

        public static ImageSource Get(Uri uri, Boolean force)
        {
            if (uri == null)
                return null;

            ImageSource ret = null;
            // A cached non-null image is returned at once. A cached null is returned too, unless
            // force asks to retry the load.
            if (sources.TryGetValue(uri, out ret))
            {
                if ((ret != null) || !force)
                    return ret;
            }

            try
            {
                if (uri.IsAbsoluteUri)
                    ret = new BitmapImage(uri);
                else
                {
                    // if it's not absolute, try to see if there's an embedded file name; if we find one use it, otherwise assume we're looking in the core assembly
                    String value = uri.OriginalString;
                    if (value.Contains(';'))
                    {
                        String[] parts = value.Split(new char[] { ';' }, 2);
                        String fixedup = "pack://application:,,,/" + parts[0] + ";component/" + parts[1];
                        ret = new BitmapImage(new Uri(fixedup));
                    }
                    else
                        ret = new BitmapImage(uri);
                }
            }
            catch (Exception e)
            {
                ret = null;
                // With force set, the failure passes silently.
                if (!force)
                    ErrorManager.DoMessageNotification("Unable to retrieve the image " + uri + ": " + e.Message);
            }

            // Failures are cached as null as well. Later non-forced calls then return null without
            // retrying or repeating the message.
            sources[uri] = ret;
            return ret;
        }
    }
}
