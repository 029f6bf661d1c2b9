/*
 * Renders a DNA description given as XML text by handing it, with the data context, to the
 * in-process "RenderDNA" call and showing the returned element; when it cannot, it shows a text
 * message instead.
 */
using System;
using System.Windows;  //DependencyPropertyChangedEventArgs
using System.Windows.Controls;
using CTDev;
using System.Windows.Resources;
using System.Xml.Linq;
using CT;
using System.Threading.Tasks;
using System.Windows.Markup;  //ContentProperty
namespace BriveRex
{
  /// <summary>
  /// XAML child content of the element is assigned to DnaBinding.
  /// </summary>
  [ContentProperty("DnaBinding")]
  public class DnaRender : ContentControl
  {
    string mydna;
    [DevProperty(MultiLine=true)]
    public string DnaBinding
    {get{return mydna;}
      set
      {mydna = value;
        // Redraw is started without awaiting, since a property setter cannot await.
        var _ = Redraw();
      }
    }
    public DnaRender() : base()
    {Width = double.NaN;Height=double.NaN;
      MinWidth = 100;
      MinHeight = 10;
      Loaded += DnaRender_Loaded;
      DataContextChanged += DnaRender_DataContextChanged;
      ContextMenuSetup.InitContextMenu(this);
      CTDevSupport.PrepareDevelopment(this);
      CTDevSupport.PrepareMouseDevelopment(this);
    }

    private async void DnaRender_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {await Redraw();}

    private async void DnaRender_Loaded(object sender, RoutedEventArgs e)
    {await Redraw();}
    /// <summary>
    /// Runs on every DnaBinding set, on Loaded and on each data context change; each failing step
    /// stops early with a message in Content.
    /// </summary>
    private async Task Redraw()
    {if (string.IsNullOrWhiteSpace(mydna))
      {Content = "No dna binding defined.";return;}
      XElement x;
      try{x = XElement.Parse(mydna);}
      catch(Exception ex)
      {Content = "Invalid XML in DnaBinding: "+ex.Message;return;}
      var cx = DataContext as CTDataProviderBase;
      if (cx == null)
      {Content = "No data context present";return;}
      var frm = await Repository.InProcess.Call<XElement,bool,Task<FrameworkElement>>("RenderDNA",x,cx.IsMainFolder);
      Content = frm;
    }
  }
}
