/*
 * A dialog that lists signing identities derived from an XML document of "sign" elements supplied
 * as a pull property. Edit wires the pull field and the records collection, binds the tree to
 * Records and shows the window. compute_records converts each "sign" descendant with SignRec.From
 * and groups the results by identityKey into SigningIdentity objects. The shared window sigwin is
 * created on the first EditSignatures call and reused afterwards, with its title, about object and
 * data replaced. Closing hides it and clears its data, and locating a sign forwards the record and
 * the about object to FeaturePosition.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CT;
using BriveRex;
using System.Xml.Linq;

namespace MelneFen
{
	/// <summary>
	/// Interaction logic for signatures.xaml
	/// </summary>
	public partial class signatures : Window, INotifyPropertyChanged
	{
		public signatures()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Set only when sigwin is first created, so a findpage passed on later EditSignatures
		/// calls is ignored.
		/// </summary>
		public Action<SignRec,object> FeaturePosition = null;
		private void CancelDialog(object sender, RoutedEventArgs e)
		{
			DownMe();
		}
		/// <summary>
		/// Clears the list, the pulled data and about, so a hidden window keeps no reference to the
		/// last form.
		/// </summary>
		internal void DownMe()
		{
			Hide();
			signersList.ItemsSource = null;
			pullf_signshot.Set(null);
			about = null;
		}

		protected void OnLocateSign(SignRec r)
		{
			if (FeaturePosition == null)
			{
				Message.Show("Don't know how to locate signatures");
			}
			else FeaturePosition(r,about);
		}
		private IEnumerable<SigningIdentity> compute_records(IMarkDirty m)
		{
			// Returns null when no property is set or it yields no root; both Get calls receive m.
			PullProperty<System.Xml.Linq.XElement> toedit = pullf_signshot.Get(m);
			if (toedit == null)
				return null;
			System.Xml.Linq.XElement root = toedit.Get(m);
			if (root == null)
				return null;
			List<SignRec> flatten = root.Descendants("sign").Select(k => SignRec.From(k)).ToList();
			// Records with equal identityKey become one SigningIdentity, with groups in the order
			// their keys first appear.
			return flatten.GroupBy(c => c.identityKey).Select(c => new SigningIdentity { spots = c.ToList() }).ToList();

		}
		private void CheckRecords()
		{
			_Raise("Records");
		}
		public IList<SigningIdentity> Records
		{
			get
			{
				return pull_records.collection;
			}
		}

		public class SigningIdentity
		{
			public string Description
			{
				get
				{
					// Taken from the first spot; null when spots is empty.
					return spots.Select(k => k.description).FirstOrDefault();
				}
			}
			public string identityKey
			{
				get
				{
					return spots.Select(k => k.identityKey).FirstOrDefault();
				}
			}
			public string SpotCount
			{
				get
				{
					int howmany = spots.Count;
					return howmany == 1 ? "1 spot" : (howmany.ToString() + " spots");
				}
			}
			public string Where
			{
				get
				{
					// Distinct pages in ascending order, so spots on pages 3, 1 and 3 give "Pg
					// 1,3".
					List<int> pages = spots.Select(j => j.pagenumber).Distinct().OrderBy(k => k).ToList();
					if (pages.Count == 0)
						return string.Empty;
					return "Pg " + string.Join(",", pages);
				}
			}

			public string EAddress { get; set; }
			public string Status
			{
				get
				{
					if (spots.Count == 0)
						return string.Empty;
					int did = spots.Count(c => c.IsSigned);
					// Integer division truncates, so 2 signed out of 3 gives "66% completed.".
					return (did * 100 / spots.Count).ToString() + "% completed.";
				}
			}
			public List<SignRec> spots { get; set; } = new List<SignRec>();
		}

		// For the client to retrieve the about
		public object about { get; set; }

		private CT.PullField<CT.PullProperty<System.Xml.Linq.XElement>> pullf_signshot = new CT.PullField<CT.PullProperty<System.Xml.Linq.XElement>>();
		private PullCollection<SigningIdentity> pull_records = new PullCollection<SigningIdentity>();
		/// <summary>
		/// Runs at every Edit and reassigns the same handlers each time.
		/// </summary>
		private void Pulls()
		{
			pullf_signshot.MainThreadNotify = MarkDirty.DoNothing;
			pull_records.generate = compute_records;
			pull_records.MainThreadNotify = CheckRecords;
		}

		internal static signatures sigwin = null;

		public void Edit(string clogin, CT.PullProperty<System.Xml.Linq.XElement> toedit)
		{
			Pulls();
			pullf_signshot.Set(toedit);
			signersList.SetBinding(TreeView.ItemsSourceProperty, new System.Windows.Data.Binding("Records") { Source = this, Mode = System.Windows.Data.BindingMode.OneWay });
			// The locate handler is assigned on SignRec itself and is reassigned on each Edit.
			SignRec.OnLocate = this.OnLocateSign;
			this.ShowReliably();
		}
		public static void EditSignatures(string clogin, string title, object form, CT.PullProperty<System.Xml.Linq.XElement> sigdata, Window par,Action<SignRec,object> findpage)
		{
			if (sigwin == null)
			{
				sigwin = new signatures();
				// The owner and the locate callback are applied only when the window is created.
				if (par != null)
					sigwin.Owner = par;
				if (findpage != null)
					sigwin.FeaturePosition = findpage;
			}
			if (!string.IsNullOrWhiteSpace(title))
				sigwin.Title = "Signatures - " + title;
			sigwin.about = form;
			sigwin.Edit(clogin, sigdata);
		}
		public static void StopEditingSignatures()
		{
			sigwin?.DownMe();
		}

		private void WhenClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			e.Cancel = true;
			DownMe();
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
		{
			add { PropertyChanges.EventManager.AddListener(this, value); }
			remove { PropertyChanges.EventManager.RemoveListener(this, value); }
		}
		internal void _Raise(string s)
		{
			PropertyChanges.EventManager.Fire(this, new PropertyChangedEventArgs(s));
		}
	}

}
