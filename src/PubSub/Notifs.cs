using System;
using System.Collections.Generic;
using System.Linq;
using PubNubMessaging.Core;
using System.Reflection;
using Newtonsoft.Json;
using System.Threading;

namespace PubSub
{
	public static class Notifs
	{
		public static string publishkey=null;
		public static string subscribekey=null;

		static Pubnub _p = null;

		static Pubnub p
		{
			get
			{
				if (_p==null) {
                    // Both keys must be set before the first publish or client subscribe.
                    if (string.IsNullOrWhiteSpace(publishkey) || string.IsNullOrWhiteSpace(subscribekey)) throw new Exception ("You must set up the publish/subscribe keys before using PubSub.Notifs");
					Pubnub temp=new Pubnub (publishkey, subscribekey);
					// Two threads may both build a client here; only the first one stored is kept
					// and the other is dropped, so every caller shares the same instance. Keys
					// changed after this point have no effect.
					Interlocked.CompareExchange (ref _p, temp, null);
				}
				return _p;
			}
		}

		// A WeakDelegate looks and acts like an Action<T1.T2.T3> (where the variables are unknown)
		// ... but the bound delegate is weakly held, and so doesn't need to be removed before
		// its target goes out of scope.

		public class WeakDelegate
		{
			System.Reflection.MethodInfo Method;
			WeakReference Target=null;

			public WeakDelegate (Delegate g)
			{
				Method = g.Method;
				// Static methods have no target and stay strongly held.
				if (g.Target != null) Target = new WeakReference (g.Target);
			}

			public object DynamicInvoke (params object[] args)
			{
				if (Target==null) return Method.Invoke (null, args);
				// A collected target makes the call a silent no-op that returns null.
				if (!Target.IsAlive) return null;
				var target=Target.Target;
				if (target==null) return null;
				return Method.Invoke (target, args);
			}

			public override int GetHashCode ()
			{
				if (Target == null) return Method.GetHashCode ();
				// Dead delegates all hash to 0 and are never equal to anything.
				if (!Target.IsAlive) return 0;
				var target=Target.Target;
				if (target == null) return 0;
				return target.GetHashCode() + Method.GetHashCode ();
			}

			public override bool Equals (object obj)
			{
				var o = obj as WeakDelegate;
				if (o == null)
					return false;
				if (Target == null) {
					if (o.Target != null)
						return false;
					else
						return Method == o.Method;
				} else {
					if (o.Target == null)
						return false;
					if (!Target.IsAlive || !o.Target.IsAlive)
						return false;
					var a = Target.Target;
					if (a == null)
						return false;
					var b = o.Target.Target;
					if (b == null)
						return false;
					return object.Equals (a, b);
				}
			}

			public bool NeedGC {
				get {
					return Target != null && !Target.IsAlive;
				}
			}
		}

		/// This is the information kept about a subscribed channel. It includes all the delegates subscribed
		/// to that channel,
		public class subscription
		{
			public HashSet<WeakDelegate> callback = new HashSet<WeakDelegate> ();

			// empty?
			public bool Empty { get { return !callback.Any (); } }

			// What delegates to call

			public WeakDelegate[] CallList ()
			{
				// Handlers whose targets were collected are pruned here, since Equals never
				// matches them and Remove cannot reach them.
				callback.RemoveWhere(rd=>rd.NeedGC);
				return callback.ToArray ();
			}

			public bool Add<T> (Action<T, string, long> a)
			{
				return callback.Add (new WeakDelegate (a));
			}

			public bool Remove<T> (Action<T, string, long> a)
			{
				return callback.Remove (new WeakDelegate (a));
			}
		}

		/// <summary>
		/// The subscriptions of one channel, keyed by the handler's message type,
		/// together with the timestamp of the last message routed on that channel.
		/// </summary>
		public class Decomposer : Dictionary<Type,subscription>
		{
			public long lasttimestamp = 0;
		}



		//
		// This is the key: mapping from 
		//    channel->(mapping from type of T -> to sets of delegates of Action<T,c,l>
		// Must always hold bound before locking p

		static Dictionary<string,Decomposer> bound = new Dictionary<string, Decomposer>();

        public static void NoConnect<T> (T ign) {} // do nothing on subscription connect
        public static void NoErr (PubnubClientError ce) {}

        public static void CheckChannel(string s)
        {
            if (s == null) throw new Exception("Invalid channel name: null");
            // These characters are refused in channel names.
            if (s.IndexOfAny(new char[] {'/', '\\', ',', ':'}) >= 0) throw new Exception("A channel name may not contain any of the following characters: ,/\\:");
        }

        //
        // Subscribe to a channel, using the matching T as a key. Optionally: don't connect to the client (useful for testing)
        // You can have as many <T> subscriptions as you want to a single channel.
		//

