/*
 * Sorts issues and builds the contact choices that an editable combo box shows for an issue's
 * editor list or notify list. IssueSorter orders issues by base comment, then group id, then hex
 * serial. PossibleContacts reads the issue's comma-separated list and turns it into ContactChoice
 * items: the current entries, the common choices, "Anyone" and "Other". Each item gets
 * PossibleContacts' Add or Remove callback, so checking an item or typing text writes a rebuilt
 * list back to Issue.Editor or Issue.Notify. ContactChoice derives its Plus text and Verified flag
 * by resolving its entry to an email address. Each constructor calls Pulls before anything else,
 * so every pull property has its compute method and notifier before it is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CT;

namespace BriveRex
{
    /// <summary>
    /// Compare issues in order to make their presentation match.
    /// </summary>
    public class IssueSorter : IComparer<Issue>
    {
        /// <summary>
        /// Passed to every Get call in Compare, so reads made while sorting go through this handle.
        /// </summary>
        private IMarkDirty m;
        /// <summary>
        /// The new comparator
        /// </summary>
        /// <param name="a"></param>
        public IssueSorter(IMarkDirty a)
        {
            m = a;
        }
        /// <summary>
        /// Compare
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public int Compare(Issue x, Issue y)
        {
            // A null issue sorts before any non-null one. Two nulls are the same reference, so
            // they compare as equal here.
            if (object.ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            // string.Compare is culture-sensitive and places a null comment before any non-null
            // comment. Group id and serial only break ties.
            int a = string.Compare(x.pull_xbasecomment.Get(m), y.pull_xbasecomment.Get(m));
            if (a != 0) return a;
            a = x.pull_groupid.Get(m).CompareTo(y.pull_groupid.Get(m));
            if (a != 0) return a;
            return x.pull_hexserial.Get(m).CompareTo(y.pull_hexserial.Get(m));
        }
    }
    /// <summary>
    /// How is presented in combo box
    /// </summary>
    public class ContactChoice : PropertyNotifier
    {
        /// <summary>
        /// Verify valid accounts
        /// </summary>
        public IUserManager resolver;
        /// <summary>
        /// Data context used to resolve indirect addresses
        /// </summary>
        public CTDataProviderBase dc;
        /// <summary>
        /// Backing value for Choice. It changes only in the constructor or when text is typed into
        /// the "Other" entry.
        /// </summary>
        private string choice;
        /// <summary>
        /// Term meaning other item
        /// </summary>
        public const string OtherLingo = "Other";
        /// <summary>
        /// Create
        /// </summary>
        /// <param name="s"></param>
        /// <param name="c"></param>
        public ContactChoice(string s, bool c)
        {
            // Wires the generators first. They read choice lazily, so assigning it afterwards is
            // fine.
            Pulls();
            choice = s;
            chk = c;
        }
        /// <summary>
        /// What to add when Add clicked
        /// </summary>
        public Action<string> Add = (string val) => { };
        /// <summary>
        /// What to remove when item checked or unchecked
        /// </summary>
        public Action<string> Remove = (string val) => { };
        /// <summary>
        /// The real data
        /// </summary>
        public string Choice
        {
            get
            {
                return choice;
            }
            set
            {
                // Only the "Other" entry of an editable list accepts typed text. Once the text is
                // stored, IsAdd turns false, so later edits fall through to raiseall, which
                // republishes the old values.
                if (!string.IsNullOrEmpty(value) && IsAdd && Change)
                {
                    choice = value;
                    Add(choice);
                }
                else raiseall();
            }
        }
        private PullProperty<string> pull_plus = new PullProperty<string>();
        private string compute_plus(IMarkDirty m)
        {
            // Checks run in this order: empty, "Other", direct email, "Anyone", then indirect
            // lookup. For example, a role name that maps to no address yields the "Not yet
            // associated" text.
            string ch = choice;
            if (string.IsNullOrEmpty(ch)) return ch;
            if (ch == OtherLingo)
            {
                return "To insert a contact not found in this list, go to the combo box's text area and type it there.";
            }
            if (Issue.GoodEmail(ch))
            {
                // Uses the same handle m as this computation, so Plus depends on the verification
                // result.
                if (pull_verified.Get(m)) return "Maps to registered account '" + ch + "'.";
                return "Maps to unregistered email '" + ch + "'.";
            }
            if (ch == "Anyone") return "If checked, all restrictions on who may edit the issue will be removed";
            string ea = Issue.IndirectEmail(m, dc, ch);
            if (string.IsNullOrEmpty(ea)) return "Not yet associated with a valid email address";
            if (pull_verified.Get(m)) return "Maps to registered account '" + ea + "'.";
            return "Maps to unregistered email '" + ea + "'.";
        }
        private void CheckPlus()
        {
            _Raise("Plus");
        }
        /// <summary>
        /// Generated informative title for this item.
        /// </summary>
        public string Plus
        {
            // Read with a null handle, unlike the compute methods, which pass their own m.
            get { return pull_plus.Get(null); }
        }
        /// <summary>
        /// This item is the one that should be used with text changes
        /// </summary>
        public bool IsAdd
        {
            get { return Choice == OtherLingo; }
        }
        /// <summary>
        /// This is a role-name
        /// </summary>
        public bool IsRole { get; internal set; }
        /// <summary>
        /// True if choices are to mean add/remove items
        /// </summary>
        public bool Change { get; internal set; }
        private bool chk = false;
        /// <summary>
        /// If is enabled then this determines if is checked or not.
        /// If not enable then irrelevant.
        /// </summary>
        public bool Checked
        {
            get
            {
                // The "Other" entry never shows as checked.
                if (IsAdd) return false;
                return chk;
            }
            set
            {
                // Setting the same value does nothing and calls no callback.
                if (chk == value) return;
                // A locked item refuses the toggle. chk stays unchanged, and the background
                // raiseall pushes the old state back to the control.
                if (!Change) TrackedJob.SchedBackground(raiseall);
                else if (IsAdd)
                {
                    Add(Choice);
                    TrackedJob.SchedBackground(raiseall);
                }
                else { chk = value; if (chk) Add(Choice); else Remove(Choice); }
            }
        }
        private PullProperty<bool> pull_verified = new PullProperty<bool>();
        /// <summary>
        /// True if email corresponds to a CT declared account or if is role.
        /// </summary>
        public bool Verified
        {
            get
            {
                return pull_verified.Get(null);
            }
        }
        private void CheckVerified()
        {
            _Raise("Verified");
        }
        private bool compute_verified(IMarkDirty m)
        {
            // Roles and "Anyone" count as verified without any lookup. A non-email entry must
            // first resolve through IndirectEmail.
            if (string.IsNullOrEmpty(choice)) return false;
            if (IsRole) return true;
            if (choice == "Anyone") return true;
            string ch = choice;
            if (!Issue.GoodEmail(ch))
            {
                ch = Issue.IndirectEmail(m, dc, choice);
                if (string.IsNullOrEmpty(ch)) return false;
            }
            // Without a resolver, nothing can be verified.
            if (resolver == null) return false;
            User[] u = resolver.GetUsers(m, ch);
            if (u == null || u.Length == 0) return false;
            // Only the first user returned is checked. An Id of 0 counts as unverified.
            return u.First().Id != 0;
        }
        private void Pulls()
        {
            pull_plus.generate = compute_plus;
            pull_plus.MainThreadNotify = CheckPlus;
            pull_verified.generate = compute_verified;
            pull_verified.MainThreadNotify = CheckVerified;
        }
    }
    /// <summary>
    /// Must be stored in WPF ComboBox when being editable for persistance of text.
    /// </summary>
    public class PossibleContacts : PropertyNotifier
    {
        /// <summary>
        /// Where list shows
        /// </summary>
        public static Action OnAddOther = null;
        /// <summary>
        /// Holds the raw list string from the issue, either editors or notify depending on
        /// DoEditors.
        /// </summary>
        private PullProperty<string> pull_current = new PullProperty<string>();
        /// <summary>
        /// Author, or user if there is no author, captured by compute_choices. Add keeps it in a
        /// non-empty editors list, and Remove refuses to drop it.
        /// </summary>
        private string includeWhenNotEmpty = null;
        /// <summary>
        /// True to manage the issue editor property.
        /// False to manage the notify list property.
        /// </summary>
        public bool DoEditors { get; private set; }
        /// <summary>
        /// The issue affected
        /// </summary>
        public Issue Extends { get; private set; }
        /// <summary>
        /// Create
        /// </summary>
        public PossibleContacts(Issue extnd, bool doeditors)
        {
            Extends = extnd;
            DoEditors = doeditors;
            Pulls();
        }
        private string compute_current(IMarkDirty m)
        {
            if (Extends == null) return null;
            if (DoEditors) return Extends.pull_editor.Get(m);
            return Extends.pull_raw_notify.Get(m);
        }
        /// <summary>
        /// String of what to show in box.
        /// What is selected is shown in blue and is part of c.list.
        /// </summary>
        public string Current
        {
            get { return pull_current.Get(null); }
        }
        private void CheckCurrent()
        {
            _Raise("Current");
        }
        private void ComboInsert(string ignored)
        {
            // Exceptions thrown by the handler are swallowed, so a failing UI callback cannot
            // break an Add.
            if (OnAddOther == null) return;
            try
            {
                OnAddOther();
            }
            catch { }
        }
        private void Add(string itm)
        {
            if (string.IsNullOrEmpty(itm)) return;
            itm = itm.Trim();// no spaces as barrier
            if (string.IsNullOrEmpty(itm)) return;
            // Same literal as ContactChoice.OtherLingo. The typed word "Other" only opens the
            // insert path.
            if (itm == "Other")
            {
                ComboInsert(itm);
                return;
            }
            Issue ie = Extends;
            if (ie == null) return;
            // Splits on commas and semicolons and removes case-insensitive duplicates, then adds
            // each part. For example, "a@x; b@x,A@x" leads to Add("a@x") and Add(" b@x"), and the
            // recursion trims the second part.
            if (itm.IndexOfAny(new char[] { ',', ';' }) >= 0)// list of items
            {
                foreach (string s in itm.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.CurrentCultureIgnoreCase))
                {
                    Add(s);
                }
                return;
            }
            bool doe = DoEditors;
            // Choosing "Anyone" for editors clears the whole restriction rather than storing the
            // word.
            if (doe && itm == "Anyone")
            {
                ie.Editor = null;
                return;
            }
            string str = pull_current.Current;
            List<string> list = new List<string>();
            // The stored list is comma-separated. An entry already present, ignoring case, leaves
            // the issue untouched.
            if (string.IsNullOrEmpty(str)) list.Add(itm);
            else
            {
                list = str.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (list.Any(j => string.Equals(j, itm, StringComparison.CurrentCultureIgnoreCase))) return;// ignore already present
                list.Add(itm);
            }
            // With author "me@x" and an empty list, adding "you@x" stores "you@x,me@x".
            if (doe && includeWhenNotEmpty != null)
            {
                if (!list.Contains(includeWhenNotEmpty, StringComparer.CurrentCultureIgnoreCase)) list.Add(includeWhenNotEmpty);
            }
            str = string.Join(",", list.ToArray());
            if (doe) ie.Editor = str;
            else
            {
                ie.Notify = str;
                // For a sticky issue, or one whose main page ord is "$discloselist", a notify
                // addition may also set Match. This happens only when Match is empty and the user
                // confirms.
                if ((ie.IsSticky || (ie.MainFPO??new FormPageOrd()).ord == "$discloselist") && string.IsNullOrEmpty(ie.Match) && Issue.PromptUser("Set '" + itm + "' as the one who should resolve this issue?",true)) ie.Match = itm;
            }
        }
        private void Remove(string itm)
        {
            if (string.IsNullOrEmpty(itm)) return;
            itm = itm.Trim();// no spaces as barrier
            if (string.IsNullOrEmpty(itm)) return;
            Issue ie = Extends;
            if (ie == null) return;
            string str = pull_current.Current;
            if (string.IsNullOrEmpty(str)) return;
            if (itm.IndexOfAny(new char[] { ',', ';' }) >= 0)// list of items
            {
                foreach (string s in itm.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.CurrentCultureIgnoreCase))
                {
                    Remove(s);
                }
                return;
            }
            bool doe = DoEditors;
            // Removing the protected author or user writes nothing. Marking pull_editor dirty
            // makes the list be recomputed, so the unchecked item reappears.
            if (doe && string.Equals(itm, includeWhenNotEmpty, StringComparison.CurrentCultureIgnoreCase))
            {
                ie.pull_editor.SetDirty();
                return;
            }
            List<string> list = str.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // If nothing matched, the issue is not written.
            if (list.RemoveAll(j => string.Equals(j, itm, StringComparison.CurrentCultureIgnoreCase)) == 0) return;// nothing to do
            str = string.Join(",", list.ToArray());
            if (doe) ie.Editor = str;
            else ie.Notify = str;
        }
        private IEnumerable<ContactChoice> compute_choices(IMarkDirty m)
        {
            Issue ie = Extends;
            if (ie == null) return null;
            // This assignment is a side effect that Add and Remove rely on, so choices must be
            // computed before it takes effect.
            includeWhenNotEmpty = ie.pull_author.Get(m)??ie.pull_user.Get(m);
            string str = pull_current.Get(m);
            List<string> cur = new List<string>();
            // Empty parts are kept here, unlike in Add and Remove. Duplicates are collapsed
            // ignoring case.
            if (!string.IsNullOrEmpty(str)) cur = str.Split(new char[] { ',' }).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            var mgr = Repository.InProcess.Get<IUserManager>(MarkDirty.GetHandle(m),"BankBoxPortal");
            // Common choices minus the current entries become the unchecked items offered for
            // adding.
            HashSet<string> hsc = new HashSet<string>(ie.pull_commonchoices.Get(m).ToList());
            bool doe = DoEditors;
            bool eae = true;
            // The notify list is always editable. The editor list follows the issue's editability.
            if (doe) eae = ie.pull_propertieseditable.Get(m);
            CTDataProviderBase dc = ie.pull_datacontext.Get(m);
            List<ContactChoice> r = new List<ContactChoice>();
            foreach (string s in cur)
            {
                hsc.Remove(s);
                // Current entries start checked and carry only Remove. When editing is off, Change
                // is false and they cannot be toggled.
                r.Add(new ContactChoice(s, true) { dc=dc, resolver = mgr, Change = eae, Remove = Remove  });
            }
            if (eae)
            {
                r.AddRange(hsc.Select(cci => new ContactChoice(cci, false) {dc=dc, resolver = mgr, Change = true, Add = Add }));
            }
            // Non-role entries come before roles. Within each group, entries are in culture order.
            r.Sort((ac1, ac2) => {
                    if (ac1.IsRole == ac2.IsRole) return string.Compare(ac1.Choice, ac2.Choice);
                    if (ac1.IsRole) return 1;
                    return -1;
            });
            if (doe)
            {
                // An empty editor list shows a locked, checked "Anyone". Otherwise an unchecked
                // "Anyone" is offered, whose Add clears the editors.
                if (!cur.Any()) r.Insert(0, new ContactChoice("Anyone", true) {Change=false });
                else if (eae) r.Insert(0, new ContactChoice("Anyone", false) { Change = true, Add = Add });
            }
            // "Other" always goes last and routes to ComboInsert, which calls OnAddOther.
            if (eae) r.Add(new ContactChoice("Other", false) { Change = true, Add = ComboInsert });
            return r;
        }
        private PullCollection<ContactChoice> pull_choices = new PullCollection<ContactChoice>();
        /// <summary>
        /// List from which selected items to show below.
        /// </summary>
        public IList<ContactChoice> Choices
        {
            get { return pull_choices.collection; }
        }
        private void CheckChoices()
        {
            _Raise("Choices");
        }
        private PullProperty<string> pull_show = new PullProperty<string>();
        private string compute_show(IMarkDirty m)
        {
            // An empty notify list shows as empty, and an empty editor list shows "Anyone".
            string s = pull_current.Get(m);
            if (!string.IsNullOrEmpty(s)) return s;
            if (!DoEditors) return s;
            return "Anyone";
        }
        /// <summary>
        /// When storing text, add it as a choice.
        /// </summary>
        public string Show
        {
            get
            {
                return pull_show.Get(null);
            }
            set
            {
                // Typed text goes through the same Add path as checking an item. Show is then
                // re-raised in the background to refresh the box text.
                Add(value);
                TrackedJob.SchedBackground(CheckShow);
            }
        }
        private void CheckShow()
        {
            _Raise("Show");
        }
        private void Pulls()
        {
            pull_choices.generate = compute_choices;
            pull_choices.MainThreadNotify = CheckChoices;
            pull_current.generate = compute_current;
            pull_current.MainThreadNotify = CheckCurrent;
            pull_show.generate = compute_show;
            pull_show.MainThreadNotify = CheckShow;
        }
    }
}
