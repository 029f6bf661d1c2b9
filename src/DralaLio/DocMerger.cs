/*
 * Shows one page of an XpsDoc as a Grid of three stacked layers: the page visual, a grid of
 * signature elements and diagonal watermark text. All three share one TransformGroup, so scaling
 * and flipping move them together. The constructor validates the page, builds SignData for each
 * sign element in the page's snapshot, and lets MergedSignature.From turn each one into controls.
 * It then forces layout, and TestReady raises PageReady once arrangement is valid and the
 * watermark reports ready.
 */
using CT;
using CTData;
using BriveRex;
using FormClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace DralaLio
{
  /// <summary>
  /// Hosts a DocumentPage's visual as the only visual child; the count is 0 and GetVisualChild
  /// returns null when no visual was supplied.
  /// </summary>
  public class PagePresenter : FrameworkElement
  {
    private Visual v = null;

    public PagePresenter(System.Windows.Documents.DocumentPage dp)
    {
      if(dp!=null)
      v = dp.Visual;
      if (v != null)
        this.AddVisualChild(v);
    }

    protected override Visual GetVisualChild(int index)
    {
      if (v == null || index!=0)
        return null;
      return v;
    }

    protected override int VisualChildrenCount
    {
      get { return v == null ? 0 : 1; }
    }
  }

  public class DocMerger : Grid
  {
    System.Windows.Documents.FixedDocumentSequence fd;
    PagePresenter dpage;
    Panel controls;
    DiagonalText wmb;
    XpsDoc xdoc;
    XElement snapshot;
    XElement certsign;
    XElement pagesnap;
    /// <summary>
    /// Base64 of the content hash; stays null when no entry on the page is signed, and is empty
    /// when the hash is missing, which makes signed entries show a thumbprint error.
    /// </summary>
    string dochash;
    public int totalpages;
    public Size mysize;

    public string WaterMark
    {
      get
      {
        if (wmb == null)
          return null;
        return wmb.Text;
      }
      set
      {
        if (wmb == null)
          return;
        wmb.Text = value;
      }
    }

    ScaleTransform scaleit;
    RotateTransform flipit;
    /// <summary>
    /// Rotates all layers 180 degrees through the shared transform; an unchanged value returns
    /// early.
    /// </summary>
    public bool Flip
    {
      get
      {
        return flipme;
      }
      set
      {
        if (flipme == value)
          return;
        flipme = value;
        flipit.Angle = flipme ? 180 : 0;
      }
    }

    /// <summary>
    /// Percentage zoom: below 100 the shared ScaleTransform shrinks every layer, above 100 the
    /// transform stays at 1 and only the watermark box shrinks.
    /// </summary>
    public double YScale
    {
      get
      {
        return yscale;
      }
      set
      {
        if (yscale == value)
          return;
        yscale = value;
        if (wmb != null)
        {
          wmb.Width = yscaled(mysize.Width);
          wmb.Height = yscaled(mysize.Height);
        }
        scaleit.ScaleX = scaleit.ScaleY = downscale();
      }
    }

    public bool ContainsSignatures
    {
      get { return sigs.Any(); }
    }

    private List<SignData> sigs = new List<SignData>();
    private bool hassigs = false;
    public int page = 0;
    private bool flipme = false;
    private double yscale = 100;

    TransformGroup transforms = new TransformGroup();

    /// <param name="pn1based">page number - 1 based.</param>
    public DocMerger(XpsDoc d, int pn1based)
    {
      // On any failure the constructor sets Error and returns with no children, so WaterMark then
      // reads null.
      this.page = pn1based;
      if (page < 1)
      {
        this.Error = "page must positive number.";
        return;
      }
      if (d == null)
      {
        this.Error = "XpsDoc cannot be null.";
        return;
      }
      this.xdoc = d;

      totalpages = xdoc.PageCount;
      mysize = new Size() { Height = xdoc.PageHeight, Width = xdoc.PageWidth };

      if (page > totalpages)
      {
        this.Error = "page requested is out of range (1 - " + totalpages + ")";
        return;
      }
      this.fd = xdoc.GetFixedDocumentSequence();
      var dm = fd.DocumentPaginator;
      var dp = dm.GetPage(page - 1);
      if (dp == null)
      {
        this.Error = "Unable to retrieve page " + page + " from the document";
        return;
      }

      #region transforms
      double s = downscale();
      scaleit = new ScaleTransform(s, s);
      transforms.Children.Add(scaleit);

      flipit = new RotateTransform(Flip ? 180 : 0);
      transforms.Children.Add(flipit);
      #endregion

      dpage = new PagePresenter(dp)
      {
        VerticalAlignment = System.Windows.VerticalAlignment.Top,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        Width = mysize.Width,
        Height = mysize.Height,
        LayoutTransform = transforms,
      };

      snapshot = xdoc.GetSimpleDataSnapshot();
      certsign = xdoc.GetCertifications();

      // Picks the page element whose number attribute equals the page as text, e.g. "3" for page
      // 3; when none matches, sigs stays empty and no signature layer is built.
      pagesnap = snapshot.Descendants("page").Attributes("number").Where(n => n.Value == page.ToString()).Select(c => c.Parent).FirstOrDefault();
      // we have the page snapshot.

      if (pagesnap != null)
      {
        sigs = pagesnap.Elements("sign").Select(j => SignData.From(j)).ToList();
        foreach (SignData s1 in sigs)
          s1.AddStatus(certsign);
        hassigs = sigs.Any(t => t.issigned);
      }

      if (hassigs)
      {
        byte[] ch = xdoc.ContentHash;
        if (ch == null || !ch.Any())
          dochash = string.Empty;
        else
          dochash = Convert.ToBase64String(ch);
      }

      if (sigs.Any())
      {
        controls = new Grid()
        {
          VerticalAlignment = System.Windows.VerticalAlignment.Top,
          HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
          Width = mysize.Width,
          Height = mysize.Height,
          LayoutTransform = transforms,
        };
        foreach (SignData s1 in sigs)
        {
          List<FrameworkElement> ls = MergedSignature.From(s1, dochash);
          foreach (FrameworkElement e in ls)
            controls.Children.Add(e);
        }
      }

      wmb = new DiagonalText()
      {
        Width = yscaled(mysize.Width),
        Height = yscaled(mysize.Height),
        LayoutTransform = transforms,
        VerticalAlignment = System.Windows.VerticalAlignment.Top,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
      };

      // Later Grid children draw on top, so the watermark covers the signatures, which cover the
      // page.
      this.Children.Add(dpage);
      if (controls != null)
        this.Children.Add(controls);
      this.Children.Add(wmb);
      this.LayoutUpdated += DocMerger_LayoutUpdated;
      wmb.TextReady += DocMerger_LayoutUpdated;
      Prepare();
    }

    public void Prepare()
    {
      // Runs layout with unlimited space before the element sits in a window, so IsArrangeValid
      // can become true.
      this.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
      this.Arrange(new Rect(new Point(0, 0), this.DesiredSize));
      this.UpdateLayout();
    }

    private void DocMerger_Loaded(object sender, RoutedEventArgs e)
    {
      this.Loaded -= DocMerger_Loaded;
      TestReady();
    }

    private void DocMerger_LayoutUpdated(object sender, EventArgs e)
    {
      TestReady();
    }

    /// <summary>
    /// Watermark size for YScale above 100: at 200, a width of 800 becomes 400; otherwise
    /// unchanged.
    /// </summary>
    public double yscaled(double d)
    {
      if (YScale > 100)
        return 100 * d / YScale;
      return d;
    }

    /// <summary>
    /// Transform factor: YScale 50 gives 0.5; 100 or more gives 1, so the page is never enlarged.
    /// </summary>
    public double downscale()
    {
      if (YScale < 100)
        return YScale / 100;
      return 1;
    }

    /// <summary>
    /// Detaches the LayoutUpdated handler once ready, so later layout passes stop raising PageReady
    /// through it.
    /// </summary>
    private void TestReady()
    {
      if (IsPageReady)
      {
        this.LayoutUpdated -= DocMerger_LayoutUpdated;
        RaisePageReady();
      }
    }
    public bool IsPageReady
    {
      get
      {
        if (!IsArrangeValid) return false;
        return wmb.IsReady;
      }
    }

    /// <summary>
    /// Names the first of loaded, measured and arranged that is not yet true.
    /// </summary>
    public string WhyNotReady()
    {
      if (!IsLoaded) return "Element has not been loaded.";
      if (!IsMeasureValid) return "Measure of controls is not valid.";
      if (!IsArrangeValid) return "Arragement of controls not invalid.";
      return "Not sure why we aren't ready.";
    }

    public string Error { get; private set; }

    /// <summary>
    /// When IsLoaded and all images and such have been serialized.
    /// </summary>
    public event EventHandler<EventArgs> PageReady
    {
      // A handler added after the page is already ready is called at once, so it does not miss the
      // event.
      add
      {
        _PR += value;
        if (IsPageReady)
          value(this, new EventArgs());
      }
      remove
      {
        _PR -= value;
      }
    }
    private event EventHandler<EventArgs> _PR;
    internal void RaisePageReady()
    {
      if (_PR != null)
        _PR(this, new EventArgs());
    }
  }
}
