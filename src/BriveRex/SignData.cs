using System;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Xml.Linq;
using CT;

namespace BriveRex
{
	/// <summary>
	/// A signature spot of a document (a &lt;sign&gt; element): where it is (page, ord, ink box, date
	/// box and format) and who signed it (by and seal for a certification or e-signature, or a
	/// biometric capture), read from the element's attributes; a change of the element raises a
	/// change of every property.
	/// </summary>
	public class SignData : PropertyNotifier, ISignData
	{
		/// <summary>Shows the spot of a signature (set by the signatures window).</summary>
		public static Action<SignRec> OnLocate;
		/// <summary>Recovers a biometric signature's image from its data and the document's thumbprint.</summary>
		public static Func<string, string, ImageSource> ImageRecovery;

		protected XElement src;

		public static SignData From(XElement x)
		{
			return SignRec.From(x);
		}

		protected void Init(XElement x)
		{
			if (src != null) src.Changed -= SrcChanged;
			src = x;
			if (src != null) src.Changed += SrcChanged;
		}
		void SrcChanged(object sender, XObjectChangeEventArgs e) { raiseall(); }

		/// <summary>Raises the property's change once the current work is done.</summary>
		protected void FireDelay(string property)
		{
			TrackedJob.SchedBackground(() => _Raise(property));
		}

		/// <summary>Takes the status (signer, seal, date, biometric) the certifications give for this spot.</summary>
		public void AddStatus(XElement certifications)
		{
			var c = certifications?.Elements().FirstOrDefault(k => k.Attribute("page")?.Value == pagenumber.ToString() && k.Attribute("ord")?.Value == ordinal);
			if (c == null || src == null) return;
			foreach (var a in new[] { "by", "seal", "esigned", "when", "biometric" })
				if (c.Attribute(a) != null) src.SetAttributeValue(a, c.Attribute(a).Value);
		}

		string Att(string n) { return src?.Attribute(n)?.Value; }
		static double[] Numbers(string s)
		{
			if (string.IsNullOrWhiteSpace(s)) return null;
			return s.Split(',').Select(k => double.Parse(k, CultureInfo.InvariantCulture)).ToArray();
		}

		public int pagenumber { get { int p; return int.TryParse(Att("page"), out p) ? p : 0; } }
		public string ordinal { get { return Att("ord"); } }
		public double[] ink { get { return Numbers(Att("ink")); } }
		public double[] datebox { get { return Numbers(Att("datebox")); } }
		public string datefmt { get { return Att("datefmt"); } }
		public string description { get { return Att("description"); } }
		public string identityKey { get { return Att("identity"); } }
		public DateTime? when { get { DateTime d; return DateTime.TryParse(Att("when"), out d) ? d : (DateTime?)null; } }
		public string datestring { get { return when?.ToString(string.IsNullOrEmpty(datefmt) ? "d" : datefmt); } }
		public string by { get { return Att("by"); } }
		public string seal { get { return Att("seal"); } }
		public bool esigned { get { return Att("esigned") == "True"; } }
		public string biometric { get { return Att("biometric"); } }
		public bool isbiometric { get { return !string.IsNullOrEmpty(biometric); } }
		public bool issigned { get { return isbiometric || !string.IsNullOrEmpty(by); } }
	}
}
