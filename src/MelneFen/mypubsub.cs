/*
 * Adapts PubSub.Notifs to IPubSub, passing true as the extra argument on subscribe and
 * unsubscribe. The constructor is protected, so other code uses the shared instance.
 */
using System;
using System.Windows;
using CT;
using CTData;
using ctsettings=CT.Properties.Settings;

namespace MelneFen
{
    public class mypubsub : IPubSub
    {
        protected mypubsub() { }

        public void Publish(string channel, object obj)
        {
            PubSub.Notifs.publish(channel, obj);
        }
        public void Subscribe<T>(string channel, Action<T, string, long> handler)
        {
            PubSub.Notifs.subscribe<T>(channel, handler, true);
        }
        public void UnSubscribe<T>(string channel, Action<T, string, long> handler)
        {
            PubSub.Notifs.unsubscribe<T>(channel, handler, true);
        }

        public static mypubsub instance = new mypubsub();
    }
}
