/*
 * Exposes a postal address whose four parts are read lazily from a data provider. Each BoundData
 * field pairs a property name with a provider path. The constructor attaches every field to this
 * object, so a provider change can raise that property's notification.
 */
using System;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows;
using System.Xml.Serialization;
using System.Xml.XPath;

using CT;
using BriveRex;

namespace CreditReport
{
	public class Address : BoundObject
	{
		private BoundData<string> street = new BoundData<string>("StreetAddress","CT9845");
		private BoundData<string> city = new BoundData<string>("City","CT9991");
		private BoundData<string> state = new BoundData<string>("State","CT9992");
		private BoundData<string> zip = new BoundData<string>("Zip","CT9990");
		/// <summary>
		/// Every field's within must be set before any getter runs, because a read with within
		/// still null throws.
		/// </summary>
		public Address(CTDataProviderBase b, System.Action other) 
			: base(b, other) { street.within=city.within=state.within=zip.within=this; }
		public string StreetAddress { get { return street.Value; } }
		public string City { get { return city.Value; } }
		public string State { get { return state.Value; } }
		public string Zip { get { return zip.Value; } }
		/// <summary>
		/// Returns true only when street, city, state and zip are all non-null and non-empty; any
		/// single blank part gives false.
		/// </summary>
		public bool IsComplete ()
		{
			bool bad = true;
			if (string.IsNullOrEmpty(StreetAddress)) bad=false;
			if (string.IsNullOrEmpty(City)) bad=false;
			if (string.IsNullOrEmpty(State)) bad=false;
			if (string.IsNullOrEmpty(Zip)) bad=false;
			return bad;
		}
	}
}
