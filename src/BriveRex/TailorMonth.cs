/*
 * Each TailorMonth is one calendar month of a payment pattern, and it exposes whether that month's
 * payment is amortized, skipped or a set amount with or without interest. Every setter that
 * changes state calls the owning TailorPattern's RaiseRegen to rebuild the shape text, then
 * raiseall to refresh bindings. Scheduled works out from the pattern's start date and payment
 * frequency whether a payment falls in this month at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;
using System.Xml.Linq;

namespace BriveRex
{
	using Math = System.Math;
public class TailorMonth : PropertyNotifier
{
	public enum Mode
	{
		Amortized = 0,
		Skip = 1,
		Other = 2
	}
	private TailorPattern within = null;
	public TailorMonth(TailorPattern inl)
	{
		within = inl;
	}
	public int MonthNum
	{
		get
		{
			if (within == null) return 0;
			// The position in the owner's list decides the month, so Months[0] is 1.
			return within.Months.IndexOf(this) + 1;
		}
	}
	public string Month
	{
		get
		{
			return new DateTime(2000, MonthNum, 1).ToString("MMMM");
		}
	}

	public Mode mode = Mode.Amortized;
	internal decimal amt = 0.00M;
	/// <summary>
	/// When interest is switched either way and no amount is set, a placeholder of 1.00 is filled
	/// in.
	/// </summary>
	internal bool payint = false;		// Indicator that interst will be paid within a Mode.Other

	public bool PayInt
	{
		get { return payint; }
		set
		{
			if (payint == value) return;
			payint = value;
			if (amt <= 0.00M) amt = 1.00M;
			within.RaiseRegen();
			raiseall();
		}
	}

	public string Flat
	{
		get { return amt.ToString(); }
		set
		{
			// Negative input clamps to zero, and rounding is away from zero, so 12.345 becomes
			// 12.35; an amount of zero forces interest on, so a set payment never pays nothing.
			decimal d = Policy.Cast.ToDecimal(value);
			if (d < 0.00M) d = 0.00M;
			d = Math.Round(d, 2, MidpointRounding.AwayFromZero);
			if (d == amt) return;
			amt = d;
			if (amt == 0.00M)
				payint = true;
			within.RaiseRegen();
			raiseall();
		}
	}

	public bool IsAmortized
	{
		get { return mode == Mode.Amortized; }
		set
		{
			if (value && !(value == IsAmortized))
			{
				mode = Mode.Amortized;
				within.RaiseRegen();
				raiseall();
			}
		}
	}

	public bool IsOtherType
	{
		get { return mode == Mode.Other; }
		set
		{
			if (value && !(value == IsOtherType))
			{
				mode = Mode.Other;
				payint = true;
				amt = 0.00M;
				within.RaiseRegen();
				raiseall();
			}
		}
	}

	public string OtherType
	{
		get
		{
			if (mode != Mode.Other) return "Other";
			if (!payint) return "$";
			if (amt > 0.00M) return "Int. + $";
			return "Interest Only";
		}
	}

	public bool HasFixed
	{
		get { return amt > 0.00M; }
		set
		{
			if (value == HasFixed) return;
			if (value)
				amt = 1.00M;
			else
			{
				amt = 0.00M;
				payint = true;
			}
			within.RaiseRegen();
			raiseall();
		}
	}

	public bool IsSkip
	{
		// A month with no scheduled payment always reports skip, whatever its mode.
		get
		{
			if (!Scheduled) return true;
			return mode == Mode.Skip;
		}
		set
		{
			if (value && !(mode == Mode.Skip))
			{
				mode = Mode.Skip;
				within.RaiseRegen();
				raiseall();
			}
		}
	}

	public bool Scheduled
	{
		get
		{
			// Monthly or unknown frequencies schedule every month; otherwise months step back from
			// the start month by 12/n. For example, four periods starting in February: May has
			// offset 9 and 9%3 is 0, so it is scheduled, while March has offset 11 and is not.
			int n = within.PeriodsPerYear.GetValueOrDefault(12);
			if (n >= 12 || n < 1) return true;
			int offset = within.BeginPay.GetValueOrDefault().Month - MonthNum;
			if (offset < 0) offset += 12;
			int interval = 12 / n;
			return (offset % interval == 0);
		}
	}

	internal XElement Xml()
	{
		// Amortized is tested first, so an unscheduled month still in that mode is written as
		// normal.
		XElement x = new XElement("pmt");
		if (IsAmortized)
			x.SetAttributeValue("type", "normal");
		else if (IsSkip)
			x.SetAttributeValue("type", "skip");
		else
		{
			x.SetAttributeValue("type", "set");
			if (payint) x.SetAttributeValue("interest", "Y");
			if (amt > 0.00M) x.SetAttributeValue("amount", amt.ToString());
		}
		return x;
	}
}
}
