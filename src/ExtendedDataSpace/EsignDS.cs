using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CommonExtensions;
using CT;
using BriveRex;
using static BriveRex.Signing;
using MeldeTro;

namespace ExtendedDataSpace
{
	/// <summary>
	/// Wraps the image dataspace to produce a boolean result indicating whether all signing spots
	/// within an image were signed by a given user.
	/// </summary>
	/// <remarks>
	/// Furthermore it it will produce an error if any of the documents associated with the images have a
	/// mismatched signing entity e-address verses the effective e-address of the person doing the signing.
	/// </remarks>
	[ProviderAttribute]
	public class EsignDS : ImageDS
	{
		public EsignDS(CTDataProviderBase around) : base(around)
		{

		}
		[DataSpace("esign")]
		public static CTDataProviderBase mke(CTDataProviderBase mainf, CTDataProviderBase specif)
		{
			if (specif == null)
				return null;
			else 
				return new EsignDS(specif);
		}
		/// <summary>
		/// With all set the detail is returned even on failure, so callers can read the error;
		/// otherwise only a fully matching check yields "yes".
		/// </summary>
		internal static object Final(esignDetail d,bool all)
		{
			if (all)
				return d;
			else if (d!=null && d.error==null)
				return "yes";
			else
				return string.Empty;
		}
		public override object GetValueOf(IHandle cb, string path)
		{
			if (wrapped==null)
				return string.Empty;
			bool all=false;
			// A leading "*" asks for the full esignDetail instead of "yes" or blank; the star is
			// stripped before parsing the f/p/o path.
			if (path!=null && path.StartsWith("*"))
			{
				all=true;
				path=path.Substring(1);
			}
			var detail=new esignDetail();
			// The path is parsed as form/page/ordinal; form and page must both be positive and the
			// ordinal a plain, non-prototype value.
			var fpo=new FormPageOrd(path,0,0);
			var whichform=detail.form=fpo.f;
			detail.index=fpo.index;
			var sp=new spot{pg=fpo.p,ord=fpo.ord};
			detail.pageords.Add(sp);
			if (whichform<=0)
			{
				detail.error="form number must be positive.";
				return Final(detail,all);
			}
			if (fpo.p<=0)
			{
				detail.error="page number must be positive.";
				return Final(detail,all);
			}
			if (string.IsNullOrEmpty(fpo.ord) || fpo.IsMetaData)
			{
				detail.error="ordinal must not be blank or metadata.";
				return Final(detail,all);
			}
			if (fpo.IsProto)
			{
				detail.error="f/p/o may not be a prototype";// e.g. xxx[#], which would indicate all without even checking
				return Final(detail,all);
			}
			var events=_GetEvents(cb,whichform);
			if (events==null)
			{
				detail.error="no events found for form";
				return Final(detail,all);
			}
			var formev=_GetEvent(ref events,fpo.index) as CTDataProviderBase;
			if (formev==null)
			{
				detail.error="no form event found at index";
				return Final(detail,all);
			}
			var c=cb==null?null:new Handle(cb);
			var uuid=formev.GetValueOf(c,"$$137");
			// An indeterminate result propagates to the caller and returns null rather than a
			// "yes", blank or detail result.
			if (c!=null && c.Indeterminate)
			{
				cb.Indeterminate=true;
				return null;
			}
			if (uuid==null)
			{
				detail.error="form event has no UUID";
				return Final(detail,all);
			}
			if (uuid is Exception)
			{
				detail.error="Lookup of event uuid: "+(uuid as Exception).Message;
				return Final(detail,all);
			}
			var guid=Guid.Empty;
			if (uuid is Guid)
				guid=(Guid)uuid;
			else
				guid=GuidParsing.ToGuidOrEmpty(uuid.ToString());
			detail.doc=guid;
			if (guid==Guid.Empty)
			{
				detail.error="form event UUID is empty";
				return Final(detail,all);
			}
			// A fresh Handle is made so the earlier indeterminate flag from the UUID lookup does
			// not carry into the client lookup.
			if (cb!=null)
				c=new Handle(cb);
			CTWebClient client = null;
			if (wrapped.Session != null)
			{
				client = wrapped.Session.Get<CTWebClient>(c,"AgentDataClient");
				if (c!=null && c.Indeterminate)
					cb.Indeterminate=true;
			}
			var snapshotX=Lookup(cb,guid,client,PartsResult.Part.datasnapshot);
			if (snapshotX==null)
			{
				detail.error="Unable to retrieve datacapture for document.";
				return Final(detail,all);
			}
			var pn=fpo.p;
			var pg=snapshotX.Elements("page").FirstOrDefault(p=>p.AttributeVal("number")==pn.ToString());
			if (pg==null)
			{
				detail.error="No such page in datacapture: "+pn;
				return Final(detail,all);
			}
			var spot=pg.Elements("sign").Attributes("ord").Where(o=>o.Value==fpo.ord).Select(c=>c.Parent).FirstOrDefault();
			if (spot==null)
			{
				detail.error="No such ordinal is signing spot datacapture: "+fpo.ord;
				return Final(detail,all);
			}
			var identity=detail.identityKey=spot.Attribute("identity")?.Value;
			if (string.IsNullOrEmpty(identity))
			{
				detail.error="No identity key associated with first spot.";
				return Final(detail,all);
			}
			var folderEntity=wrapped.MyContainer?.Deserialize(identity)?.FirstOrDefault();
			if (folderEntity==null)
			{
				detail.error="The identity key does not correspond to a folder entity.";
				return Final(detail,all);
			}
			// cross reference the certification from the signing spot.
			string path2=null;
			// The folder entity's type selects a longer or shorter data path to its assigned
			// e-address.
			if (t61.Is(folderEntity.MyType))
			{
				path2=CTDatRef.Join("CT2263","FA5982","CT9485");
			}
			else
				path2=CTDatRef.Join("FA5982","CT9485");
			var expectedEaddress=detail.desiredEAddress=folderEntity.GetValueOf(cb,path2)as string;
			// retrieve a list of all the spots
			var sps=snapshotX.Elements("page").Elements("sign").Attributes("identity").Where(a=>a.Value==identity).Select(c=>c.Parent).ToList();
			// Remove the spot we were looking at first.
			sps.Remove(spot);
			foreach(var ps in sps)
			{
				var num=ps.Parent.Attribute("number")?.Value; // it will be this page
				// Page numbers must be all digits before Convert.ToInt32; a digits-only value too
				// large for an int would still throw here.
				if (string.IsNullOrEmpty(num) || !num.All(char.IsDigit))
					continue;
				var ord=ps.Attribute("ord")?.Value;
				if (string.IsNullOrEmpty(ord))
					continue; // can this really happen? Somebody could have deleted the spot while we are doing this.
				var spot2=new spot(){
					pg=Convert.ToInt32(num),
					ord=ord
				};
				if (spot2.pg<=0)
					continue;
				detail.pageords.Add(spot2);
			}
			// This check comes after the spot list is built so that the detail returned with "*"
			// still lists every spot tied to the identity.
			if (string.IsNullOrEmpty(expectedEaddress))
			{
				detail.error="The entity associated with the spots has not been assigned an E-Address";
				return Final(detail,all);
			}
			var cert=Lookup(cb,guid,client,PartsResult.Part.certs);
			if (cert==null)
			{
				detail.error="Unable to retrieve signing certifications from the document.";
				return Final(detail,all);
			}
			foreach(var item in detail.pageords)
			{
				item.esignby=GetESignEAddr(cert,item.pg,item.ord);
				// Plain string equality, so case or spacing differences in the e-address count as
				// a mismatch, and a null or empty esignby never matches a non-empty desired
				// address.
				item.ok=item.esignby==detail.desiredEAddress;
			}
			if (!detail.pageords.All(t=>t.ok))
				detail.error="One or more signing spots for this entity have a blank or non-matching e-address.";
			return Final(detail,all);
		}
		/// <summary>
		/// Given the cert that contains the certification data and the page/ordinal spot pair
		/// attempt to find the esign e-address in the esignature for that spot.
		/// </summary>
		/// <param name="cert">cert XML element</param>
		/// <param name="pg">page</param>
		/// <param name="ord">ordinal</param>
		/// <returns>one of null, empty (not an error) or the e-address.</returns>
		private string GetESignEAddr(XElement cert, int pg, string ord)
		{
			// look for the spot ordinal within the cert.
			var num=pg.ToString();
			// The match walks key@ord, then checks pg on that same key, then returns the key's
			// grandparent; a page-2 key never satisfies a page-1 request even when the ordinals
			// match.
			var res=cert.Descendants("key").Attributes("ord").Where(o=>o.Value==ord).Select(t=>t.Parent).Attributes("pg").Where(o=>o.Value==num).Select(t=>t.Parent.Parent).FirstOrDefault();
			if (res==null)
				return null;
			var sgdat=res.AttributeVal("date"); 
			if (string.IsNullOrEmpty(sgdat)) // no date, no signature, no value, nothin'
				return null;
			var isgn=res.Attribute("esign")?.Value;
			// Only the exact text "True" counts as an e-signature.
			if (isgn!="True")
				return null;
			var addr=res.Attribute("by")?.Value; // this could be notary signing for something else, so the value is empty, not null.
			// A blank "by" yields empty rather than null, marking a signed spot with no signer
			// address.
			if (string.IsNullOrWhiteSpace(addr))
				return string.Empty; // not an error, but the signing spot wasn't signed by another person.
			return addr;
		}
	}
}
