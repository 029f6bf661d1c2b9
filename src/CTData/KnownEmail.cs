/*
 * Tracks one contact address and exposes values derived from it, such as name, description, roles,
 * user id, status, form count and matching issues, for list binding. Each value is a pull property
 * whose compute delegate and main-thread notifier are wired in Pulls, which the constructor calls
 * last. Compute methods pass their IMarkDirty argument into every Get they make, forming chains:
 * paths feed path info, roles and description; validity feeds user, id and status; Facebook info
 * feeds image and name. Public getters read with a null handle, and each Check method raises the
 * change notice for one property. The shared monitor supplies paths, database and session, and
 * when it is null most computations stop early.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CT;
using CT.Net;
using BriveRex;
using CommonExtensions;
using Newtonsoft.Json;
/*
 *  KNOWN EMAIL PROPERTIES
 * 
 *  Address: The address as given, possibly prefixed by a '!' delimited channel type.
 *     
 *  OTHER PROPERTIES
 *  
 *  Valid         - Does the address parse as an email address?
 *  pull_user     - A matching CT.User record, or User.NoUser if none found or the address is invalid.
 *  
 *  Id            - The id of the matching user record, or -1 if not known.
 *  ContactStatus - String description of User status
 *  Name          - The user's name, iff a user record, else the facebook name, else the Description.
 *  Description   - Descriptions of the paths to this address, followed by the roles if any.
 *  Selected      - Data binding to list control.
 *  
 *  Roles         - Comma space separated roles for all of our paths to this address.
 *  ChannelType   - The channel type such as 'email' of ChannelAddress, else null
 *  ChannelAddress- The address of the '!' delimited channel specifier else the address if none.
 *  pull_facebookinfo - null, or has our FB info in a instance of fbinfo.
 *  
 *  Forms         - Count of forms available to this key
 *  
 *  pull_myissues - Open, non group issues whose notify list holds this address
 *  
 *  FacialImage   - 
 *     Null if not facebook, else the facebook profile_pic.
 *     
 *  PathInfo      - For tooltip, info about where it is in
 * */
namespace CTData
{
    public class KnownEmail : PropertyNotifier, IContactPoint
    {
        /// <summary>
        /// Null only for the static Empty instance; every compute method checks it before using the
        /// monitor's database, session or path list.
        /// </summary>
        EmailMonitor mymonitor = null;

        #region PathInfo
        /// <summary>
        /// Returns a materialized list of the monitor's paths whose address equals Address, or null
        /// when there is no monitor or no address.
        /// </summary>
        private IEnumerable<EmailPath> compute_paths(IMarkDirty m)
        {
            if (mymonitor == null)
                return null;
            var did = Address;
            if (String.IsNullOrEmpty(did))
                return null;
            var daddresses = mymonitor.pull_allemails.Get(m).ToList();
            return daddresses.Where(a => String.Equals(a.pull_address.Get(m), did, StringComparison.InvariantCultureIgnoreCase)).ToList();
        }

        PullListProperty<EmailPath> pull_paths = new PullListProperty<EmailPath>();

        /// <summary>
        /// Takes the distinct, non-empty ToString texts of the paths in first-seen order and joins
        /// them with ", ", for example "A","A","" gives "A"; returns null when none remain.
        /// </summary>
        private string compute_pathinfo(IMarkDirty m)
        {
            var vals = from t in pull_paths.Get(m) select t.ToString();
            var vals2 = vals.Distinct().Where(t => !String.IsNullOrEmpty(t)).ToArray();
            if (!vals2.Any()) return null;
            return String.Join(", ", vals2);
        }

        PullProperty<string> pull_pathinfo = new PullProperty<string>();

        /// <summary>
        /// Set as pull_pathinfo's main-thread notifier in Pulls; the other Check methods follow the
        /// same pattern for their own property.
        /// </summary>
        private void CheckPathInfo()
        {
            _Raise("PathInfo");
        }

        public string PathInfo
        {
            get { return pull_pathinfo.Get(null); }
        }
        #endregion
        #region Channel stuff

        /// <summary>
        /// Kept exactly as passed to the constructor, including any "type!" prefix; null for Empty.
        /// </summary>
        public string Address { get; private set; }
        /// <summary>
        /// Text before the first '!', or null when the address has no '!'.
        /// </summary>
        public string ChannelType { get; private set; }
        /// <summary>
        /// Text after the first '!', or the whole address when there is none.
        /// </summary>
        public string ChannelAddress { get; private set; }
        #endregion

        #region facebook info

