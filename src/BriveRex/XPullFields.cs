/*
 * Pairs a typed XML attribute binder with a pull-property wrapper for string, bool, Guid, int,
 * decimal and date values. Each binder subclass supplies only how attribute text is parsed and
 * formatted, plus the placeholder text that stands for an empty value; the shared Get and Set in
 * _XmlBinder do the XML reading and writing. Each pull-field class keeps its binder, exposes it as
 * XmlBinderBase through mybinder, and forwards Set to it, calling SetDirty only when the binder
 * reports true.
 */
using System;
using System.Linq;
using CT;
using System.Xml.Linq;

namespace BriveRex
{
    /// <summary>
    /// Represents a XmlBinder, but limits it to the casting XPullField
    /// </summary>
    public class XPullField : PullProperty<string>, IXPullField
    {
        public XmlBinder staticbinder { get; private set; }

        /// <summary>
        /// Gives IXPullField callers the binder as its base type, without the typed Set.
        /// </summary>
        public XmlBinderBase mybinder { get { return staticbinder;  } }

        public XPullField(XmlBinder sb)
        {
            staticbinder = sb;
        }






        // To ensure that the property is flipped globally.  UI env can skip its use 
	    public bool Set(IXmlFieldHolder h, string v)
	    {
		    // The binder returns false when the attribute already holds the formatted text, so an
		    // unchanged value raises no dirty mark. It also returns true for archived elements
		    // whose write it skips, so SetDirty can run without any change.
		    if (!staticbinder.Set(h, v))
			    return false;
		    SetDirty();
		    return true;
	    }


 
    }

    public class XmlBinderBool : _XmlBinder<bool>
    {
        public XmlBinderBool(XName a) :base(a) { }
        /// <summary>
        /// Missing, empty or unparsable text all read as false; for example, "yes" gives false.
        /// </summary>
        public override bool parser(string val)
        {
            if (String.IsNullOrEmpty(val))
                return false;
            bool rt = false;
            if (!Boolean.TryParse(val, out rt))
                return false;
            return rt;
        }
        /// <summary>
        /// False formats to null. When the binder's inherit has no value, Set replaces null with
        /// the base overrideempty, which for bool is "False". Get then treats that text as missing
        /// and parses it back to false.
        /// </summary>
        public override string attribFormat(bool val)
        {
            if (val == false)
                return null;
            return val.ToString();
        }
    }


    public class XPullFieldBool : PullProperty<bool>, IXPullField
    {
        public XmlBinderBool staticbinder { get; private set; }

        public XmlBinderBase mybinder { get { return staticbinder; } }

        public XPullFieldBool(XmlBinderBool sb)
        {
            staticbinder = sb;
        }

        public bool Set(IXmlFieldHolder h, bool v)
        {
            if (!staticbinder.Set(h, v))
                return false;
            SetDirty();
            return true;
        }

    }








    public class XmlBinderUUID : _XmlBinder<Guid>
    {
        public XmlBinderUUID(XName s) : base(s) { }
        /// <summary>
        /// Guid.Empty in the "N" form, 32 zero digits without hyphens. Get treats this text as
        /// missing, and parser(null) then yields Guid.Empty.
        /// </summary>
        public override string overrideempty
        {
            get
            {
                Guid notAssigned = Guid.Empty;
                return notAssigned.ToString("N");
            }
        }
        public override Guid parser(string val)
        {
            Guid rt = Guid.Empty;
            if (Guid.TryParse(val, out rt) == false)
                rt = Guid.Empty;
            return rt;
        }
        /// <summary>
        /// Empty formats to null, so Set falls back to overrideempty. Other values use the same
        /// hyphen-free "N" form as overrideempty, so the string comparison in Get matches.
        /// </summary>
        public override string attribFormat(Guid val)
        {
            if (val == Guid.Empty)
                return null;
            return val.ToString("N");
        }
    }
    public class XPullFieldUUID: PullProperty<Guid>, IXPullField
    {
        public XmlBinderUUID staticbinder { get; private set; }

        public XmlBinderBase mybinder { get { return staticbinder; } }

        public XPullFieldUUID(XmlBinderUUID sb)
        {
            staticbinder = sb;
        }

        // To ensure that the property is flipped globally.  UI env can skip its use
        public bool Set(IXmlFieldHolder h, Guid v)
        {
            if (!staticbinder.Set(h, v))
                return false;
            SetDirty();
            return true;
        }
    }


