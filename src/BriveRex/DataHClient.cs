/*
 * Declares the web-method contract of the data-helper service and a client that forwards each
 * call, by method name, to that service page. Synchronous methods pass their arguments to
 * CallMethod and cast the reply to the declared type. The Begin variants give the same name and
 * arguments to CallMethodAsync, with an AsyncScope that receives the typed result. Both forms of
 * SyncUTC store the reported shift in UTCShift, so it can be read after either call completes.
 */
using System;
using System.Xml.Linq;
using CT;
using CT.Net;
using MeldeTro;

namespace BriveRex
{
	/// <summary>
	/// The contract of datahws2.aspx, the data-helper service: scoped data (a &lt;datah target
	/// company version&gt; document per target and company[.suffix], which 009, 012, 016 also
	/// read and replace by hand), profiles by state, form usage, field correlation and clock sync.
	/// </summary>
	public interface IDataH
	{
		[WebMethod(Documentation = "The scoped data of a target and company (company[.suffix]), as a datah document", Group = "Scoped")]
		XElement GetScopedData(string target, string company);

		[WebMethod(Documentation = "Replace the scoped data named by the target and company attributes of the datah document sent; answers the new version", Group = "Scoped")]
		string SetScopedData([GetsBig] XElement changeto);

		[WebMethod(Documentation = "The master profiles of a company, each pr element naming the states it serves (** for all states)", Group = "Profiles")]
		XElement GetProfilesByState(string target, string company, string state);

		[WebMethod(Documentation = "The states, comma separated, for which the company has profiles", Group = "Profiles")]
		string GetStateusage(string target, string company);

		[WebMethod(Documentation = "The forms used by a profile in a state", Group = "Forms")]
		XElement GetFormUsage(string target, string company, string state, string profile);

		[WebMethod(Documentation = "The profiles and states using one form", Group = "Forms")]
		XElement GetOneFormUsage(string target, string company, int formnumber);

		[WebMethod(Documentation = "The values of one field grouped by the values of another, over the company's folders: c v=key with v children", Group = "Correlation")]
		XElement Correlate(string target, string company, string key, string value);

		[WebMethod(Documentation = "The shift in seconds between the sender's UTC clock and the server's")]
		int SyncUTC(DateTime utcsent);
	}

	/// <summary>Client side of IDataH (006 DHConfig, ListDef, GeoInfo; 019; 020), on the public datahws2.aspx.</summary>
	public class DataHClient : CTWebClient, IDataH
	{
		/// <summary>
		/// The URL is fixed when the client is constructed, so every call made by this instance
		/// goes to the same service page.
		/// </summary>
		public DataHClient() { URL = Values.PublicWebCall("datahws2.aspx"); }

		/// <summary>The last clock shift SyncUTC reported, in seconds.</summary>
		public int UTCShift { get; private set; }

		/// <summary>
		/// A reply that is null or not an XElement becomes null through the as cast rather than
		/// raising an exception, so callers must check for null.
		/// </summary>
		public XElement GetScopedData(string target, string company) { return CallMethod("GetScopedData", target, company) as XElement; }
		public ReplyHandler BeginGetScopedData(AsyncScope<XElement> scope, string target, string company) { return CallMethodAsync(scope, "GetScopedData", target, company); }
		/// <summary>
		/// SetScopedData has no Begin variant in this class, so replacing scoped data always blocks
		/// until the server answers with the new version.
		/// </summary>
		public string SetScopedData(XElement changeto) { return CallMethod("SetScopedData", changeto) as string; }
		public XElement GetProfilesByState(string target, string company, string state) { return CallMethod("GetProfilesByState", target, company, state) as XElement; }
		public ReplyHandler BeginGetProfilesByState(AsyncScope<XElement> scope, string target, string company, string state) { return CallMethodAsync(scope, "GetProfilesByState", target, company, state); }
		public string GetStateusage(string target, string company) { return CallMethod("GetStateusage", target, company) as string; }
		public ReplyHandler BeginGetStateusage(AsyncScope<string> scope, string target, string company) { return CallMethodAsync(scope, "GetStateusage", target, company); }
		public XElement GetFormUsage(string target, string company, string state, string profile) { return CallMethod("GetFormUsage", target, company, state, profile) as XElement; }
		public ReplyHandler BeginGetFormUsage(AsyncScope<XElement> scope, string target, string company, string state, string profile) { return CallMethodAsync(scope, "GetFormUsage", target, company, state, profile); }
		/// <summary>
		/// The form number travels as an int argument, unlike the string parameters of the other
		/// methods.
		/// </summary>
		public XElement GetOneFormUsage(string target, string company, int formnumber) { return CallMethod("GetOneFormUsage", target, company, formnumber) as XElement; }
		public ReplyHandler BeginGetOneFormUsage(AsyncScope<XElement> scope, string target, string company, int formnumber) { return CallMethodAsync(scope, "GetOneFormUsage", target, company, formnumber); }
		public XElement Correlate(string target, string company, string key, string value) { return CallMethod("Correlate", target, company, key, value) as XElement; }
		public ReplyHandler BeginCorrelate(AsyncScope<XElement> scope, string target, string company, string key, string value) { return CallMethodAsync(scope, "Correlate", target, company, key, value); }
		/// <summary>
		/// Unlike the other methods, this casts the reply directly with (int), so a null or
		/// non-integer reply throws instead of becoming a default. The assignment both stores and
		/// returns the shift: a reply of 3 sets UTCShift to 3 and returns 3.
		/// </summary>
		public int SyncUTC(DateTime utcsent) { return UTCShift = (int)CallMethod("SyncUTC", utcsent); }
		/// <summary>
		/// The send time is taken from DateTime.UtcNow when the call is built. The scope's callback
		/// sets UTCShift only when the reply arrives, so until then the property keeps its previous
		/// value, which is 0 before any sync.
		/// </summary>
		public ReplyHandler BeginSyncUTC() { return CallMethodAsync(new AsyncScope<int>(s => UTCShift = s), "SyncUTC", DateTime.UtcNow); }
	}
}