        /// <summary>
        /// Target type for JsonConvert when reading the Facebook response; a failed or empty fetch
        /// is stored as a blank instance.
        /// </summary>
        public class fbinfo
        {
            public string first_name { get; set; }
            public string last_name { get; set; }

            public string profile_pic { get; set; }

            public String Name
            {
                get
                {
                    // When both parts are null the result is a single space, which counts as
                    // whitespace, so null is returned; only a first name "Ann" gives "Ann " with a
                    // trailing space.
                    var s = (first_name ?? String.Empty) + " " + (last_name ?? String.Empty);
                    if (String.IsNullOrWhiteSpace(s)) return null;
                    return s;
                }
            }
        }

        public string FacialImage
        {
            get { return pull_facialimage.Get(null); }
        }

        /// <summary>
        /// Null for non-Facebook addresses, while the fetch is pending, or when the response had no
        /// picture.
        /// </summary>
        string compute_facialimage(IMarkDirty m)
        {
            var fb = pull_facebookinfo.Get(m);
            if (fb != null)
                return fb.profile_pic;
            return null;
        }

        PullProperty<String> pull_facialimage = new PullProperty<string>();

        private void CheckFacialImage()
        {
            _Raise("FacialImage");
        }
        #endregion
        #region pull_myissues
        internal PullListProperty<Issue> pull_myissues = new PullListProperty<Issue>();

        /// <summary>
        /// Follows monitor, database provider, the container's "IssuesManager" association and its
        /// full issue list, and returns null at the first missing link; otherwise only the issues
        /// accepted by isoneofmine are kept.
        /// </summary>
        private IEnumerable<Issue> compute_myissues(IMarkDirty m)
        {
            var addr = this.Address;
            if (String.IsNullOrEmpty(addr))
                return null;

            if (this.mymonitor == null)
                return null;
            var provider = mymonitor.pull_db.Get(m);
            if (provider == null)
                return null;
            // The null-conditional and the as-cast both yield null, handled just below, when the
            // container is missing or the association is another type.
            var im = provider.MyContainer?.GetAssoc(MarkDirty.GetHandle(m), "IssuesManager") as IssuesManager;
            if (im == null)
                return null;
            var li = im.pull_allissues.pull_datalist.Get(m).ToList();
            li.RemoveAll(i => !isoneofmine(m, i));
            return li;
        }

