using System;
using System.Text;
using CT;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows;
using System.Xml;
using System.IO;

namespace BriveRex
{
    public class ByObjectType : DataTemplateSelector
    {
        public override System.Windows.DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item == null) return null;
            FrameworkWhatever fw = new FrameworkWhatever(container);
            if (fw.Neither) return null;
            
            CTDataProviderBase db = item as CTDataProviderBase;
            if (db == null) return null;
            ITran tr = db.MyType;
            if (tr == null) return null;

            // The key is "For" followed by the Extension and then the Identifier. For example,
            // Extension "Abc" with Identifier "Item" gives "ForAbcItem".
            string s = "For" + tr.Extension + tr.Identifier;
            try
            {
                return fw.FindResource(s) as DataTemplate;
            }
            catch(Exception e)
            {
                //We failed to find the datatemplate.
                XmlDocument xd = new XmlDocument();
                // The text is written through the DOM, so any quotes or angle brackets in the
                // message are escaped before the XAML is parsed.
                xd.LoadXml("<DataTemplate><TextBlock Text='Unable to find data template' /></DataTemplate>");
                XmlElement xe = xd.SelectSingleNode("/DataTemplate/TextBlock") as XmlElement;
                if (xe != null)
                {
                    XmlAttribute xa = xe.GetAttributeNode("Text");
                    if (xa != null) xa.Value = e.Message;
                }
                string xaml = xd.OuterXml;
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(xaml);

                var pc = new ParserContext();
                // Mapping the empty prefix to the WPF presentation namespace lets the unprefixed
                // DataTemplate and TextBlock elements resolve.
                pc.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                using (MemoryStream ms = new MemoryStream(bytes))
                    return XamlReader.Load(ms,pc) as DataTemplate;
            }
        }
    }
}
