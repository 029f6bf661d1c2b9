/*
 * WPF window that gives callers its content area and implements IWindow, so they can show, hide
 * and set its data; a close request only hides it.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using BriveRex;

namespace MelneFenView
{
  public partial class PropertyWindow : Window, IWindow
  {
    public PropertyWindow()
    {
      InitializeComponent();
    } // constructor

    public ContentControl ContentHolder { get { return ContentHolderCtrl; } }

    void PropertyWindowClosing(object sender, CancelEventArgs e)
    {
      // Cancelling the close and then hiding keeps this instance alive, so it can be shown again.
      e.Cancel = true;
      Hide();
    } // PropertyWindowClosing (event)

    void IWindow.Show() { this.ShowReliably(); }
    object IWindow.DataContext { get { return DataContext; } set { DataContext = value; } }
    object IWindow.Tag { get { return Tag; } set { Tag = value; } }
    void IWindow.Hide() { Hide(); }
  } // class PropertyWindow
} // namespace MelneFenView