		public static void subscribe<T> (string channel, Action<T,string,long> handler, bool client)
		{
			if (handler == null)
				return;
            CheckChannel(channel);

			bool firstime = false;

			lock (bound) { // update the binding table quickly, don't wait for the network

				Decomposer perchannel=null;
				subscription perT = null;

				if (!bound.TryGetValue (channel, out perchannel)) {
					bound [channel] = perchannel = new Decomposer ();
					firstime = true;
				}

				if (!perchannel.TryGetValue (typeof(T), out perT)) {
					// first time we've seen this channel+T combo
					perchannel [typeof(T)] = perT = new subscription ();
				}

				// Add the handler into the perT information
				perT.Add<T> (handler);

			}
	

			// The network subscription is made only for a channel new to the table, and outside
			// the bound lock, which keeps the bound-before-p order.
			if (client && firstime) // subscribe to the client, if necessary
				lock (p)
					p.Subscribe<string> (channel, StringRouter, NoConnect<string>, NoErr);
		}

		public static void unsubscribe<T> (string channel, Action<T,string,long> handler, bool client)
		{
			if (handler == null)
				return;
            CheckChannel(channel);

			bool remove = false;

			lock (bound) { // update the binding table quickly, don't wait for the network
				
				Decomposer perchannel = null;
				if (!bound.TryGetValue (channel, out perchannel))
					return;

				subscription pert = null;
				if (!perchannel.TryGetValue (typeof(T), out pert))
					return;

				// Remove the handler from the perT information
				remove = pert.Remove<T> (handler) && pert.Empty && perchannel.Remove (typeof(T)) && !perchannel.Any () && bound.Remove (channel);
			}


			if (client && remove) // unsubscribe from the client, if necessary
				lock(p) p.Unsubscribe<string> (channel, StringRouter, NoConnect<string>, NoConnect<string>, NoErr);
		}

		static void StringRouter(string raw)
		{
			var all = JsonConvert.DeserializeObject<List<object>> (raw);
            // Incoming text is a JSON array of payload, timestamp and channel. Shorter arrays or a
            // null channel are ignored.
            if (all != null && all.Count >= 3 && all[2] != null)
            {
                var channel = all[2].ToString();
                long tm = Convert.ToInt64(all[1]);
                object o = all[0];
                _Route(o, channel, tm); // <- useful for testing, as well.
            }
		}

        /// <summary>
        /// Simulated messages carry this value. They skip the repeat check and leave lasttimestamp
        /// untouched.
        /// </summary>
        public const long AlwaysEmit = 9223372036854775805;

        public static void SimulatePublish(string channel, string sobject)
        {
            var o = JsonConvert.DeserializeObject<object>(sobject);
            _Route(o, channel, AlwaysEmit);
        }

		// Route an incoming packet

		static void _Route (object o, string channel, long tm)
		{
			if (string.IsNullOrEmpty (channel))
				return;

			Dictionary<Type,WeakDelegate[]> calls;

			lock(bound) // go through the table of who wants what, see if anyone cares
			{
				Decomposer decompaa=null;

				if (!(bound.TryGetValue (channel, out decompaa) && decompaa!=null && decompaa.Any ()))
                {
                    // no one wants this channel
					return;
                }

                // skip a message whose timestamp was already routed on this channel
                if (tm != AlwaysEmit)
                {
                    // Only the most recent timestamp is remembered. An immediate repeat is
                    // dropped, but an older message arriving after a newer one is routed again.
                    if (decompaa.lasttimestamp == tm) return;
                    decompaa.lasttimestamp = tm;
                }

				// The call lists are copied under the lock and invoked after it, so handlers may
				// subscribe or unsubscribe without blocking on the table.
				calls = decompaa.Where(dii=>!dii.Value.Empty).ToDictionary(dii=>dii.Key,dii=>dii.Value.CallList());
			}

			// Now, go through all the handlers subscribing to this thing

			foreach (var handlerarray in calls) {
				var handlerlist = handlerarray.Value;
				if (!handlerlist.Any())
					continue;

                object s = null;
                if (o == null || handlerarray.Key == typeof(object))
                {
                    s = o;
                    // A null payload given to a value-type handler becomes that type's default,
                    // for example 0 for int.
                    if (handlerarray.Key.IsValueType) s = Activator.CreateInstance(handlerarray.Key);
                }
                else
                {
                    string j = o.ToString();
                    if (handlerarray.Key == typeof(string))
                    {
                        s = j;
                    }
                    else
                    {
                        try
                        {
                            s = JsonConvert.DeserializeObject(j, handlerarray.Key);
                        }
                        catch (Exception)
                        {
                            // A payload that won't convert to this type skips only this type's
                            // handlers. Other types still receive it.
                            continue;
                        }
                    }
                }

                foreach (var handler in handlerlist)
                {
                    try
                    {
                        handler.DynamicInvoke(new object[] {s, channel, tm});
                    }
                    catch (Exception) { }
                }
			}
		}

        //
        // publish
        //

        public static void publish (string channel, object payload)
        {
            CheckChannel(channel);
			lock (p) p.Publish (channel, payload, NoConnect<object>, NoErr);
        }        
	}
}
