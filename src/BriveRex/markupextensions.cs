/*
 * Supplies three XAML markup extensions. Reposed fetches a value from the in-process repository by
 * key. Dimension yields a multiple of the standard line height. G shows a message and yields an
 * empty string.
 */
using System;
using System.Globalization;
using CT;
using System.Windows;
using Policy;
using System.Windows.Markup;
using System.Windows.Controls;

namespace BriveRex
{
    [MarkupExtensionReturnType(typeof(System.Object))]
    public class Reposed : MarkupExtension
    {
        public string Key { get; set; }
        public Reposed() { }
        public Reposed(string initkey) { Key = initkey; }
        public bool Promise { get; set; }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Promise selects the repository's indexer. Otherwise GetValue is called with a null
            // handle.
            if (Promise) return Repository.InProcess[Key];
            return Repository.InProcess.GetValue((IHandle)null,Key);
        }
    }

    [MarkupExtensionReturnType(typeof(double))]
    public class Dimension : MarkupExtension
    {
        /// <summary>
        /// The default is one line height. Dimension("1.5") gives 1.5 line heights, and "1,000"
        /// parses as 1000 because thousands separators are allowed. Text that fails to parse leaves
        /// one line height.
        /// </summary>
        double d = Standard.LineHeight;
        public Dimension() { }
        public Dimension(string initkey)
        {
            double db;
            // Parsing uses the invariant culture, so the decimal separator is always a point.
            if(double.TryParse(initkey,NumberStyles.Float | NumberStyles.AllowThousands,CultureInfo.InvariantCulture,out db)) d *= db;
        }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return d;
        }
    }

    [System.Windows.Markup.MarkupExtensionReturnType(typeof(string))]
    public class G : MarkupExtension
    {
        string id = "0";
        public G() { }
        public string Id { get { return id; } set { id = value; } }
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The message appears each time XAML that uses this extension is loaded.
            Message.Show("The Xaml Extension 'G' should not be used. Please search this form's xaml for '{G' and remove these bindings.");
            return string.Empty;
        }
    }
}