        private bool isoneofmine(IMarkDirty m, Issue i)
        {
            // Comparing with true means only a true value excludes the issue.
            if (i.pull_satisfied.Get(m) == true) return false;
            if (i.pull_groupdef.Get(m)) return false;
            var n = i.pull_notify.Get(m);
            if (String.IsNullOrEmpty(n)) return false;
            if (n.IndexOf(this.Address, StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;
            return n.Split(',').Contains(Address, StringComparer.InvariantCultureIgnoreCase);
        }
        #endregion
        #region pull_selected
        /// <summary>
        /// A settable field rather than a computed property: Selected writes it, and OnModified and
        /// the getter read it.
        /// </summary>
        internal PullField<bool> pullf_selected = new PullField<bool>();
        void CheckSelected()
        {
            _Raise("Selected");
        }

        /// <summary>
        /// A null handle is ignored; otherwise the field is read through the caller's handle.
        /// </summary>
        public void OnModified(IMarkDirty m)
        {
            if (m == null) return;
            pullf_selected.Get(m);
        }

        public bool Selected
        {
            get { return pullf_selected.Get(null); }
            set
            {
                // When there is no monitor or the address is invalid, the new value is dropped and
                // CheckSelected is queued, so the bound control re-reads and shows the unchanged
                // value.
                using (new MTWaits())
                {
                    if (this.mymonitor == null || !pull_valid.Get(ForceWait.Handle))
                    {
                        TrackedJob.RunAsync(CheckSelected);
                        return;
                    }
                    this.pullf_selected.Set(value);
                }
            }
        }
        #endregion
        #region pull_roles
        /// <summary>
        /// Distinct non-empty roles of all paths joined with ", ", for example
        /// "owner","owner","viewer" gives "owner, viewer"; null when there are none.
        /// </summary>
        private string compute_roles(IMarkDirty m)
        {
            var vals = from pa in pull_paths.Get(m) select pa.pull_role.Get(m);
            var vals2 = vals.Distinct().Where(ro => !String.IsNullOrEmpty(ro)).ToList();
            if (!vals2.Any()) return null;
            return String.Join(", ", vals2.ToArray());
        }
        PullProperty<string> pull_roles = new PullProperty<string>();

        
        public string Roles
        {
            get
            {
                return pull_roles.Get(null);
            }
        }

        private void CheckRoles()
        {
            _Raise("Roles");
        }
        #endregion
        /// <summary>
        /// Cache for the Facebook result: null until a callback has run, then either the parsed
        /// data or a blank fbinfo, so later computes return it without fetching.
        /// </summary>
        fbinfo _myfb = null;
        /// <summary>
        /// Only a ChannelType of exactly "facebook" fetches. The first compute starts an
        /// asynchronous request and returns null; the callbacks fill _myfb and mark the property
        /// dirty, so the rerun returns the cached value.
        /// </summary>
        private fbinfo compute_facebookinfo(IMarkDirty m)
        {
            if (this.ChannelType != "facebook") return null;
            if (_myfb != null)
                return _myfb;
            WebManager fb = new WebManager("Fetching facebook info for " + this.Address);
            // ChannelAddress, the part after '!', is the Graph object queried.
            fb.Url = "https://graph.facebook.com/v2.7/" + this.ChannelAddress +
                "?access_token=YOUR_FACEBOOK_ACCESS_TOKEN";
            fb.SetHeader("Content-Type", "application/json");
            fb.OnError = onerrfacebook;
            fb.Fetch(ongotfacebook);
            return null;
        }

        /// <summary>
        /// Storing a blank fbinfo, with null name and picture, still ends the pending state and
        /// triggers recompute.
        /// </summary>
        private void onerrfacebook(Exception ex)
        {
            _myfb = new fbinfo();
            this.pull_facebookinfo.SetDirty();
        }

        /// <summary>
        /// A blank or unparsable response is stored as a blank fbinfo, so a failed parse looks the
        /// same as an error.
        /// </summary>
        private void ongotfacebook(string s)
        {
            if (String.IsNullOrWhiteSpace(s)) { _myfb = new fbinfo(); }
            else
            {
                try
                {
                    _myfb = JsonConvert.DeserializeObject<fbinfo>(s);
                }
                catch
                {
                    _myfb = new fbinfo();
                }
            }

            // Marking dirty makes compute_facebookinfo run again and return the cached _myfb.
            this.pull_facebookinfo.SetDirty();

        }

        internal PullProperty<fbinfo> pull_facebookinfo = new PullProperty<fbinfo>();

        #region pull_name
        /// <summary>
        /// Priority: the user record's name when the user has a positive Id and a non-blank Name
        /// that differs from NonBlankUserName; then a non-empty Facebook name; otherwise
        /// Description.
        /// </summary>
        private string compute_name(IMarkDirty m)
        {
            var u = pull_user.Get(m);
            if (u != null && u.Id > 0 && !String.IsNullOrWhiteSpace(u.Name) && u.Name != u.NonBlankUserName)
                return u.Name;
            if (this.ChannelType == "facebook")
            {
                var fb = pull_facebookinfo.Get(m);
                if (fb != null)
                {
                    if (!String.IsNullOrEmpty(fb.Name))
                        return fb.Name;
                }
            }
            return pull_description.Get(m);
        }

        internal PullProperty<string> pull_name = new PullProperty<string>();
        
        private void CheckName()
        {
            _Raise("Name");
        }

        public string Name
        {
            get
            {
                return pull_name.Get(null);
            }
        }
        #endregion
        #region pull_description
        /// <summary>
        /// Joins distinct non-empty path descriptions with ", " and appends " as " plus roles, for
        /// example descriptions "Team A" and roles "owner" give "Team A as owner". With no
        /// descriptions and no roles the result is an empty string, never null.
        /// </summary>
        private string compute_description(IMarkDirty m)
        {
            var vals = from pa in pull_paths.Get(m) select pa.pull_description.Get(m);
            var vals2 = vals.Distinct().Where(ro => !String.IsNullOrEmpty(ro)).ToList();
            String newr = String.Join(", ", vals2.ToArray());
            var r2 = pull_roles.Get(m);
            if (!String.IsNullOrEmpty(r2))
                newr += " as " + r2;
            return newr;

        }

        internal PullProperty<string> pull_description = new PullProperty<string>();
        
        private void CheckDescription()
        {
            _Raise("Description");
        }

        public string Description
        {
            get
            {
                return pull_description.Get(null);
            }
        }
        #endregion
        #region pull_valid
        /// <summary>
        /// Hosts treated as resolvable from the start, without any DNS lookup.
        /// </summary>
        private static String[] predefinedhosts = new String[] { "altavista.com", "aol.com", "att.net", "bigfoot.com",
        "comcast.net", "compuserve.com", "facebook.com", "gmail.com", "google.com",
        "hotmail.com", "microsoft.com", "msn.com", "netzero.net", "verizon.net", "yahoo.com" };

        /// <summary>
        /// Static map from host name to validity field, shared by every instance and created on
        /// first use.
        /// </summary>
        static Dictionary<string, PullField<bool>> hosts = null;

        /// <summary>
        /// Returns the current validity field for a host. An unseen host is first entered as true,
        /// then looked up in DNS in the background, and its field is set to false only on failure
        /// or an empty address list.
        /// </summary>
        private static bool GoodHost(IMarkDirty m, string h)
        {
            if (String.IsNullOrEmpty(h)) return false;
            if (hosts == null)
            {
                var nd = new Dictionary<string, PullField<bool>>();
                foreach (var s in predefinedhosts)
                    nd.Add(s, new PullField<bool>(true));
                // CompareExchange keeps only the first dictionary if several threads build one at
                // once, so the seeded entries are never replaced.
                System.Threading.Interlocked.CompareExchange(ref hosts, nd, null);
            }
            PullField<bool> hf;
            lock (hosts)
            {
                // The entry is added under the lock before the lookup starts, so each host is
                // looked up at most once per process.
                if (hosts.TryGetValue(h, out hf)) return hf.Get(m);
                hf = new PullField<bool>(true);
                hosts[h] = hf;
            }
            // The key was stored under the original name; only the DNS query uses the prefixed
            // one, for example "x.rr.com" queries "smtp-server.x.rr.com".
            if (h.EndsWith(".rr.com")) h = "smtp-server." + h; // works only for roadrunner
            TrackedJob.RunAsync(() =>
            {
                try
                {
                    var ac = new AsyncCallback((System.IAsyncResult ia) =>
                    {
                        try
                        {
                            var iph = System.Net.Dns.EndGetHostEntry(ia);
                            // A lookup that returns addresses leaves the field true.
                            if (iph == null || iph.AddressList == null || !iph.AddressList.Any()) hf.Set(false);
                        }
                        catch
                        {
                            hf.Set(false);
                        }
                    });
                    System.Net.Dns.BeginGetHostEntry(h, ac, hf);
                }
                catch
                {
                    hf.Set(false);
                }
            });
            return hf.Get(m);
        }


        PullProperty<bool> pull_valid = new PullProperty<bool>();

        /// <summary>
        /// TryParseAddress runs on the whole Address string, including any channel prefix.
        /// </summary>
        private bool compute_valid(IMarkDirty m)
        {
            return Address.TryParseAddress();
        }

        private void CheckValid()
        {
            _Raise("Valid");
        }

        public bool Valid
        {
            get
            {
                return pull_valid.Get(null);
            }
        }
        #endregion


        #region pull_user

        /// <summary>
        /// Null means the user cannot be resolved yet because the monitor, session or user manager
        /// is missing. User.NoUser means there is definitely no match: the address is empty,
        /// invalid, or the lookup found nothing. When several users match, the first is used.
        /// </summary>
        private User compute_user(IMarkDirty m)
        {
            var a = Address;
            if (String.IsNullOrEmpty(a))
                return User.NoUser;
            if (!pull_valid.Get(m))
                return User.NoUser;
            if (this.mymonitor == null) return null;

            var d = this.mymonitor.pullf_Session.Get(m);
            if (d == null)
                return null;

            // The user manager is fetched from the session under the name "BankBoxPortal".
            var um = d.Get<IUserManager>(MarkDirty.GetHandle(m), "BankBoxPortal");
            if (um == null)
                return null;

            var gu = um.GetUsers(m, (Object)a);
            if (gu == null)
                return null;

            if (!gu.Any())
                return User.NoUser;

            return gu.First();
        }

        internal PullProperty<User> pull_user = new PullProperty<User>();
        #endregion
        #region pull_id
        /// <summary>
        /// An unresolved user gives -1, which ContactStatus shows as "getting..."; a NoUser result
        /// passes through its own Id.
        /// </summary>
        private int compute_id(IMarkDirty m)
        {
            var u = pull_user.Get(m);
            if (u == null) return -1;
            return u.Id;
        }

        internal PullProperty<int> pull_id = new PullProperty<int>(-1);

        private void CheckId()
        {
            _Raise("Id");
        }

        public int Id
        {
            get
            {
                return pull_id.Get(null);
            }
        }
        #endregion
        #region pull_contactstatus

        /// <summary>
        /// Checks run in order: no address gives null, no monitor "?", invalid "INVALID", id below
        /// zero "getting...", positive "Yes". An id of zero gives "creating..." while the monitor
        /// reports creation for this address, otherwise an empty string.
        /// </summary>
        private string compute_status(IMarkDirty m)
        {
            var s = Address;
            if (String.IsNullOrEmpty(s))
                return null;
            if (this.mymonitor == null)
                return "?";
            if (!pull_valid.Get(m))
                return "INVALID";
            var id = pull_id.Get(m);
            if (id < 0) return "getting...";
            if (id > 0) return "Yes";
            if (this.mymonitor != null && this.mymonitor.IsCreating(m, s))
                return "creating...";
            return String.Empty;
        }

        internal PullProperty<string> pull_status = new PullProperty<string>();

        private void CheckContactStatus()
        {
            _Raise("ContactStatus");
        }

        public string ContactStatus
        {
            get
            {
                return pull_status.Get(null);
            }
        }
        #endregion
        #region Forms
        private void CheckForms()
        {
            _Raise("Forms");
        }

        /// <summary>
        /// Counts the entries in the session's "PrimaryPPSInContext" list for which the in-process
        /// "HasAccessToForm" call returns true for this address; any missing link or invalid
        /// address gives 0.
        /// </summary>
        private int compute_forms(IMarkDirty m)
        {
            if (!pull_valid.Get(m))
                return 0;
            if (this.mymonitor == null)
                return 0;
            var d = mymonitor.pullf_Session.Get(m);
            if (d == null)
                return 0;
            var f = d.Pull<List<IPullPropertySource>>(m, "PrimaryPPSInContext");
            if (f == null)
                return 0;
            if (!f.Any())
                return 0;
            var t = this.Address;
            return f.Count(t2 => Repository.InProcess.Call<IMarkDirty, IPullPropertySource, string, bool>("HasAccessToForm", m, t2, t));
        }

        PullProperty<int> pull_forms = new PullProperty<int>();

        public int Forms
        {
            get { return pull_forms.Get(null); }
        }
        #endregion
        #region constructor
        /// <summary>
        /// Splitting with a count of 2 divides only at the first '!', so "facebook!123!x" gives
        /// type "facebook" and address "123!x". A null address leaves both channel parts null.
        /// Pulls runs last, so every delegate is set before a getter is used.
        /// </summary>
        internal KnownEmail(EmailMonitor emmi, String addr)
        {
            this.mymonitor = emmi;
            Address = addr;
            if (addr != null)
                if (addr.Contains('!'))
                {
                    var sp = addr.Split(new char[] { '!' }, 2);
                    ChannelType = sp[0];
                    ChannelAddress = sp[1];
                }
                else ChannelAddress = addr;

            Pulls();
        }
        public static KnownEmail Empty { get { return empty; } }


        /// <summary>
        /// Built with no monitor and a null address, so most of its computations stop at their
        /// first check.
        /// </summary>
        static KnownEmail empty = new KnownEmail(null, null);

        #endregion 
        #region pulls
        /// <summary>
        /// Wires every compute delegate and notifier. Paths, user, issues and Facebook info have no
        /// public property of their own and use DoNothing; the others raise the change notice for
        /// their property.
        /// </summary>
        private void Pulls()
        {
            pullf_selected.MainThreadNotify = CheckSelected;
            pull_paths.generate = compute_paths;
            pull_paths.MainThreadNotify = MarkDirty.DoNothing;
            pull_pathinfo.generate = compute_pathinfo;
            pull_pathinfo.MainThreadNotify = CheckPathInfo;
            pull_description.generate = compute_description;
            pull_description.MainThreadNotify = CheckDescription;

            pull_roles.generate = compute_roles;
            pull_roles.MainThreadNotify = CheckRoles;

            pull_user.generate = compute_user;

            pull_user.MainThreadNotify = MarkDirty.DoNothing;
            pull_id.generate = compute_id;
            pull_id.MainThreadNotify = CheckId;
            pull_status.generate = compute_status;
            pull_status.MainThreadNotify = CheckContactStatus;

            pull_forms.generate = compute_forms;
            pull_forms.MainThreadNotify = CheckForms;

            pull_myissues.generate = compute_myissues;
            pull_myissues.MainThreadNotify = MarkDirty.DoNothing;

            pull_facebookinfo.generate = compute_facebookinfo;
            pull_facebookinfo.MainThreadNotify = MarkDirty.DoNothing;

            pull_facialimage.generate = compute_facialimage;
            pull_facialimage.MainThreadNotify = CheckFacialImage;

            pull_name.generate = compute_name;
            pull_name.MainThreadNotify = CheckName;

            pull_valid.generate = compute_valid;
            pull_valid.MainThreadNotify = CheckValid;
        }

        #endregion pulls
    }
}
