/*
 * Forwards each provider member it overrides to a wrapped provider, so a subclass can override
 * only what it changes. With nothing wrapped, members fall back to null, false, the empty string,
 * the input string or the base class's own result. Equals, GetHashCode and ToString forward too,
 * so a wrapper hashes and prints like the provider inside it, while NormalEquals and
 * GetNaturalHashCode keep the base behaviour reachable.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;

using CT;

namespace BriveRex
{
	public class CTDataProviderWrapper : CTDataProviderBase
	{
        /// <summary>
        /// Provider receiving the forwarded calls; may be null, and every member checks for that
        /// before use.
        /// </summary>
        protected CTDataProviderBase wrapped = null;

        public CTDataProviderWrapper(CTDataProviderBase b)
        {
            wrapped = b;
        }

        public override ITran LookupTran(string s)
        {
            if (wrapped == null) return null;
            return wrapped.LookupTran(s);
        }

        public override ISymbol LookupSymbol(IHandle h, string s)
        {
            if (wrapped == null) return null;
            return wrapped.LookupSymbol(h, s);
        }

        public override CT.ITran MyType
        {
            get
            {
                if (wrapped == null) return null;
                return wrapped.MyType;
            }
        }

        public override IEnumerable<CTDataProviderBase> LoadAllOfType(IHandle notif, ITran typ, char subtyp)
        {
            // With nothing wrapped both loads return null rather than an empty sequence, so
            // callers must check.
            if (wrapped == null) return null;
            return wrapped.LoadAllOfType(notif, typ, subtyp);
        }

		public override IEnumerable<CTDataProviderBase> LoadBackRef(IHandle notif, ISymbol symb)
        {
            if (wrapped == null) return null;
            return wrapped.LoadBackRef(notif, symb);
        }

        public override IListExpr ExtendedStep(string instr, out string outstr)
        {
            // With nothing wrapped the input string is handed back as outstr with a null
            // expression.
            if (wrapped == null)
            {
                outstr = instr;
                return null;
            }
            return wrapped.ExtendedStep(instr, out outstr);
        }

        protected override object _GetStep(IHandle n, ISymbol s)
        {
            if (wrapped == null) return null;
            // Calls the public GetStep because C# does not allow calling the protected _GetStep
            // through a reference typed as the base class.
            return wrapped.GetStep(n, s);
        }

        public override void RemoveHandlers(params Action[] handlers)
        {
            if (wrapped != null) wrapped.RemoveHandlers(handlers);
        }

        public override object SetStep(ISymbol s, object val, SetFlags flgs)
        {
            if (wrapped == null) return null;
            return wrapped.SetStep(s, val, flgs);
        }

        public override IPathCreator PathCreator
        {
            get
            {
                if (wrapped == null) return null;
                return wrapped.PathCreator;
            }
        }

        public override IScriptHandler Scripter
        {
            get
            {
                if (wrapped == null) return null;
                return wrapped.Scripter;
            }
        }

        /// <summary>
        /// Context is the wrapped provider's, unlike NoData, which returns itself.
        /// </summary>
        public override object Context
        {
            get
            {
                if (wrapped == null) return null;
                return wrapped.Context;
            }
        }

        public override object Event
        {
            get
            {
                if (wrapped == null) return null;
                return wrapped.Event;
            }
        }

        public override object User
        {
            get
            {
                if (wrapped == null) return null;
                return wrapped.User;
            }
        }

        public override string Target
        {
            get
            {
                if (wrapped == null) return string.Empty;
                return wrapped.Target;
            }
        }

        public override bool IsDevelopment
        {
            get
            {
                // Here and in GetRoot, PublicString, ErrorList, Serial, SafeSerial and Ordinal, an
                // empty wrapper falls back to the base implementation rather than to null.
                if (wrapped == null) return base.IsDevelopment;
                return wrapped.IsDevelopment;
            }
        }

        public override CTDataProviderBase GetRoot()
        {
            if (wrapped == null) return base.GetRoot();
            return wrapped.GetRoot();
        }

        public override object MyResolver
        {
            get
            {
                if (wrapped == null) return null;
                return wrapped.MyResolver;
            }
        }

        public override IDataContainer MyContainer
        {
            get
            {
                if (wrapped == null) return null;
                return wrapped.MyContainer;
            }
        }

        public override string PublicString
        {
            get
            {
                if (wrapped == null) return base.PublicString;
                return wrapped.PublicString;
            }
        }

        public override List<string> ErrorList
        {
            get
            {
                if (wrapped == null) return base.ErrorList;
                return wrapped.ErrorList;
            }
        }

        public override string Serial
        {
            get
            {
                if (wrapped == null) return base.Serial;
                return wrapped.Serial;
            }
        }

        public override string SafeSerial
        {
            get
            {
                if (wrapped == null) return base.SafeSerial;
                return wrapped.SafeSerial;
            }
        }

        public override int Ordinal
        {
            get
            {
                if (wrapped == null) return base.Ordinal;
                return wrapped.Ordinal;
            }
        }

        /// <summary>
        /// The wrapped provider's answer comes first; the base is asked only when nothing is
        /// wrapped or the wrapped provider returns null.
        /// </summary>
        public override object UnWrap(Type t)
        {
            if (wrapped != null)
            {
                object x = wrapped.UnWrap(t);
                if (x != null) return x;
            }

            return base.UnWrap(t);
        }

		/// <summary>
		/// Equality is decided by the wrapped provider's Equals; with nothing wrapped it falls to
		/// NormalEquals, the base comparison.
		/// </summary>
		public override bool Equals(object obj)
		{
            if (wrapped != null) return wrapped.Equals(obj);
            return NormalEquals(obj);
		}

        public bool NormalEquals(object obj)
        {
            return base.Equals(obj);
        }

		public override string ToString()
		{
            if (wrapped != null) return wrapped.ToString();
            return base.ToString();
		}

		/// <summary>
		/// Uses the wrapped provider's hash so it stays consistent with the forwarded Equals.
		/// </summary>
		public override int GetHashCode()
		{
            if (wrapped != null) return wrapped.GetHashCode();
            return GetNaturalHashCode();
		}

		public int GetNaturalHashCode()
		{
			return base.GetHashCode();
		}

        /// <summary>
        /// Registering or dropping a reference reports false when nothing is wrapped.
        /// </summary>
        public override bool AddReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig)
        {
            if (wrapped == null) return false;
            return wrapped.AddReferredToBy(by, via, sig);
        }

        public override bool DropReferredToBy(CTDataProviderBase by, ISymbol via, OneShotEvent sig)
        {
            if (wrapped == null) return false;
            return wrapped.DropReferredToBy(by, via, sig);
        }
	}
}
