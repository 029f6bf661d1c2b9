/*
 * Code-behind for a contact list control whose data comes from an EmailMonitor, which is also
 * topgrid's data context. The repository session is set once and handed to the monitor. sendemail
 * works on the monitor's selected entries and the session's DB provider. createthisaccount asks
 * the monitor to create an account for the address of the clicked row.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using CT;
using CTData;
using BriveRex;

namespace MelneFen
{
  /// <summary>
  /// Interaction logic for whoswho.xaml
  /// </summary>
  public partial class whoswho: UserControl
  {
    public EmailMonitor MyMonitor
    {
      get;
      protected set;
    }
    public static Func<string, Action, Action<Exception>, bool> SaveFolder = null;

    Repository _sess=null;
    public whoswho ()
    {
      InitializeComponent();

      MyMonitor = new EmailMonitor();
      if(Session != null)
        MyMonitor.SetSession(Session);
      topgrid.DataContext = MyMonitor;

      // Rows sort by Address ascending, then by ContactStatus descending for equal addresses, then
      // by Description ascending.
      mylistview.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Address", ListSortDirection.Ascending));
      mylistview.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("ContactStatus", ListSortDirection.Descending));
      mylistview.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("Description", ListSortDirection.Ascending));
    }
    public Repository Session
    {
      get { return _sess; }
      // Set-once: null values and any value after the first are ignored. The first value is passed
      // to MyMonitor.SetSession.
      set
      {
        if(_sess != null || value == null)
          return;

        _sess = value;
        if(MyMonitor != null)
          MyMonitor.SetSession(value);
      }
    }
    /// <summary>
    /// A no-op by default; sendemail calls it only when the folder's container key is positive.
    /// </summary>
    public static Action PreSaveReferenced = ()=> { };
    /// <summary>
    /// Returns with no effect when there is no session or monitor, when no entry in pull_precurrent
    /// is selected, or when the DB provider or its container is missing.
    /// </summary>
    void sendemail (object sender, RoutedEventArgs e)
    {
      if(Session == null)
        return;
      if(MyMonitor == null)
        return;

      List<KnownEmail> lst = MyMonitor.pull_precurrent.Get().Where(j=>j.Selected).ToList();
      if(!lst.Any())
        return;

      CTDataProviderBase dp = Session.Get<CTDataProviderBase>("DB");

      if(dp == null || dp.MyContainer == null)
        return;

      bool single = lst.Count == 1;
      bool done = false;

      if(single)
        done = lst.First().Id <= 0;

      long dbid = dp.MyContainer.GetKey<long>();

      if(dbid > 0L)
        PreSaveReferenced();

      string body = MyMonitor.Body;
      // SelectAll and Copy move the text box selection, so its start and length are saved first
      // and restored after the whole body has been copied.
      if(!string.IsNullOrEmpty(body))
      {
        int n = textbody.SelectionStart;
        int l = textbody.SelectionLength;
        textbody.SelectAll();
        textbody.Copy();
        textbody.Select(n, l);
      }
    }
    void createthisaccount (object sender, RoutedEventArgs e)
    {
      Button b = sender as Button;
      if(b == null)
        return;

      KnownEmail ke = b.DataContext as KnownEmail;

      if(ke == null)
        return;

      string address = ke.Address;

      if(string.IsNullOrEmpty(address))
        return;

      if(MyMonitor == null)
        return;

      // The monitor receives a one-element list holding the address of the clicked button's
      // KnownEmail. Rows without an address return earlier and do nothing.
      MyMonitor.InvokeCreate(new string[]{address}.ToList());


    }
  }
}
