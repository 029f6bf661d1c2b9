/*
 * Represents one user as an id plus an XML element of attributes, or as a failed lookup whose
 * exception message stands in for the name. The name, role, employer and last-login properties
 * read attributes of that element on each access rather than caching them. The hat list is pulled
 * lazily: the first pull stores an empty list and asks the hat resolver, whose callback replaces
 * that list with the lines it returns. Pull exposes the hats and the non-blank user name by
 * property name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Deadlock;
using CommonExtensions;
using CT.Properties;

namespace CT
{
	public class User : PropertyNotifier, IKeyed, IPullPropertySource
	{
		int id = 0;
		Exception exx;
		/// <summary>
		/// Shared placeholder whose id stays 0, so its hat list stays empty and no resolver is ever
		/// asked.
		/// </summary>
		public static User NoUser = new User();
		XElement about;
		internal User()
		{
			about = new XElement("nouser");
			Pulls();
		}
		/// <summary>
		/// Used for a failed lookup: with no XML element, Name and NonBlankUserName both return the
		/// exception's message.
		/// </summary>
		public User(int i, Exception ex)
		{
			id = i;
			exx = ex;
			Pulls();
		}

		IHatResolver iface = null;
		PullField<List<string>> pullf_hats = new PullField<List<string>>() { MainThreadNotify = MarkDirty.DoSynchronous };
		public PullListProperty<string> pull_hats = new PullListProperty<string>();
		public OneShotEvent changed = null;

		/// <summary>
		/// Every constructor calls this so that pull_hats computes its value through compute_hats.
		/// </summary>
		void Pulls()
		{
			pull_hats.generate = compute_hats;
		}

		public User(int iid, XElement ab, IHatResolver ihat)
		{
			id = iid;
			about = ab;
			iface = ihat;
			Pulls();
		}

		public int Id { get { return id; } }
		public object Key { get { return id; } }

		public string Name
		{
			get
			{
				if(exx!=null)
					return exx.Message;
				if (about == null)
					return "User " + id;
				else
					return about.AttributeVal("name");
			}
		}

		/// <summary>
		/// Returns null rather than a placeholder when the element, the username attribute or a
		/// non-blank value is missing; a channel type prefixes the name, so channelType x and
		/// username jo give x!jo.
		/// </summary>
		public string _UserName ()
		{
			if (about == null)
				return null;
			XAttribute xa = about.Attribute("username");
			if (xa == null)
				return null;
			string username = xa.Value;
			if (string.IsNullOrWhiteSpace(username))
				return null;
			XAttribute xan = about.Attribute("channelType");
			if (xan == null || string.IsNullOrEmpty(xan.Value))
				return username;
			return xan.Value + "!" + username;
		}

		public string NonBlankUserName
		{
			get
			{
				if (exx != null)
					return exx.Message;
				else if (about == null)
					return "username unknown";
				else
				{
					XAttribute xa = about.Attribute("username");
					if (xa == null)
						return "username unknown";
					string username = xa.Value;
					if (string.IsNullOrWhiteSpace(username))
						return "username is blank";
					XAttribute xan = about.Attribute("channelType");
					if (xan == null || string.IsNullOrWhiteSpace(xan.Value))
						return username;
					else
						return xan.Value + "!" + username;
				}
			}
		}

		public DateTime? LastLogin
		{
			get
			{
				if (about == null)
					return null;
				string ll = about.AttributeVal("lastlogin");
				if (string.IsNullOrEmpty(ll))
					return null;
				DateTime result;
				if(!DateTime.TryParse(ll,out result))
					return null;
				return result;
			}
		}

		IEnumerable<string> compute_hats(IMarkDirty m)
		{
			List<string> list = pullf_hats.Get(m);
			if (list != null)
				return list;
			// Storing the empty list before any request means a later call that finds it through
			// Get returns it instead of asking the resolver again.
			list = new List<string>();
			pullf_hats.Set(list);
			// Ids below 1 and users built without a resolver keep the empty list and never request
			// hats.
			if (id < 1)
				return list;
			if (iface == null)
				return list;
			pullf_hats.Get(m); // set dirty
			// The resolver answers through ProcessGetHats, which replaces the stored empty list;
			// until then the caller gets the empty list passed through m.Indet.
			iface.GetHats(id, ProcessGetHats);
			return m.Indet(list);
		}

		internal void ProcessGetHats(string pairs)
		{
			if (pairs == null)
				pairs = string.Empty;
			// Splits on CR and LF and drops empty entries, so a reply of a, CRLF, b, LF yields two
			// hats; a null reply yields an empty list.
			pullf_hats.Set(pairs.Split(new char[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries).ToList());
		}

		public List<string> GetHats(IMarkDirty m)
		{
			return pull_hats.Get(m).ToList();
		}

		public string PrimaryRole
		{
			get
			{
				if (about == null)
					return null;
				return about.AttributeVal("role");
			}
		}

		public int PrimaryEmployer
		{
			get
			{
				if (about == null)
					return 0;
				string peo = about.AttributeVal("companyid");
				if (string.IsNullOrEmpty(peo))
					return 0;
				int instanceid = 0;
				if(!int.TryParse(peo,out instanceid))
					return 0;
				return instanceid;
			}
		}

		public object Pull(IMarkDirty m, string propertyname)
		{
			switch (propertyname)
			{
				case "Hats":
					return pull_hats.Get(m);
				case "NonBlankUserName":
					return NonBlankUserName;
			}
			return null;
		}
	}
}
