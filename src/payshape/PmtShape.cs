using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace payshape
{
	/// <summary>
	/// One period's payment: the default (Normal, 0) is the amortized payment. ToFixed pays amt
	/// (a fixed amount of zero is a skipped payment), IntOnly pays the interest plus amt, and
	/// PercentUpDown changes the payment by amt percent. Read and written as the pmt element
	/// TailorMonth writes: type normal, skip or set (interest="Y", amount), and percent.
	/// </summary>
	public class PmtShape
	{
		public double amt = 0;
		public PmtChange change = PmtChange.Normal;

		public bool IsSkipPayment
		{
			get { return change == PmtChange.ToFixed && amt == 0; }
		}

		public override bool Equals(object obj)
		{
			PmtShape o = obj as PmtShape;
			return o != null && o.change == change && o.amt == amt;
		}
		public override int GetHashCode()
		{
			return change.GetHashCode() ^ amt.GetHashCode();
		}
		// The legacy text form ScanOld reads: =i, =amount, +percent, -percent.
		public override string ToString()
		{
			string a = amt.ToString(CultureInfo.InvariantCulture);
			switch (change) {
			case PmtChange.IntOnly: return amt == 0 ? "=i" : "=i+" + a;
			case PmtChange.ToFixed: return "=" + a;
			case PmtChange.PercentUpDown: return amt < 0 ? a : "+" + a;
			default: return "+0";
			}
		}
		public XElement ToXml()
		{
			XElement x = new XElement("pmt");
			if (change == PmtChange.Normal)
				x.SetAttributeValue("type", "normal");
			else if (IsSkipPayment)
				x.SetAttributeValue("type", "skip");
			else if (change == PmtChange.PercentUpDown) {
				x.SetAttributeValue("type", "percent");
				x.SetAttributeValue("amount", amt.ToString(CultureInfo.InvariantCulture));
			}
			else {
				x.SetAttributeValue("type", "set");
				if (change == PmtChange.IntOnly) x.SetAttributeValue("interest", "Y");
				if (amt != 0) x.SetAttributeValue("amount", amt.ToString(CultureInfo.InvariantCulture));
			}
			return x;
		}
		public bool FromXml(XElement x)
		{
			string tp = x.Attributes("type").Select(c => c.Value).FirstOrDefault();
			double a = 0;
			string am = x.Attributes("amount").Select(c => c.Value).FirstOrDefault();
			if (am != null && !double.TryParse(am, NumberStyles.Float, CultureInfo.InvariantCulture, out a)) return false;
			amt = 0;
			switch (tp) {
			case null:
			case "normal": change = PmtChange.Normal; return true;
			case "skip": change = PmtChange.ToFixed; return true;
			case "percent": change = PmtChange.PercentUpDown; amt = a; return true;
			case "set":
				amt = a;
				change = x.Attributes("interest").Any(c => c.Value == "Y") ? PmtChange.IntOnly : PmtChange.ToFixed;
				return true;
			}
			return false;
		}
	}
}
