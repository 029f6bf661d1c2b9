/*
 * Abstract description of a credit vendor. Subclasses supply identity, address, bureau selection,
 * credentials, certificate and transmission details. The base class builds display names and keys
 * from UUID and SubKey. It also loads the upload script and DTD named by UploadRequired and
 * DtdFile, either from a test alternate file or from the resource cache.
 */
using System;
using System.Windows;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Controls;

using CT;

using BriveRex;

namespace CreditReport {
	public abstract class Vendor {
		public static string extendname (string name, string subkey)
		{
			// A null, empty or whitespace-only subkey leaves the name alone; otherwise name "X"
			// with subkey "east" becomes "X (east)".
			if (string.IsNullOrEmpty(subkey) || subkey.Trim().Length == 0) return name;
			return name + " (" + subkey + ")";
		}
		#region properties
		public abstract string Name { get; }
		public virtual string ExtendedName {get { return extendname(Name,SubKey); }}
		public virtual bool IsUsable 
            { 
                get { return true; } 
            } 
        public abstract Guid UUID { get; }
		public virtual bool RequireInternalAccountIdentifier { get { return true; } }
		public abstract string StreetAddress { get; }
		public abstract string City { get; }
		public abstract string State { get; }
		public abstract string PostalCode { get; }
		public abstract string AlternateName { get; set; }
		public virtual bool UseAlternateName { get { return false; } }
		public abstract bool IsDefault { get; set; }
		public abstract bool IsDeprecated { get; set; }
		public abstract bool UseExperian { get; set; }
		public abstract bool UseEquifax { get; set; }
		public abstract bool UseTransUnion { get; set; }
		public abstract string InternalAccountIdentifier { get; set; }
		public abstract string LenderBranchIdentifier { get; set; }
		public abstract string LoginAccountIdentifier { get; set; }
		public abstract string LoginAccountPassword { get; set; }
		public abstract string CertificateName { get; set; }
		public abstract SimpleCert CertificateMatch { get; set; }
		public virtual string SubKey { get {  return null; } set { } }
		public abstract string PreferredFormat { get; set; }
		/// <summary>
		/// Writeable is always the inverse of the subclass's Locked.
		/// </summary>
		public bool Writeable { get { return !Locked; } }
		public abstract void Refresh();
		public abstract void AddChangeHandler(Action a);

		#endregion
		public object GetUpload(string target, Action a)
		{
			// UnsetValue signals "no script" for a vendor with no UploadRequired name.
			if (string.IsNullOrEmpty(UploadRequired)) return DependencyProperty.UnsetValue;
			// The resource is "scripts/<UploadRequired>.txt", resolved against target.
			string resource = Values.StaticResource(target,"scripts/" + UploadRequired + ".txt");
			string testalt = TestSupport.TestAlternate(resource);
			// When a test alternate exists, its file is read synchronously and the cache and
			// callback are skipped.
			if (testalt != null) { return File.ReadAllText(testalt); }
			// The callback is handed to ResourceCache.Get together with the resource name.
			return ResourceCache.Get(resource, a);
		}
		public object GetDtd(string target, Action a)
		{
			// Same pattern as GetUpload, using "dtd/<DtdFile>" with no extension added.
			if (string.IsNullOrEmpty(DtdFile)) return DependencyProperty.UnsetValue;
			string resource = Values.StaticResource(target,"dtd/" + DtdFile);
			string testalt = TestSupport.TestAlternate(resource);
			if (testalt != null) { return File.ReadAllText(testalt); }
			return ResourceCache.Get(resource, a);
		}
		public void PrepareToUse(string target)
		{
			// Calls both loaders with no callback and discards what they return.
			object ignore = GetUpload(target,null);
			ignore = GetDtd(target,null);
		}
		// Info needed by system to correctly format the request


		#region transmission info
		public abstract  bool Locked {get;}
		public abstract  string MismoVersion {get;}
		public abstract  string DtdFile {get;}
		public abstract  string UploadRequired {get;} // script to generate the upload.
		public abstract  string UploadType {get;}
		public abstract bool UseCertificate { get; }
		public abstract string SendMIME { get; }
		public abstract Uri SendUri(string uploaddata);
		public abstract byte[] PostData(string uploaddata);
		public abstract void SpecialPreparation(HttpWebRequest h);
		#endregion

		#region Standard Overrides
		public static string KeyFromParts(System.Guid g, string sk)
		{
			// Example: with subkey "east" the key is the UUID as 32 hex digits plus "+east"; a
			// blank subkey gives the bare hex.
			string result = g.ToString("N");
			if (string.IsNullOrEmpty(sk) || sk.Trim().Length == 0) { return result; }
			else { return result + "+" + sk; }
		}

		/// <summary>
		/// Key and ExtendedName both treat a whitespace-only SubKey as absent.
		/// </summary>
		public virtual string Key { get { return KeyFromParts(UUID,SubKey); } }
		/// <summary>
		/// Both Clone overloads return null unless a subclass overrides them.
		/// </summary>
		public virtual Vendor Clone(string newname, System.Guid newguid) { return null; }
		public virtual Vendor Clone(string subkey) { return null; }
		#endregion
		public override string ToString()
		{
			// Displays the extended name, so vendors that differ only by SubKey show distinct
			// text.
			return ExtendedName;
		}
	}
}
