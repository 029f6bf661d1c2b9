using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using AgentData;
using CT;
using MeldeTro;

namespace BankBoxPortal
{
    /// <summary>
    /// The accounts known to the program: users looked up by id or login name through the agent
    /// service (GetUsers) and kept, each lookup once until flushed; roles (GetHats) and new
    /// accounts (CreateAccount) through the same service.
    /// </summary>
    public class UserManagement : IUserManager, IHatResolver
    {
        public static UserManagement Instance = new UserManagement();

        AgentDataClient client;
        AgentDataClient Client { get { return client ?? (client = new AgentDataClient()); } }
        readonly Dictionary<string, PullField<User[]>> cache = new Dictionary<string, PullField<User[]>>();

        /// <summary>key: an account id (number) or a login name.</summary>
        static string Key(object key) { return key is int || key is long ? key.ToString() : "\"" + key + "\""; }

        public User[] GetUsers(IMarkDirty m, object key)
        {
            if (key == null) return new User[0];
            string k = Key(key);
            PullField<User[]> f;
            bool ask = false;
            lock (cache)
                if (!cache.TryGetValue(k, out f)) { cache[k] = f = new PullField<User[]>(); ask = true; }
            if (ask)
                Client.BeginGetUsers(new AsyncScope<XElement>(x => f.Set((x == null ? new XElement[0] : x.Elements("user")).Select(u => new User((int)u.Attribute("id"), u, this)).ToArray()))
                {
                    OnException = ex => f.Set(new[] { new User(key is int ? (int)key : 0, ex) })
                }, k);
            return f.Get(m) ?? new User[0];
        }

        public void FlushUser(string s, int newid)
        {
            lock (cache) { cache.Remove(Key(s)); cache.Remove(Key(newid)); }
        }

        public void GetHats(int id, Action<string> onresult)
        {
            Client.BeginGetHats(new AsyncScope<string>(onresult) { OnException = ex => onresult(null) }, id);
        }

        public void CreateAccount(string loginname, string company, Action<Exception> onerror, Action<int> onsuccess)
        {
            Client.BeginCreateAccount(new AsyncScope<int>(onsuccess) { OnException = onerror }, loginname, company, null);
        }
    }
}
