/*
 * Keeps the state of one signature spot as cached values worked out from the sign element's
 * attributes: whether it is signed, why its signature does not check out, its ink image, its
 * status, who may e-sign it and whether the user has admin rights. Each PullProperty's generator
 * reads attributes through SignData and records the asking handle with touch under the attribute
 * names it read. When a property change is raised, the handles recorded for that name are marked
 * dirty, so their values are worked out again. SetESigner and RemoveSig check their preconditions,
 * then post the document Guid, page, ord and a token to the agent TLS service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using CT;
using CommonExtensions;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Security.Cryptography;
using System.Windows.Controls;

namespace BriveRex
{
	public class SignRec : SignData
	{
		/// <summary>
		/// Keeps one SignRec per element by storing it as an annotation, so later calls with the
		/// same element share its caches and its change subscription.
		/// </summary>
		public static SignRec From(XElement x)
		{
			SignRec rec = x.Annotation<SignRec>();
			if(rec!=null) return rec;
			rec = new SignRec(x);
			x.AddSingleAnnotation(rec);
			return rec;
		}
		/// <summary>
		/// Links each PullProperty to its generator and to the main-thread callback that raises its
		/// property; the DoNothing ones are inputs that other generators read. This runs before
		/// anything reads a value.
		/// </summary>
		void Pulls()
		{
			pullf_imagesource.MainThreadNotify = MarkDirty.DoNothing;

			pull_allowesignby.generate = compute_allowesignby;
			pull_allowesignby.MainThreadNotify = CheckAllowESignBy;
			pull_error.generate = compute_error;
			pull_error.MainThreadNotify = CheckError;
			pull_haserror.generate = compute_haserror;
			pull_haserror.MainThreadNotify = CheckHasError;
			pull_ink.generate = compute_ink;
			pull_ink.MainThreadNotify = CheckInk;
			pull_issigned.generate = compute_issigned;
			pull_issigned.MainThreadNotify = CheckIsSigned;
			pull_mydataprov.generate = compute_mydataprov;
			pull_mydataprov.MainThreadNotify = MarkDirty.DoNothing;
			pull_mydocument.generate = compute_mydocument;
			pull_mydocument.MainThreadNotify = CheckMyDocument;
			pull_repos.generate = compute_repos;
			pull_repos.MainThreadNotify = MarkDirty.DoNothing;
			pull_rolech.generate = compute_rolech;
			pull_rolech.MainThreadNotify = MarkDirty.DoNothing;
			pull_status.generate = compute_status;
			pull_status.MainThreadNotify = CheckStatus;
			pull_toplevel.generate = compute_toplevel;
			pull_toplevel.MainThreadNotify = MarkDirty.DoNothing;
			pull_underadmin.generate = compute_underadmin;
			pull_underadmin.MainThreadNotify = CheckUnderAdmin;
		}
		/// <summary>
		/// Every access holds the lock on this map.
		/// </summary>
		Dictionary<string,HashSet<IMarkDirty>> sensitive = new Dictionary<string,HashSet<IMarkDirty>>(); // property name -> property consumers
		public PullProperty<bool> pull_issigned = new PullProperty<bool>();
		public PullProperty<string> pull_error = new PullProperty<string>();
		public PullProperty<bool> pull_haserror = new PullProperty<bool>();
		PullField<ImageSource> pullf_imagesource = new PullField<ImageSource>();
		public PullProperty<ImageSource> pull_ink = new PullProperty<ImageSource>();
		PullProperty<string> pull_status = new PullProperty<string>();
		PullProperty<string> pull_mydocument = new PullProperty<string>();
		PullProperty<XElement> pull_toplevel = new PullProperty<XElement>();
		PullProperty<CTDataProviderBase> pull_mydataprov = new PullProperty<CTDataProviderBase>();
		public PullProperty<string> pull_allowesignby = new PullProperty<string>();
		PullProperty<Repository> pull_repos = new PullProperty<Repository>();
		PullAlwaysProperty<RolesPresentation> pull_rolech = new PullAlwaysProperty<RolesPresentation>(() => RolesPresentation.Empty);
		PullProperty<bool> pull_underadmin = new PullProperty<bool>();
		/// <summary>
		/// Init subscribes to the element's changes. The PropertyChanged handler added last turns
		/// every raise into dirty marks.
		/// </summary>
		internal SignRec(XElement wr)
		{
			Init(wr);
			src = wr;
			Pulls();
			PropertyChanged+=SignRec_PropertyChanged;
		}
		/// <summary>
		/// A null name dirties every recorded handle and empties the map; a named raise dirties and
		/// drops only that name's handles. Entries are dropped once they fire, so each generator
		/// calls touch again when it runs. Handles are marked dirty after the lock is released.
		/// </summary>
		private void SignRec_PropertyChanged(object sender,PropertyChangedEventArgs e)
		{
			HashSet<IMarkDirty> props = null;
			if(e.PropertyName==null)
			{
				props = new HashSet<IMarkDirty>();
				lock(sensitive)
				{
					foreach(string key in sensitive.Keys) foreach(var prop in sensitive[key]) props.Add(prop);
					sensitive.Clear();
				}
			}
			else
			{
				lock(sensitive) if(sensitive.TryGetValue(e.PropertyName,out props))
					sensitive.Remove(e.PropertyName);
			}
			if(props==null) return;
			foreach(var prop in props) prop.SetDirty();
		}
		/// <summary>
		/// A null handle or an empty name list records nothing, and null or empty names are
		/// skipped; the HashSet keeps a handle once even if it touches the same name twice.
		/// </summary>
		public void touch(IMarkDirty m,params string[] properties)
		{
			if(m==null) return;
			if(properties==null || !properties.Any()) return;
			lock(sensitive) foreach(string prop in properties)
			{
				if(string.IsNullOrEmpty(prop)) continue;
				HashSet<IMarkDirty> cons;
				if(!sensitive.TryGetValue(prop,out cons)) sensitive[prop] = cons = new HashSet<IMarkDirty>();
				cons.Add(m);
			}
		}
		bool compute_issigned(IMarkDirty m)
		{
			touch(m,"issigned");
			return issigned;
		}
		void CheckIsSigned()
		{
			_Raise("IsSigned");
		}
		public bool IsSigned
		{
			get { return pull_issigned.Get(null); }
			// The setter ignores the value: it asks OnLocate to show this spot and raises IsSigned
			// again later, so a two-way binding returns to the stored state.
			set { OnLocate?.Invoke(this); FireDelay("IsSigned"); }
		}
		/// <summary>
		/// An unsigned spot has no error. A signed one needs the thumbprint. A biometric signature
		/// is valid when ImageRecovery gives an image for its data and that thumbprint. A
		/// certification is valid when its seal equals GetSeal of "E!" (e-signed only) plus the
		/// signer plus the thumbprint; for example, e-signed by "u1" the seal is compared with
		/// GetSeal("E!u1" + thumbprint).
		/// </summary>
		string compute_error(IMarkDirty m)
		{
			if(!pull_issigned.Get(m)) return null;
			string mydoc = pull_mydocument.Get(m);
			if(string.IsNullOrEmpty(mydoc)) return "Cannot retrieve document thumbprint";
			touch(m,"isbiometric","biometric");
			if(isbiometric)
			{
				string bio = biometric;
				if(string.IsNullOrEmpty(bio)) return "Signature information missing.";
				if(ImageRecovery==null) return "Image retrieval not defined";
				var imag = ImageRecovery.Invoke(bio,mydoc);
				if(imag==null) return "Signature not valid: document may have changed";
			}
			else
			{
				touch(m,"by","seal","esigned");
				if(string.IsNullOrEmpty(by)) return "Certifier missing";
				if(string.IsNullOrEmpty(seal)) return "Certification not valid: document is unsealed.";
				string pre = string.Empty;
				if(esigned) pre = "E!";
				string newseal = GetSeal(pre+by+mydoc);
				if(newseal!=seal) return "Certification not valid: document may have changed.";
			}
			return null;
		}
		void CheckError()
		{
			_Raise("Error");
		}
		public string Error
		{
			get { return pull_error.Get(null); }
		}
		void CheckHasError()
		{
			_Raise("HasError");
		}
		/// <summary>
		/// Reads pull_error with m, so HasError follows Error.
		/// </summary>
		bool compute_haserror(IMarkDirty m)
		{
			return !string.IsNullOrEmpty(pull_error.Get(m));
		}
		public bool HasError
		{
			get { return pull_haserror.Get(null); }
		}
		/// <summary>
		/// The constant is put before the data, and the string is hashed as ASCII bytes, so any
		/// non-ASCII character is turned into '?' first. The result is Base64.
		/// </summary>
		public static string GetSeal(string data)
		{
			string salted = "SEAL_SALT_PLACEHOLDER"+data;
			byte[] hash = HashAlgorithm.Create().ComputeHash(Encoding.ASCII.GetBytes(salted));
			return Convert.ToBase64String(hash);
		}
		public Thickness InkBox
		{
			get
			{
				// Missing ink, or ink that Corners gives no value for, gives a zero Thickness.
				Thickness? th = Corners<Thickness>.From(ink);
				if(!th.HasValue) return new Thickness(0);
				return th.Value;
			}
		}
		/// <summary>
		/// An image already in pullf_imagesource wins. Otherwise a biometric image is recovered
		/// from the data and the thumbprint, then frozen so that other threads can use it.
		/// </summary>
		ImageSource compute_ink(IMarkDirty m)
		{
			var image = pullf_imagesource.Get(m);
			if(image!=null) return image;
			touch(m,"biometric");
			string bio = biometric;
			if(string.IsNullOrEmpty(bio)) return null;
			if(ImageRecovery==null) return null;
			string mydoc = pull_mydocument.Get(m);
			if(string.IsNullOrEmpty(mydoc)) return null;
			var imag = ImageRecovery.Invoke(bio,mydoc);
			if(imag==null) return null;
			imag.Freeze();
			return imag;
		}
		public ImageSource Ink
		{
			get { return pull_ink.Get(null); }
		}
		void CheckInk()
		{
			_Raise("Ink");
		}
		public string Identity
		{
			get
			{
				if(src==null) return null;
				return src.Attributes("identity").Select(c => c.Value).FirstOrDefault();
			}
		}
		/// <summary>
		/// Biometric comes before ESigned, which comes before Certified; an unsigned spot gives
		/// null.
		/// </summary>
		string compute_status(IMarkDirty m)
		{
			touch(m,"isbiometric");
			if(isbiometric) return "Biometric";
			touch(m,"by","esigned");
			if(!string.IsNullOrEmpty(by))
			{
				if(esigned) return "ESigned";
				return "Certified";
			}
			return null;
		}
		void CheckStatus()
		{
			_Raise("Status");
		}
		public string Status
		{
			get { return pull_status.Get(null); }
		}
		/// <summary>
		/// The thumbprint comes from a Func&lt;IMarkDirty, byte[]&gt; annotated on the root
		/// element. It is called with m so that the root's dependencies also dirty this value, and
		/// its bytes are returned as Base64.
		/// </summary>
		string compute_mydocument(IMarkDirty m)
		{
			XElement toplevel = pull_toplevel.Get(m);
			if(toplevel==null) return null;
			Func<IMarkDirty,byte[]> tp = toplevel.Annotation<Func<IMarkDirty,byte[]>>();
			if(tp==null) return null;
			byte[] got = tp.Invoke(m);
			if(got==null) return null;
			return Convert.ToBase64String(got);
		}
		public string MyDocument
		{
			get { return pull_mydocument.Get(null); }
		}
		void CheckMyDocument()
		{
			_Raise("MyDocument");
		}
		/// <summary>
		/// Walks Parent links up to the root. Example: sign under page under doc gives doc. A sign
		/// element with no parent gives null, not itself.
		/// </summary>
		XElement compute_toplevel(IMarkDirty m)
		{
			if(src==null) return null;
			XElement search = src.Parent;
			while(search!=null && search.Parent!=null) search = search.Parent;
			return search;
		}
		CTDataProviderBase compute_mydataprov(IMarkDirty m)
		{
			XElement toplevel = pull_toplevel.Get(m);
			if(toplevel==null) return null;
			return toplevel.Annotation<CTDataProviderBase>();
		}
		public string AllowESignBy
		{
			get { return pull_allowesignby.Get(null); }
		}
		void CheckAllowESignBy()
		{
			_Raise("AllowESignBy");
		}
		string compute_allowesignby(IMarkDirty m)
		{
			var dataprov = pull_mydataprov.Get(m);
			return Signing.AllowESignBy(m,src,dataprov);
		}
		/// <summary>
		/// Checks in this order: not already signed, who is given, who equals AllowESignBy, a token
		/// from the in-process repository or else the document's repository, a non-empty Guid
		/// annotation on the root, then an ord and a page of 1 or more. Each failure shows a
		/// message and returns false.
		/// </summary>
		public bool SetESigner(string who)
		{
			using(new MTWaits())
			{
				if(issigned) { MessageBox.Show("A signature already seems to be present"); return false; }
				if(string.IsNullOrEmpty(who)) { MessageBox.Show("The identity of the e-signer was not given"); return false; }
				if(who!=AllowESignBy) { MessageBox.Show("'"+who+"' is not permitted to e-sign here"); return false; }
				string authtoken = Repository.InProcess.Pull<string>(null,"AuthenticationToken");
				if(string.IsNullOrEmpty(authtoken))
				{ Repository remote = pull_repos.Get(null); if(remote!=null) authtoken = remote.Pull<string>(null,"AuthenticationToken"); }
				if(string.IsNullOrEmpty(authtoken)) { MessageBox.Show("Credentials for esign authorization cannot be located."); return false; }
				Guid? id = null;
				var match = pull_toplevel.Get(null);
				if(match!=null) id = match.Annotation(typeof(Guid?)) as Guid?;
				if(!id.HasValue || id.Value==Guid.Empty) { MessageBox.Show("The identity of the document being signed could not be found"); return false; }
				string ordinal = this.ordinal;
				int page = pagenumber;
				if(string.IsNullOrEmpty(ordinal) || page<1) { MessageBox.Show("The location being signed cannot be identified"); return false; }
				try
				{
					CT.Net.WebManager wm = new CT.Net.WebManager("setting an e-signature");
					wm.SetParam("method","ESign");
					// The "N" format writes the Guid as 32 hex digits with no hyphens.
					wm.SetParam("id",id.Value.ToString("N"));
					wm.SetParam("page",page.ToString());
					wm.SetParam("ord",ordinal);
					wm.SetParam("user",who);
					wm.SetParam("token",authtoken);
					wm.Url = Values.AgentTLSServiceAspx;
					string result = wm.FetchOrThrow();
					// Only a reply that starts with '{' counts as success.
					if(result!=null && result.StartsWith("{")) return true;
					MessageBox.Show("Unexpected result from request to esign: "+(result??"null"));
				}
				catch(Exception x) { MessageBox.Show("Error: "+x.Message); ErrorManagement.ReportException(x); }
				return false;
			}
		}
		public bool SetCertifier(string who)
		{
			MessageBox.Show("Third-party certification is not supported");
			return false;
		}
		public void SetSignature(string sigdata,ImageSource i)
		{
			MessageBox.Show("Biometric signatures are not supported");
		}
		/// <summary>
		/// Uses the data provider's session when there is one, else the in-process repository, so
		/// with these two sources this gives no null.
		/// </summary>
		Repository compute_repos(IMarkDirty m)
		{
			CTDataProviderBase cp = pull_mydataprov.Get(m);
			if(cp!=null&&cp.Session!=null) return cp.Session;
			return Repository.InProcess;
		}
		RolesPresentation compute_rolech(IMarkDirty m)
		{
			Repository repos = pull_repos.Get(m);
			if(repos==null) return RolesPresentation.Empty;
			return repos.Get<RolesPresentation>("RoleCh") ?? RolesPresentation.Empty;
		}
		/// <summary>
		/// True when any chosen role identity is an admin or a developer.
		/// </summary>
		bool compute_underadmin(IMarkDirty m)
		{
			var ch = pull_rolech.Get(m);
			if(ch==null) return false;
			return ch.GetChosen(m).Any(id => id.IsAdmin || id.IsDeveloper);
		}
		public bool UnderAdmin
		{
			get { return pull_underadmin.Get(null); }
		}
		void CheckUnderAdmin()
		{
			_Raise("UnderAdmin");
		}
		public void RemoveSig()
		{
			using(new MTWaits())
			{
				if(!issigned) { MessageBox.Show("This spot is already free of signatures"); return; }
				// Only biometric or e-signed signatures need UnderAdmin; a plain certification is
				// passed on without that check.
				if(isbiometric || esigned)
				{
					if(!UnderAdmin) { MessageBox.Show("You do not have the authority to remove a signature"); return; }
				}
				string authtoken = Repository.InProcess.Pull<string>(null,"AuthenticationToken");
				if(string.IsNullOrEmpty(authtoken))
				{ Repository remote = pull_repos.Get(null); if(remote!=null) authtoken = remote.Pull<string>(null,"AuthenticationToken"); }
				if(string.IsNullOrEmpty(authtoken)) { MessageBox.Show("Credentials for removing the signature could not be located."); return; }
				Guid? id = null;
				var match = pull_toplevel.Get(null);
				if(match!=null) id = match.Annotation(typeof(Guid?)) as Guid?;
				if(!id.HasValue || id.Value==Guid.Empty) { MessageBox.Show("The identity of the document could not be found"); return; }
				string ordinal = this.ordinal;
				int page = pagenumber;
				if(string.IsNullOrEmpty(ordinal) || page<1) { MessageBox.Show("The location of this signature could not be identified"); return; }
				try
				{
					CT.Net.WebManager wm = new CT.Net.WebManager("erasing an e-signature");
					wm.SetParam("method","EraseSign");
					wm.SetParam("id",id.Value.ToString("N"));
					wm.SetParam("page",page.ToString());
					wm.SetParam("ord",ordinal);
					// The user is sent empty for an erase.
					wm.SetParam("user",string.Empty);
					wm.SetParam("token",authtoken);
					wm.Url = Values.AgentTLSServiceAspx;
					string result = wm.FetchOrThrow();
					if(result!=null && result.StartsWith("{")) return;
					MessageBox.Show("Unexpected result from request to erase signature: "+(result??"null"));
				}
				catch(Exception x) { MessageBox.Show("Error: "+x.Message); ErrorManagement.ReportException(x); }
			}
		}
		protected void FireDelay(string s)
		{
			TrackedJob.SchedBackground(new OneArgAction<string>(_Raise,s).Call);
		}
		/// <summary>
		/// These statics are separate from SignData's fields of the same names, and this class's
		/// code reads these, so a host sets SignRec.ImageRecovery and SignRec.OnLocate for them to
		/// take effect here.
		/// </summary>
		public static Func<string,string,ImageSource> ImageRecovery = null;
		public static Func<string,ImageSource> ImageForUser = null;
		public static Action<SignRec> OnLocate = null;
	}
}
