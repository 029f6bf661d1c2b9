/*
 * Represents one issue linked to an address as a selectable contact point whose ContactStatus is
 * always SubItem, so EmailMonitor's body gives it its own link. The constructor splits the
 * address, subscribes to the issue's changes and ties the selected flag to a Selected
 * notification.
 */
using System;
using System.Linq;
using CT;
using BriveRex;
using System.ComponentModel;

namespace CTData
{
    public class IssueContact : PropertyNotifier, IContactPoint
    {
        public string Address { get; private set; }
        public string ChannelAddress { get; private set; }
        public string ChannelType { get; private set; }
        public Issue MyIssue { get; private set; }
        public string FacialImage { get { return null; } }
        public string Name { get { return null; } }

        PullField<bool> pullf_selected = new PullField<bool>();
        public IssueContact(string addr,Issue i)
        {
            Address = addr;
            // An address with '!' is split at the first one only: "sms!a!b" gives type "sms" and
            // channel address "a!b"; otherwise the whole address is the channel address and the
            // type stays null.
            if ((addr == null) || !addr.Contains('!'))
                ChannelAddress = addr;
            else
            {
                var t = addr.Split(new char[] { '!' }, 2);
                ChannelType = t[0];
                ChannelAddress = t[1];
                
            }
            MyIssue = i;
            i.PropertyChanged += new PropertyChangedEventHandler(i_PropertyChanged);
            pullf_selected.MainThreadNotify = CheckSelected;
        }

        void CheckSelected()
        {
            _Raise("Selected");
        }

        void i_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null property name signals that all properties may have changed, so Description is
            // raised then too.
            if ((e.PropertyName == null) || (e.PropertyName == "Comment") || (e.PropertyName == "Description"))
                _Raise("Description");
        }
        public string Description
        {
            get
            {
                return String.Join(", ",new string[]{MyIssue.FullComment, MyIssue.Description});
            }
        }
        public bool Selected {
            get { return pullf_selected.Get(null); }
            set { pullf_selected.Set(value); }
        }
        public void OnModified(IMarkDirty m)
        {
            // Reading the flag with m ties m to it; a null m does nothing.
            if (m != null)
                pullf_selected.Get(m);
        }

        public string ContactStatus { get { return "SubItem"; } }


        public string PathInfo { get { return null; } }
    }
}
