/*
 * Turns LINQ to XML change events into weakly held listener calls. AddWeakListener puts one
 * XClosure on an element as an annotation and hooks its Changed event. XClosure then fires through
 * the shared XmlChanges instance, always with the top element as the source.
 */
using System;
using System.Xml.Schema; 
using System.Xml.Linq; 
using System.Collections.Concurrent;
using CT.Net;
using CT; 

namespace CT
{
  public class XmlChangeArgs : EventArgs
  {
    public XObject affected;
    public XObjectChange ObjectChange;
    public XmlChangeArgs(XObject ob, XObjectChange ch) { affected = ob; ObjectChange = ch; }
  }

  /// <summary>
  /// A static property system update mechanism.
  /// </summary>
  public class XmlChanges : EventManager
  {
    public static XmlChanges EventManager = new XmlChanges();
    public void AddListener(object source, XmlChangeEventHandler handler)
    {
      _AddListener(source, handler);
    }

    public void RemoveListener(object source, XmlChangeEventHandler handler)
    {
      _RemoveListener(source, handler);
    }

    public void Fire(object source, XmlChangeArgs args)
    {
      _Fire(source, args);
    }

    /// <summary>
    /// Since XSource is annotatable, it's very easy to arrange this...  Exactly one definition per XSource object.
    /// </summary>
    public class XClosure
    {
      public XElement main;
      public XClosure(XElement mn) { main = mn; }

      /// <summary>
      /// actualsrc is the node that changed, which can be a descendant because XObject.Changed is
      /// also raised on ancestors. Firing with main as the source reaches the listeners registered
      /// on the top element.
      /// </summary>
      public void Handler(object actualsrc, XObjectChangeEventArgs e)
      {
        XmlChanges.EventManager.Fire(main, new XmlChangeArgs(actualsrc as XObject, e.ObjectChange));
      }
    }

    /// <summary>
    /// Any earlier closure is unhooked and removed first, so the element keeps one Handler. Without
    /// this, each call would add another Handler and listeners would fire repeatedly.
    /// </summary>
    public void AddWeakListener(XElement top, XmlChangeEventHandler handler)
    {
      XClosure clo = top.Annotation<XClosure>();
      if (clo != null)
      {
        top.Changed -= clo.Handler;
        top.RemoveAnnotations<XClosure>();
      }
      clo = new XClosure(top);
      top.AddAnnotation(clo);
      top.Changed += clo.Handler;
      AddListener(top, handler);
    }
  }
}
