// Stand-in for the PubNub 3.x messaging client (outside code, not served by any registry here).
// Only the members the program calls (PubSub.Notifs): a client keyed by publish/subscribe keys,
// Subscribe/Unsubscribe/Publish on channels. Messages go to the subscribers of the same
// subscribe key within this process, each delivered on a pool thread as the client's JSON array
// [message, timetoken, channel].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PubNubMessaging.Core
{
	public class PubnubClientError
	{
		public string Message;
		public string Channel;
	}

	public class Pubnub
	{
		static readonly List<Pubnub> clients = new List<Pubnub>();
		static long lasttoken = DateTime.UtcNow.Ticks;

		readonly string pubkey, subkey;
		readonly Dictionary<string, List<Action<string>>> subs = new Dictionary<string, List<Action<string>>>();

		public Pubnub(string publishKey, string subscribeKey)
		{
			pubkey = publishKey;
			subkey = subscribeKey;
			lock (clients) clients.Add(this);
		}

		public void Subscribe<T>(string channel, Action<T> userCallback, Action<T> connectCallback, Action<PubnubClientError> errorCallback)
		{
			lock (subs)
			{
				if (!subs.TryGetValue(channel, out var l)) subs[channel] = l = new List<Action<string>>();
				l.Add(s => userCallback((T)(object)s));
			}
			Task.Run(() => connectCallback((T)(object)JsonConvert.SerializeObject(new object[] { 1, "Connected", channel })));
		}

		public void Unsubscribe<T>(string channel, Action<T> userCallback, Action<T> connectCallback, Action<T> disconnectCallback, Action<PubnubClientError> errorCallback)
		{
			lock (subs) subs.Remove(channel);
			Task.Run(() => disconnectCallback((T)(object)JsonConvert.SerializeObject(new object[] { 0, "Unsubscribed", channel })));
		}

		public bool Publish(string channel, object message, Action<object> userCallback, Action<PubnubClientError> errorCallback)
		{
			long token = Interlocked.Increment(ref lasttoken);
			string packet = JsonConvert.SerializeObject(new object[] { message, token, channel });
			List<Action<string>> to;
			lock (clients)
				to = clients.Where(c => c.subkey == subkey).SelectMany(c => { lock (c.subs) return c.subs.TryGetValue(channel, out var l) ? l.ToList() : new List<Action<string>>(); }).ToList();
			Task.Run(() =>
			{
				foreach (var cb in to) cb(packet);
				userCallback(JsonConvert.SerializeObject(new object[] { 1, "Sent", token.ToString() }));
			});
			return true;
		}
	}
}
