using CT;
using Deadlock;
using System;
using System.Xml.Linq;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Windows.Documents;

namespace BriveRex
{
  /// <summary>
  /// Loads a document for its parent page and derives a paginator, a data snapshot and a signature
  /// from it, each as a pull property that reads pull_doc.
  /// </summary>
  public class DocMan
  {
    private XpsPage under;
    private FixedDocumentSequence fx = null;
    private DocumentPaginator pag = null;
    private bool alt = false;
    private PullProperty<XpsDoc> pull_doc = new PullProperty<XpsDoc>();
    public PullProperty<DocumentPaginator> pull_paginator = new PullProperty<DocumentPaginator>();
    internal PullProperty<XElement> pull_datacapture = new PullProperty<XElement>();
    internal PullProperty<string> pull_signature = new PullProperty<string>();
    /// <summary>
    /// The parent must not be null because every generator reads URLs, mysynch or ErrorHandler from
    /// it; the generators are wired last, after under and alt are set.
    /// </summary>
    public DocMan(XpsPage p, bool isalt)
    {
      if (p == null) throw new Exception("Must have a non-null XpsPage parent");
      under = p;
      alt = isalt;
      Pulls();
    }
    private void Pulls()
    {
      pull_datacapture.generate = compute_datacapture;
      pull_doc.generate = compute_doc;
      pull_paginator.generate = compute_paginator;
      pull_signature.generate = compute_signature;
    }
    private XpsDoc compute_doc(IMarkDirty m)
    {
      // Uses the alternate URL when alt is true, otherwise the effective URL; an empty URL clears
      // the held objects and returns null.
      string url = alt ? under.pull_alturl.Get(m) : under.pull_effectiveurl.Get(m);
      if (string.IsNullOrEmpty(url))
      {
        Clear();
        return null;
      }
      try
      {
        return XPSReader2.GetDoc(new Uri(url), m);
      }
      catch (Exception ex)
      {
        under.ErrorHandler(ex);
        return null;
      }
    }
    private DocumentPaginator compute_paginator(IMarkDirty m)
    {
      XpsDoc doc = pull_doc.Get(m);
      if (doc == null)
      {
        Clear();
        return null;
      }
      // Builds the sequence and paginator inside the parent's mysynch call and keeps them in fx
      // and pag as well as returning pag; a failure goes to ErrorHandler and returns null.
      return under.mysynch.Get<DocumentPaginator>(() =>
      {
        try
        {
          fx = doc.GetFixedDocumentSequence();
          pag = fx.DocumentPaginator;
          return pag;
        }
        catch (Exception ex)
        {
          under.ErrorHandler(ex);
          return null;
        }
      });
    }
    private XElement compute_datacapture(IMarkDirty m)
    {
      XpsDoc doc = pull_doc.Get(m);
      // With no document, returns null without calling ErrorHandler.
      if (doc == null) return null;
      try
      {
        return doc.GetSimpleDataSnapshot();
      }
      catch (Exception ex)
      {
        under.ErrorHandler(ex);
        return null;
      }
    }
    private string compute_signature(IMarkDirty m)
    {
      XpsDoc doc = pull_doc.Get(m);
      if (doc == null) return null;
      return doc.Signature;
    }

    /// <summary>
    /// Drops only the held sequence and paginator; the pull properties keep their generators.
    /// </summary>
    public void Clear()
    {
      pag = null;
      fx = null;
    }
  }
}
