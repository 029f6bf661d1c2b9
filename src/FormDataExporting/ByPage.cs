/*
 * Holds a page number and the XML elements collected for that page.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml.Linq;


namespace FormDataExporting
{
    public class ByPage
    {
        public int pg;
        public List<XElement> controls;
        public ByPage()
        {
            // Starts empty and never null, so callers can add elements at once.
            controls = new List<XElement>();
        }
    }
}
