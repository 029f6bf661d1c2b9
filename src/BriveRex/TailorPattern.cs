/*
 * TailorPattern holds twelve TailorMonth objects and keeps them in step with a payment shape
 * string that is read from and written to a data provider. GetValid parses that XML shape back
 * into month modes and a repeat count, falling back to all-normal months whenever the text doesn't
 * match the form it expects. RaiseRegen goes the other way: it builds XML from the scheduled
 * months in start-month order and stores it through PaymentShape. The start date and periods per
 * year come from the same provider, and a change to either reloads everything through FreshData.
 * The class is also its own XElement comparer, used to match trailing payments against the
 * repeated block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using System.Xml.Linq;

namespace BriveRex
{
public class TailorPattern : PropertyNotifier, IEqualityComparer<XElement>
{
	private List<TailorMonth> months = new List<TailorMonth>();
	public List<TailorMonth> Months { get { return months; } }
	private int repeattill = 0;
	private string pmtshape = null;
	private bool shapevalid = false;

	private CTDataProviderBase b = null;

	public TailorPattern()
	{
		for (int i = 0; i < 12; i++)
			months.Add(new TailorMonth(this));
	}

	void InvalidateShape()
	{
		shapevalid = false;
		_Raise("PaymentShape");
		if (PaymentShape != null) ;
	}

	/// <summary>
	/// The cache is reused until InvalidateShape clears it; InvalidateShape is the callback passed
	/// to the provider handle.
	/// </summary>
	public string PaymentShape
	{
		get
		{
			if (Context == null) return null;
			if (shapevalid) return pmtshape;
			Handle h = new Handle(InvalidateShape);
			object o = Context.GetValueOf(h, "CT13615");
			// A pending value isn't cached, so the next read asks again.
			if (h.Indeterminate || o == null)
				return null;
			string v;
			if (o is Exception) v = string.Empty; else v = o.ToString();
			shapevalid = true;
			if (v != pmtshape)
			{
				pmtshape = v;
				// A new shape text is parsed into the months at once.
				GetValid();
			}
			return pmtshape;
		}
		set
		{
			// Writes are dropped until a shape has been read, so edits made before loading can't
			// overwrite the stored value.
			if (Context == null || !shapevalid) return;
			if (pmtshape == value) return;
			pmtshape = value;
			Context.SetValueOf("CT13615", value);
		}
	}

	List<TailorMonth> ActiveInOrder
	{
		get
		{
			// The months are rotated to begin at the start month, so a March start gives March to
			// December, then January and February, keeping only the scheduled ones.
			int s = BeginPay.GetValueOrDefault().Month - 1;
			return Months.Skip(s).Concat(Months.Take(s)).Where(a => a.Scheduled).ToList();
		}
	}

	internal void RaiseRegen()
	{
		if (Context == null) return;
		// When every scheduled month is amortized, an empty shape stands for the plain schedule.
		if (!shapevalid) return;	// Only do this if the values are currently valid
		if (Months.All(m => !m.Scheduled || m.IsAmortized))
		{
			PaymentShape = string.Empty;
			return;
		}
		if (RepeatUntil <= 0)
		{
			List<TailorMonth> list = ActiveInOrder;
			XElement x = new XElement("shape");
			XElement e = new XElement("repeat");
			foreach (TailorMonth month in list)
				e.Add(month.Xml());
			x.Add(e);
			PaymentShape = x.ToString();
		}
		else
		{
			// The repeat count is split into whole years plus leftover periods. For example, 30
			// with 12 periods gives a block repeated twice, then the first six months written out,
			// then an open-ended normal block; GetValid reads this back as 2*12+6.
			int reps = RepeatUntil / PeriodsPerYear.GetValueOrDefault(12);
			int mos = RepeatUntil % PeriodsPerYear.GetValueOrDefault(12);
			List<TailorMonth> list = ActiveInOrder;
			XElement x = new XElement("shape");
			XElement e = new XElement("repeat");
			e.SetAttributeValue("times", reps);
			foreach (TailorMonth month in list)
			{
				e.Add(month.Xml());
				if (mos > 0)
				{
					x.Add(month.Xml());
					mos--;
				}
			}
			if (reps > 0)
			{
				// With no whole year, the shape holds only the leftover payments and no trailing
				// normal block.
				x.AddFirst(e);
				e = XElement.Parse("<repeat><pmt type='normal' /></repeat>");
				x.Add(e);
			}
			PaymentShape = x.ToString();
		}
	}

	public CTDataProviderBase Context
	{
		get { return b; }
		set
		{
			if (Object.ReferenceEquals(b, value)) return;
			b = value;
			FreshData();
		}
	}
	void FreshData()
	{
		InvalidateShape();
		raiseall();
		GetValid();
	}
	private void AllNormal()
	{
		foreach (TailorMonth tm in Months)
		{
			tm.mode = TailorMonth.Mode.Amortized;
			tm.raiseall();
		}
		repeattill = 0;
		raiseall();
	}
	private void GetValid()
	{
		if (Context == null)
		{
			AllNormal();
			return;
		}
		string shape = PaymentShape;
		// A null shape or frequency means the value is still pending, so the months are left as
		// they are.
		if (shape == null) return;
		int? pmds = PeriodsPerYear;
		if (!pmds.HasValue) return;
		if (string.IsNullOrEmpty(shape) || pmds < 1 || pmds > 12)
		{
			AllNormal();
			return;
		}
		DateTime? begindate = BeginPay;
		if (!begindate.HasValue) return;
		try
		{
			XElement x = XElement.Parse(shape);
			if (!x.HasElements || x.Name.ToString() != "shape")
			{
				AllNormal();
				return;
			}
			if (x.Descendants().Attributes("increase").Any() || x.Descendants().Attributes("decreate").Any())
			{
				AllNormal();
				return;
			}
			int n = x.Elements().Count();
			if (x.Elements("pmt").Count() == n)
			{
				// A plain list of payments must be shorter than one year, and its length becomes
				// the repeat count.
				if (n >= pmds)
				{
					AllNormal();
					return;
				}
				repeattill = n;
				ApplyPartial(x.Elements("pmt"));
			}
			else
			{
				XElement e = x.Elements().First();
				// A repeated block must have exactly one payment per period.
				if (e.Name.LocalName != "repeat" || e.Elements().Count() != pmds || e.Elements().Any(c => c.Name.ToString() != "pmt"))
				{
					AllNormal();
					return;
				}
				string times = e.Attributes("times").Select(c => c.Value).FirstOrDefault();
				// With no count the block repeats for the whole term, which is stored as zero.
				if (times == null)
				{
					ApplyPartial(e.Elements());
					repeattill = 0;
				}
				else
				{
					int ats = 0;
					if (!int.TryParse(times, out ats) || ats < 1)
					{
						AllNormal();
						return;
					}
					ats *= pmds.Value;
					IEnumerable<XElement> l = e.ElementsAfterSelf();
					if (!l.Any())
					{
						AllNormal();
						return;
					}
					XElement p = l.Last();
					// The last element must be an untimed block holding a single normal payment.
					if (p.Name.ToString() != "repeat" || p.Attribute("times") != null || p.Elements().Count() != 1
					    || p.Element("pmt") == null || p.Element("pmt").Attributes("type").Select(c => c.Value).FirstOrDefault() != "normal")
					{
						AllNormal();
						return;
					}
					List<XElement> m = l.Take(l.Count() - 1).ToList();
					if (!m.All(g => g.Name.ToString() == "pmt"))
					{
						AllNormal();
						return;
					}
					if (m.Count() >= e.Elements().Count())
					{
						AllNormal();
						return;
					}
					List<XElement> q = e.Elements().Take(m.Count()).ToList();
					// Trailing payments must match the first payments of the block one for one,
					// compared by name and attributes through Equals below.
					if (!m.SequenceEqual(q, this))	// NOTE: Must be in the same order
					{
						AllNormal();
						return;
					}
					ats += m.Count();
					repeattill = ats;
					ApplyPartial(e.Elements());
				}
			}
			foreach (TailorMonth m in Months) m.raiseall();
			raiseall();
		}
		catch
		{
			// Any parse or format failure falls back to all-normal months.
			AllNormal();
		}
	}
	private void ApplyPartial(IEnumerable<XElement> list)
	{
		// Elements map onto the scheduled months in start order. Extra elements are ignored, and
		// months past the list keep their current mode.
		List<TailorMonth> vis = ActiveInOrder;
		int n = 0;
		foreach (XElement el in list)
		{
			if (n >= vis.Count()) break;
			string tp = el.Attributes("type").Select(c => c.Value).FirstOrDefault();
			if (tp == "set")
			{
				string amstr = el.Attributes("amount").Select(c => c.Value).FirstOrDefault();
				decimal am = vis[n].amt = Policy.Cast.ToDecimal(amstr);
				string itstr = el.Attributes("interest").Select(c => c.Value).FirstOrDefault();
				bool pi = vis[n].payint = (itstr == "Y");
				// A set payment with no interest and no positive amount is read as a skip.
				if (pi) vis[n].mode = TailorMonth.Mode.Other;
				else if (am > 0M) vis[n].mode = TailorMonth.Mode.Other;
				else vis[n].mode = TailorMonth.Mode.Skip;
			}
			else if (tp == "skip") vis[n].mode = TailorMonth.Mode.Skip;
			else vis[n].mode = TailorMonth.Mode.Amortized;
			n++;
		}
	}
	public DateTime? BeginPay
	{
		get
		{
			// With no provider, or an empty or failed value, the start defaults to January, so
			// month offsets still work.
			if (Context == null) return new DateTime(2000, 1, 1);
			Handle h = new Handle(FreshData);
			object o = Context.GetValueOf(h, "CT702");
			if (h.Indeterminate || o == null)
				return null;
			if (o is Exception || o.ToString() == string.Empty) return new DateTime(2000, 1, 1);
			return (DateTime)Convert.ChangeType(o, typeof(DateTime));
		}
	}
	public int? PeriodsPerYear
	{
		get
		{
			if (Context == null) return 12;
			Handle h = new Handle(FreshData);
			object o = Context.GetValueOf(h, "CT92");
			if (h.Indeterminate || o == null)
				return null;
			if (o is Exception || o.ToString() == string.Empty) return 12;
			return (int)Convert.ChangeType(o, typeof(int));
		}
	}
	public string RepeatUntilValue
	{
		get
		{
			// Zero is shown as no value, and empty or unparsable text resets it to zero.
			if (repeattill == 0) return null;
			return repeattill.ToString();
		}
		set
		{
			if (value == RepeatUntilValue) return;
			if (string.IsNullOrEmpty(value))
				RepeatUntil = 0;
			else
			{
				int n = 0;
				if (int.TryParse(value, out n))
					RepeatUntil = n;
				else
					RepeatUntil = 0;
			}
		}
	}
	public int RepeatUntil
	{
		get { return repeattill; }
		set
		{
			if (repeattill == value) return;
			repeattill = value;
			RaiseRegen();
		}
	}

	public string Negam
	{
		get
		{
			string defstr = "Negative Amortization 100%";
			if (Context == null) return defstr;
			Handle h = new Handle(() => _Raise("Negam"));
			object o = Context.GetValueOf(h, "CT14697");
			if (h.Indeterminate || o == null)
				return "getting...";
			if (o is Exception || o.ToString() == string.Empty) return defstr;
			try
			{
				decimal d = Convert.ToDecimal(o);
				// The format rounds to a whole number, so 87.6 shows as 88.
				return "Negative Amortization " + d.ToString("###0") + "%";
			}
			catch
			{
				return defstr;
			}
		}
	}

	public string PandI
	{
		get
		{
			string defstr = "Payment $0.00";
			if (Context == null) return defstr;
			Handle h = new Handle(() => _Raise("PandI"));
			object o = Context.GetValueOf(h, "CT95");
			if (h.Indeterminate || o == null)
				return "getting...";
			if (o is Exception || o.ToString() == string.Empty) return defstr;
			try
			{
				decimal d = Convert.ToDecimal(o);
				// No leading zero is printed, so 0.5 shows as "$.50".
				return "Payment $" + d.ToString("###,###,###.00");
			}
			catch
			{
				return defstr;
			}
		}
	}

	/// <summary>
	/// Only names and attribute sets are compared, and child elements are ignored.
	/// </summary>
	public bool Equals(XElement x, XElement y)
	{
		if (x.Name.ToString() != y.Name.ToString()) return false;
		foreach (XAttribute a in x.Attributes())
		{
			if (y.Attribute(a.Name) == null) return false;
			if (y.Attribute(a.Name).Value != a.Value) return false;
		}
		foreach (XAttribute a in y.Attributes())
		{
			if (x.Attribute(a.Name) == null) return false;
			if (x.Attribute(a.Name).Value != a.Value) return false;
		}
		return true;
	}

	public int GetHashCode(XElement obj)
	{
		// The hash is a sum, so attribute order doesn't change it, which matches Equals.
		return (obj.Name.GetHashCode() + obj.Attributes().Sum(x => x.Name.GetHashCode() + x.Value.GetHashCode()));
	}
}
}
