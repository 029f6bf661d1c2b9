/*
 * Holds XML as the child nodes of a private __holder element, so sibling nodes or bare text can
 * form one value. Input wraps text in a temporary root to parse fragments. AsString joins the
 * children without the wrapper, and Clone deep-copies the holder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CommonExtensions;

namespace CT
{
	using XList = System.Collections.Generic.IEnumerable<System.Xml.Linq.XNode>;
	public class XmlOp : Op
	{
		#region This is xml
		protected XElement xl = new XElement("__holder");
		public XmlOp() {}
		
		public XmlOp(XElement content )
		{
			xl.Add(content);
		}
		public XmlOp(XList ix)
		{
			xl.Add(ix);
		}
		public XmlOp(XFrag frag)
		{
			xl.Add(frag.Nodes);
		}
		
		public override Op Clone ()
		{
			XmlOp n = new XmlOp();
			CloneBase(n);
			n.xl = new XElement(xl);
			return n;
		}
		
		public override string ShowValue {
			get {
				return AsString();
			}
		}
		
		public override string AsString()
		{
			StringBuilder sb = new StringBuilder();
			
			foreach ( XNode x in xl.Nodes() )
				sb.Append(x.ToString());
			return sb.ToString();
			
		}
		public override void Input (string s)
		{
			if ( string.IsNullOrEmpty(s) ) {
				xl.RemoveAll();
				return;
			}
			// The <a> wrapper lets fragments like "x<b/>y" parse. Malformed text throws before the
			// old content is replaced.
			string syntc = "<a>"+s+"</a>";
			XElement x = XElement.Parse(syntc);
			xl.ReplaceNodes(x.Nodes());
		}
		public override bool islowerlimit {
			get {
				return xl.IsEmpty;
			}
		}
		public override bool logic
		{
			get {
				return ! islowerlimit;
			}
		}
		public override int compare(Op with)
		{
			XmlOp p = (XmlOp) with;
			if ( p.islowerlimit && islowerlimit )
				return 0;
			if ( p.islowerlimit || islowerlimit )
				return -1;
			if ( XElementCompare.Cmp.Equals(p.xl, xl) )
				return 0;
			return -1;
		}

		public XElement GetContainer()
		{
			// The live holder is returned, so caller edits change this operand.
			return xl;
		}
		#endregion This is xml
	}
}
