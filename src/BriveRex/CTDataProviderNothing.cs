/*
 * Supplies placeholder data providers for places where no real data exists. Nothing answers
 * lookups with null, empty arrays or false, and keeps only a resolver taken from a source
 * provider. NoData forwards type, symbol, container, target, scripter and extended-step lookups to
 * a wrapped provider and lets UnWrap reach it. PotentialData grows an IListExpr by one transition
 * per list step or back-reference, yielding another PotentialData or the wrapped provider once the
 * expression reports IsLoadThis. IndeterminateValue is a shared value that converts to empty or
 * zero defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CT;

namespace BriveRex
{
    // This is mildly more sophisticated than the Nothing class, defined right below it.
    // This class CAN be base-loaded, and falls back to an implied type of 1.$$.
    public class PotentialData : NoData
    {
        /// <summary>
        /// Expression this placeholder follows; null when built from an assumed type, in which case
        /// list steps reach Nothing's step and return null, and back-references return an empty
        /// array.
        /// </summary>
        IListExpr myexpr;
        ITran impliedtype;

        /// <summary>
        /// Scalar values the expression already fixes, keyed by symbol; checked before the base
        /// step and left null by the assumed-type constructor.
        /// </summary>
        Dictionary<ISymbol, object> statics = null;

        public PotentialData(CTDataProviderBase from, IListExpr expr)
            : base(from)
        {
            myexpr = expr;
            ITran[] implied = expr.ImpliedTypes;
            // Exactly one implied type becomes this placeholder's type; none or several fall back
            // to the type the source provider returns for "1.$$".
            if (implied.Length == 1)
                impliedtype = implied.First();
            else impliedtype = from.LookupTran("1.$$");

            statics = expr.ImpliedProperties;
        }

        /// <summary>
        /// Used when only a type is known, so there is no expression to extend and no preset
        /// values.
        /// </summary>
        public PotentialData(CTDataProviderBase from, ITran assumed)
            : base(from)
        {
            myexpr = null;
            impliedtype = assumed;
        }

        public override ITran MyType
        {
            get
            {
                return impliedtype;
            }
        }

        /// <summary>
        /// With an expression, list symbols yield a one-element array holding the wrapped provider
        /// when the extended expression IsLoadThis, or else a further PotentialData; other symbols
        /// come from statics when present, otherwise from the base, which returns null.
        /// </summary>
        protected override object _GetStep(IHandle n, ISymbol s)
        {
            object walrus;
            if (s.islist)
            {
                if (myexpr == null) return base._GetStep(n, s);

                IListExpr appendme = myexpr.AppendTransition(s, false);

                if (appendme.IsLoadThis) return new CTDataProviderBase[] { wraps };
                return new CTDataProviderBase[] { new PotentialData(wraps, appendme) };
            }
            else
            {
                walrus = null;
                // A key stored with a null value returns null here without reaching the base.
                if ((statics != null) && (statics.TryGetValue(s, out walrus)))
                    return walrus;
                return base._GetStep(n, s);
            }
        }

        public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb)
        {
            if (myexpr == null) return new CTDataProviderBase[0];

            IListExpr appendme = myexpr.AppendTransition(symb, true);

            if (appendme.IsLoadThis) return new CTDataProviderBase[] { wraps };
            return new CTDataProviderBase[] { new PotentialData(wraps, appendme) };
        }

        /// <summary>
        /// Type-wide loads, the resolver, the path creator and extended steps are not
        /// placeholder-specific and are taken straight from the wrapped provider.
        /// </summary>
        public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp)
        {
            return wraps.LoadAllOfType(notif, typ, subtyp);
        }

        public override object MyResolver
        {
            get
            {
                return wraps.MyResolver;
            }
        }

        public override IPathCreator PathCreator
        {
            get
            {
                return wraps.PathCreator;
            }
        }

        public override IListExpr ExtendedStep(string instr, out string outstr)
        {
            return wraps.ExtendedStep(instr, out outstr);
        }
    }

    public class Nothing : CTDataProviderBase
    {
        /// <summary>
        /// Resolver taken from the source at construction; stays null without a source.
        /// </summary>
        object mr = null;

        public Nothing()
        {
        }

        public Nothing(CTDataProviderBase resolversource)
        {
            if (resolversource != null) mr = resolversource.MyResolver;
        }

        /// <summary>
        /// A Nothing is its own context, so asking for the context gives the placeholder back.
        /// </summary>
        public override object Context
        {
            get { return this; }
        }

        public override IDataContainer MyContainer
        {
            get { return null; }
        }

        public override object MyResolver
        {
            get
            {
                return mr;
            }
        }

        public override ITran LookupTran(string s)
        {
            return null;
        }

        public override CT.ISymbol LookupSymbol(IHandle h, string s)
        {
            return null;
        }

        public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp)
        {
            return new CTDataProviderBase[0];
        }

        public override System.Collections.Generic.IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb)
        {
            return new CTDataProviderBase[0];
        }

        /// <summary>
        /// Reference tracking is declined: both calls report false and record nothing.
        /// </summary>
        public override bool AddReferredToBy(CTDataProviderBase by, ISymbol via, CT.OneShotEvent sig)
        {
            return false;
        }

        public override bool DropReferredToBy(CTDataProviderBase by, ISymbol via, CT.OneShotEvent sig)
        {
            return false;
        }

        public override void RemoveHandlers(params Action[] handlers)
        {
        }


        /// <summary>
        /// No extended step exists; outstr is set to null, whereas NoData hands the input string
        /// back when it has nothing to forward to.
        /// </summary>
        public override IListExpr ExtendedStep(string instr, out string outstr)
        {
            outstr = null;
            return null;
        }

        protected override object _GetStep(IHandle n, ISymbol s)
        {
            return null;
        }

        public override object SetStep(ISymbol s, object val, SetFlags flgs)
        {
            return null;
        }

        public override ITran MyType
        {
            get
            {
                return null;
            }
        }

        public override IPathCreator PathCreator
        {
            get
            {
                return null;
            }
        }

        public override string Target
        {
            get
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Behaves as a Nothing with no resolver; the distinct type is all it adds, letting callers
    /// recognise a missing context by type.
    /// </summary>
    public class MissingContext : Nothing
    {
        public MissingContext()
        {
        }
    }

    // This is nothing; however, it will do something: it will pass through to the object it wraps.
    // This is so that UnWrap can get back to the actual underlying data object.
    // Do not assume this one has any real data!
    public class NoData : Nothing
    {
        /// <summary>
        /// Provider to forward to; may be null, in which case the forwarding members give null, the
        /// empty string or the base result instead.
        /// </summary>
        protected CTDataProviderBase wraps;

        public NoData(CTDataProviderBase scriptsource)
        {
            wraps = scriptsource;
        }

        /// <summary>
        /// Hands back the wrapped provider when it is an instance of t, so UnWrap sees through the
        /// placeholder; a null wraps never matches and goes to the base.
        /// </summary>
        public override object UnWrap(Type t)
        {
            if (t.IsInstanceOfType(wraps)) return wraps;
            return base.UnWrap(t);
        }

        public override object Context
        {
            get { return this; }
        }

        public override IDataContainer MyContainer
        {
            get
            {
                if (wraps == null) return null;
                return wraps.MyContainer;
            }
        }

        public override ITran LookupTran(string s)
        {
            if (wraps == null) return null;
            return wraps.LookupTran(s);
        }

        public override CT.ISymbol LookupSymbol(IHandle h, string s)
        {
            if (wraps == null) return null;
            return wraps.LookupSymbol(h, s);
        }

        public override ITran MyType
        {
            get
            {
                return wraps == null ? null : wraps.MyType;
            }
        }

        public override string Target
        {
            get
            {
                return wraps == null ? string.Empty : wraps.Target;
            }
        }

        public override IScriptHandler Scripter
        {
            get
            {
                return wraps == null ? null : wraps.Scripter;
            }
        }

        public override IListExpr ExtendedStep(string instr, out string outstr)
        {
            // Set before the null check so that with nothing wrapped the input comes back
            // unchanged; otherwise the wrapped call overwrites it.
            outstr = instr;
            if (wraps == null) return null;
            return wraps.ExtendedStep(instr, out outstr);
        }
    }

    /// <summary>
    /// Shared marker for a value that could not be determined. The typed To methods return zero,
    /// false, '\0', the empty string or DateTime.MinValue; ToType supports a fixed list of targets
    /// and throws InvalidCastException for any other.
    /// </summary>
    public class IndeterminateValue : IConvertible
    {
        protected IndeterminateValue() { }

        public static IndeterminateValue Value = new IndeterminateValue();

        public override string ToString()
        {
            return string.Empty;
        }

        object IConvertible.ToType(Type conversionType, IFormatProvider provider)
        {
            // For example, converting to decimal gives 0, to DateTime gives DateTime.MinValue, to
            // a provider sequence an empty array and to XElement or Exception null, while an int
            // target is not listed and throws.
            if (conversionType == typeof(ExplicitBlank)) return this;
            else if (conversionType == typeof(IEnumerable<CTDataProviderBase>)) return new CTDataProviderBase[0];
            else if (conversionType == typeof(string)) return string.Empty;
            else if (conversionType == typeof(DateTime)) return DateTime.MinValue;
            else if (conversionType == typeof(decimal)) return 0.0M;
            else if (conversionType == typeof(System.Xml.Linq.XElement)) return null;
            else if (conversionType == typeof(Exception)) return null;
            else throw new InvalidCastException();
        }

        public TypeCode GetTypeCode()
        {
            return TypeCode.Object;
        }

        public string ToString(IFormatProvider p)
        {
            return string.Empty;
        }

        public DateTime ToDateTime(IFormatProvider p)
        {
            return DateTime.MinValue;
        }

        public decimal ToDecimal(IFormatProvider p)
        {
            return 0.0M;
        }

        public double ToDouble(IFormatProvider p)
        {
            return 0.0;
        }

        public float ToSingle(IFormatProvider p)
        {
            return 0f;
        }

        public ulong ToUInt64(IFormatProvider p)
        {
            return 0;
        }

        public uint ToUInt32(IFormatProvider p)
        {
            return 0;
        }

        public ushort ToUInt16(IFormatProvider p)
        {
            return 0;
        }

        public byte ToByte(IFormatProvider p)
        {
            return 0;
        }

        public long ToInt64(IFormatProvider p)
        {
            return 0;
        }

        public int ToInt32(IFormatProvider p)
        {
            return 0;
        }

        public short ToInt16(IFormatProvider p)
        {
            return 0;
        }

        public sbyte ToSByte(IFormatProvider p)
        {
            return 0;
        }

        public char ToChar(IFormatProvider p)
        {
            return '\0';
        }

        public bool ToBoolean(IFormatProvider p)
        {
            return false;
        }
    }
}
