/*
 * Registers a provider for the "credit" data space that answers two kinds of path. "AllVendors"
 * gives the shared vendor list, and a non-empty Guid gives the vendor whose key matches it.
 * OrderObject binds an order's borrowers, lender, vendor and MISMO version to provider paths, in
 * the same way as the other BoundObject types.
 */
using System;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Xml.Serialization;
using System.Xml.XPath;

using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;using System.Text;
using System.Net.Security;


using CT;
using BriveRex;


namespace CreditReport
{
    [ExtendedDataSpace.ProviderAttribute]
    public class CreditDS : CTDataProviderWrapper
    {
        [ExtendedDataSpace.DataSpaceAttribute("credit")]
        public static CTDataProviderBase mkcred(CTDataProviderBase from, CTDataProviderBase orig){ return new CreditDS(orig??from);}
        public CreditDS(CTDataProviderBase b):base(b)
        {
            // Fill runs on the shared static list each time a CreditDS is constructed.
            Statics.allvendors.Fill();
        }
        // sneaky... a provider that can serve up each vendor by their guid
        public override object GetValueOf(IHandle cb, string path)
        {
            Guid testguid;
            // Null or empty paths, paths that are neither "AllVendors" nor a Guid, and the empty
            // Guid all yield null; the handle argument is never used.
            if (string.IsNullOrEmpty(path)) return null;
            else if (path == "AllVendors") return Statics.allvendors;
            else if (!Guid.TryParse(path,out testguid)) return null;
            else if (testguid == Guid.Empty) return null; // don't also let an empty guid front.
            // Compares each vendor key, converted to a Guid, with the parsed path and returns null
            // when none matches.
            return Statics.allvendors.FirstOrDefault(v=>v.Key.ToGuidOrEmpty() == testguid); // linear search
        }
    }
	public class OrderObject : BoundObject
	{
		internal BoundObject.BoundLinks borrowers = new BoundObject.BoundLinks ("Borrowers", "CT7396");
		/// <summary>
		/// The lender is reached through a joined two-segment path rather than a single field code.
		/// </summary>
		internal BoundObject.BoundLink lender = new BoundObject.BoundLink("Lender", CTDatRef.Join(new string[] { "MF1", "FA5502" }));
		public List<CTDataProviderBase> Borrowers { get { return borrowers.Value; } }
		public CTDataProviderBase Lender { get { return lender.Value; } }
		private BoundObject.BoundData<string> vendor = new BoundObject.BoundData<string> ("SVendor","RT3800");
		public string SVendor { get { return vendor.Value; } set { vendor.Value=value; } }
		private BoundObject.BoundData<string> mismover = new BoundObject.BoundData<string> ("MismoVersion","RT7101");
		public string MismoVersion { get { return mismover.Value; } set { mismover.Value=value; } }
		/// <summary>
		/// All four fields must be attached here before any property is read.
		/// </summary>
		public OrderObject(CTDataProviderBase b, System.Action other) : base (b , other) { mismover.within=vendor.within=borrowers.within=lender.within=this; }
	}
}