    public class XmlBinderInt : _XmlBinder<int?>
    {
        public XmlBinderInt(XName a) : base(a) { }
        /// <summary>
        /// When inherit has no value, Set(null) and Set(0) both store "0": null is replaced by this
        /// text, and 0 formats to it directly. Get then maps "0" back to null, so a stored 0 reads
        /// as null.
        /// </summary>
        public override string overrideempty
        {
            get
            {
                return "0";
            }
        }
        /// <summary>
        /// Empty text gives null, but unparsable text such as "abc" gives 0, not null.
        /// </summary>
        public override int? parser(string val)
        {
            if (String.IsNullOrEmpty(val))
                return null;
            int rt = 0;
            if (Int32.TryParse(val, out rt) == false)
                return 0;
            return rt;
        }
        public override string naturalschematype
        {
            get
            {
                return "#";
            }
        }

    }


    public class XPullFieldInt : PullProperty<int?>, IXPullField
    {
        public XmlBinderInt staticbinder { get; private set; }

        public XmlBinderBase mybinder { get { return staticbinder; } }

        public XPullFieldInt(XmlBinderInt sb)
        {
            staticbinder = sb;
        }

        public bool Set(IXmlFieldHolder h, int? v)
        {
            if (!staticbinder.Set(h, v))
                return false;
            SetDirty();
            return true;
        }

    }



    public class XmlBinderDecimal : _XmlBinder<decimal?>
    {
        public XmlBinderDecimal(XName a) : base(a) { }

        public override string overrideempty
        {
            get
            {
                // Evaluates to "0". Get maps only that exact text to null. A decimal formatted
                // differently, such as 0.0m as "0.0", is not matched and reads back as 0.0.
                return ("" + 0);
            }
        }
        public override decimal? parser(string val)
        {
            if (String.IsNullOrEmpty(val))
                return null;

            decimal rt;
            // Unparsable text gives 0.0m, whereas empty text has already returned null above.
            if (decimal.TryParse(val, out rt) == false)
                return 0.0m;
            return rt;
        }
        public override string naturalschematype
        {
            get
            {
                return "#";
            }
        }

    }


    public class XPullFieldDecimal : PullProperty<decimal?>, IXPullField
    {
        public XmlBinderDecimal staticbinder { get; private set; }

        public XmlBinderBase mybinder { get { return staticbinder; } }

        public XPullFieldDecimal(XmlBinderDecimal sb)
        {
            staticbinder = sb;
        }

        public bool Set(IXmlFieldHolder h, decimal? v)
        {
            if (!staticbinder.Set(h, v))
                return false;
            SetDirty();
            return true;
        }

    }






    /// <summary>
    /// This binder assumes we will be storing 'computed' fields in the RawXml.   We want this because we can't count on the full
    /// set of fields to be available (sometimes we are doing queries into the database that don't go through the full parsing
    /// and later computation).  The computation also needs to be consistent from that environment.  An alternative would be to
    /// put the queries back through the computation, but we don't easily do that right now.
    /// </summary>
    public class XmlBinderDate : _XmlBinder<DateTime?>
    {
        public XmlBinderDate(XName a) : base(a) { }

        /// <summary>
        /// The "s" pattern keeps date and time to the whole second with no offset, so fractional
        /// seconds and DateTimeKind are lost on a round trip.
        /// </summary>
        public override string attribFormat(DateTime? val)
        {
            if (val.HasValue == false)
                return null;
            return val.Value.ToString("s");
        }
        /// <summary>
        /// XmlBinderDate keeps the base overrideempty, which is "?" because default(DateTime?) is
        /// null. Get maps "?" to null, and TryParse would reject it anyway.
        /// </summary>
        public override DateTime? parser(string val)
        {
            if (String.IsNullOrEmpty(val))
                return null;
            DateTime rt = DateTime.MinValue;
            // Unlike the int and decimal binders, unparsable text gives null here rather than a
            // zero value.
            if (DateTime.TryParse(val, out rt) == false)
                return null;
            return rt;
        }
        public override string naturalschematype
        {
            get
            {
                return "D";
            }
        }


    }


    public class XPullFieldDate : PullProperty<DateTime?>, IXPullField
    {
        public XmlBinderDate staticbinder { get; private set; }

        public XmlBinderBase mybinder { get { return staticbinder; } }

        public XPullFieldDate(XmlBinderDate sb)
        {
            staticbinder = sb;
        }

        // To ensure that the property is flipped globally.  UI env can skip its use
        public bool Set(IXmlFieldHolder wr, DateTime? v)
        {
            if (!staticbinder.Set(wr, v))
                return false;
            SetDirty();
            return true;
        }

    }
}
