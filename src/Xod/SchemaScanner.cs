/*
 * Loads a DTD or XSD by path, shares each result through a static per-path cache, and validates
 * XML elements against it, collecting errors. While a fetch is in progress, the cache entry for a
 * path is a OneShotEvent. EndGet then swaps that event for the DTD text, the compiled XmlSchemaSet
 * or an Exception, and fires the event so any handles added to it are notified. A scanner that
 * joins a pending fetch keeps no schema itself, so a caller builds a new scanner once notified.
 * Apply then runs DTD validation when DTD text is present, otherwise XSD validation, and fills
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Linq;
using CT;
using CTData;
using CT.Net;

namespace Xod
  {
  public class SchemaScanner
    {
    /// <summary>
    /// Set for a bad path, a failed load or a cached failure; Apply reports it instead of
    /// validating.
    /// </summary>
    public Exception schemaexception { get; private set; }
    /// <summary>
    /// When non-empty, Apply validates by DTD and ignores xsd.
    /// </summary>
    public string internaldtd { get; private set; }
    public XmlSchemaSet xsd { get; internal set; }
    public List<Exception> errors { get; private set; }

    public string key = null;

    /// <summary>
    /// Case is ignored under the current culture, so paths differing only in case share an entry;
    /// every access is under lock.
    /// </summary>
    static Dictionary<string, object> cached = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);

    private void EndGetError(Exception e)
      {
      EndGet(e);
      }

    /// <summary>
    /// The entry is swapped under the lock and the previous event is fired outside it; null results
    /// leave the entry unchanged.
    /// </summary>
    private void EndGet(object result)
      {
      if (string.IsNullOrWhiteSpace(key)) return;
      if (result == null) return;
      object victim = null;
      lock (cached)
        {
        if (!cached.TryGetValue(key, out victim)) victim = null;
        cached[key] = result;
        }
      OneShotEvent vv = victim as OneShotEvent;
      if (vv != null) vv.Fire();
      }

    private void ProcessDTD(string ob)
      {
      if (ob == null)
        {
        schemaexception = new Exception("No schema obtained.");
        EndGet(schemaexception);
        return;
        }

      // Strips a leading XML declaration so the text can be used as an internal subset: "<?xml
      // ...?><!ELEMENT ...>" keeps only the part from "<!ELEMENT".
      if (ob.StartsWith("<?"))
        {
        int pos = ob.IndexOf("?>");
        if (pos > 0) ob = ob.Substring(pos + 2);
        }

      internaldtd = ob;

      EndGet(ob);
      }

    /// <summary>
    /// The asynchronous callback caches the exception in place of throwing.
    /// </summary>
    private void ProcessXSD(XElement x)
      {
      try
        {
        ProcessXSDOrThrow(x);
        }
      catch (Exception e)
        {
        schemaexception = e;
        EndGetError(e);
        }
      }

    /// <summary>
    /// The key is passed as the base URI so relative references resolve against the schema path;
    /// warnings are ignored, the last error is thrown after Read or Compile, and only a compiled
    /// set is cached.
    /// </summary>
    private void ProcessXSDOrThrow(XElement x)
      {
      if (x == null)
        {
        throw new Exception("No schema obtained.");
        }

      Exception tothrow = null;

      ValidationEventHandler valhand = (object o, ValidationEventArgs vea) =>
        {
        if (vea.Severity == XmlSeverityType.Warning) return;
        if (vea.Exception != null) tothrow = vea.Exception;
        };

      using (var sr = new System.IO.StringReader(x.ToString()))
        using (XmlReader rdr = XmlReader.Create(sr, null, key))
          {
          var xs1 = XmlSchema.Read(rdr, valhand);
          if (tothrow != null) throw tothrow;
          if (xs1 != null)
            {
            var xs = new XmlSchemaSet();
            xs.Add(xs1);
            xs.ValidationEventHandler += valhand;
            try
              {
              xs.Compile();
              if (tothrow != null) throw tothrow;
              xsd = xs;

              EndGet(xs);
              }
            finally
              {
              xs.ValidationEventHandler -= valhand;
              }
            }
          }
      }

    public SchemaScanner(IHandle h, string schemapath)
      {
      if (string.IsNullOrWhiteSpace(schemapath))
        {
        schemaexception = new Exception("No path given for schema source.");
        return;
        }

      key = schemapath;
      // Other extensions are rejected without touching the cache.
      string p = schemapath.ToUpper();
      if (!p.EndsWith(".DTD") && !p.EndsWith(".XSD"))
        {
        schemaexception = new Exception("Schema must be an xsd or DTD");
        return;
        }

      OneShotEvent toWaitOn = new OneShotEvent();
      object is_cached = null;
      lock (cached)
        {
        if (!cached.TryGetValue(schemapath, out is_cached)) is_cached = null;
        // Only the first caller for a path stores the event and fetches; later callers with a handle
        // find it and just wait on it, while synchronous ones fetch for themselves.
        if (is_cached == null) cached[schemapath] = toWaitOn;
        }
      // A cache hit is used, except that a synchronous caller (null h) finding a pending event
      // fetches for itself; its EndGet then replaces that event and fires it.
      if (is_cached != null && !(h == null && is_cached is OneShotEvent))
        {
        OneShotEvent otherWait = is_cached as OneShotEvent;
        if (otherWait != null)
          {
          // This instance keeps no schema.
          otherWait.Add(h);
          return; // caller's responsible for seeing if it is satisfied/cached
          }
        Exception e2 = is_cached as Exception;
        if (e2 != null)
          {
          schemaexception = e2;
          return;
          }

        // Whitespace-only text falls through to the schema check and then the unexpected-type
        // error.
        string dtd = is_cached as string;
        if (!string.IsNullOrWhiteSpace(dtd))
          {
          this.internaldtd = dtd;
          return;
          }
        XmlSchemaSet dxsd = is_cached as XmlSchemaSet;
        if (dxsd != null)
          {
          this.xsd = dxsd;
          return;
          }
        schemaexception = new Exception("Unexpected data type cached for validator path '" + schemapath + "': " + is_cached.GetType().Name);
        return;
        }

      toWaitOn.Add(h);

      try
        {
        if (p.EndsWith(".DTD"))
          {
          WebManager wm = new WebManager("Fetching dtd " + schemapath)
          {
            Url = schemapath,
            CacheLevel = System.Net.Cache.RequestCacheLevel.Default
          };
          // A synchronous fetch and its processing run on this thread; failures reach the catch
          // below.
          if (h == null)
            {
            this.ProcessDTD(wm.FetchOrThrow());
            }
          else
            {
            // Errors go to EndGetError so the pending event still fires, with the exception
            // cached.
            wm.OnError = EndGetError;
            wm.Fetch(ProcessDTD);
            }
          return;
          }

        WebManager wmx = new WebManager("Fetching xsd: " + schemapath)
        {
          Url = schemapath,
          CacheLevel = System.Net.Cache.RequestCacheLevel.Default
        };
        if (h == null)
          {
          this.ProcessXSDOrThrow(wmx.FetchXmlOrThrow());
          }
        else
          {
          wmx.OnError = EndGetError;
          wmx.FetchXml(ProcessXSD);
          }
        }
      catch (Exception e)
        {
        // The wrapped exception is cached, so later scanners for the path reuse the failure
        // without refetching.
        this.schemaexception = new Exception("Unable to load schema " + schemapath + ": " + e.Message, e);
        EndGetError(this.schemaexception);
        }
      }

    int firstelemline = 1;
    int newfirstelemline = 0;
    /// <summary>
    /// These stay at zero until Apply points them at the DTD reader.
    /// </summary>
    Func<int> getxmlline = zero;
    Func<int> getxmlcol = zero;

    private void DTDValidation(object ign, ValidationEventArgs e)
      {
      if (e.Severity == XmlSeverityType.Warning) return;
      if (e.Exception == null) return;
      int ln = getxmlline();
      int cp = getxmlcol();
      if (newfirstelemline != firstelemline) ln = ln + firstelemline - newfirstelemline;
      errors.Add(new Exception("Schema validation failed: Line " + ln + " Offset " + cp + ": " + e.Exception.Message, e.Exception));
      }

    private void XSDValidation(object ign, ValidationEventArgs e)
      {
      if (e.Severity == XmlSeverityType.Warning) return;
      var xse = e.Exception;
      if (xse == null) return;
      // Positions come from the exception, since the reader offsets are zero.
      errors.Add(new Exception("Schema validation failed (Line " + xse.LineNumber + ", Col " + xse.LinePosition + "):" + xse.Message, xse));
      }

    static private int zero()
      {
      return 0;
      }

    // Returns true if can't validate for some reason (like the schema itself didn't exist);
    public bool Apply(XElement to)
      {
      // Recreated on each call; missing input or a schema failure returns true at once.
      errors = new List<Exception>();
      if (to == null)
        {
        errors.Add(new Exception("No xml data is available to be scanned."));
        }
      if (schemaexception != null)
        {
        errors.Add(schemaexception);
        }

      if (errors.Any()) return true;
      try
        {
        string s = to.ToString();
        firstelemline = 1;
        using (var sr = new System.IO.StringReader(s))
          {
          // Doesn't matter what kind of textreader we use, since we're just skipping past the leading header stuff.
          using (System.Xml.XmlTextReader rdr = new XmlTextReader(sr))
            {
            // Skips the declaration and comments to find the first element's line.
            while (rdr.Read())
              {
              if (rdr.NodeType == XmlNodeType.Element) break;
              }
            firstelemline = rdr.LineNumber;
            }
          }

        // Any existing DOCTYPE is replaced by one naming the root element with internaldtd as its
        // internal subset, then the text is re-read with DTD validation.
        if (!string.IsNullOrWhiteSpace(internaldtd))
          {
          XmlReaderSettings settings = new XmlReaderSettings();
          settings.ValidationType = ValidationType.DTD;
          settings.DtdProcessing = DtdProcessing.Parse;
          settings.IgnoreWhitespace = false;
          newfirstelemline = 0;
          getxmlline = zero;
          getxmlcol = zero;
          try
            {
            settings.ValidationEventHandler += new ValidationEventHandler(DTDValidation);

            XmlDocument xd = new XmlDocument();
            xd.PreserveWhitespace = true;
            xd.LoadXml(s);
            if (xd.DocumentType != null) xd.DocumentType.ParentNode.RemoveChild(xd.DocumentType);
            var nd = xd.CreateDocumentType(xd.DocumentElement.LocalName, null, null, internaldtd);
            xd.InsertBefore(nd, xd.DocumentElement);
            using (var sr = new System.IO.StringReader(xd.OuterXml))
              {
              using (XmlTextReader rawreader = new XmlTextReader(sr))
                {
                // These close over rawreader and are reset at the start of the next DTD run.
                getxmlline = () => rawreader.LineNumber + 1;
                getxmlcol = () => rawreader.LinePosition;
                using (XmlReader xmlSchemaElement = XmlReader.Create(rawreader, settings))
                  {
                  while (xmlSchemaElement.Read()) if (newfirstelemline == 0 && xmlSchemaElement.NodeType == XmlNodeType.Element) newfirstelemline = rawreader.LineNumber;
                  }
                }
              }
            }
          catch (Exception e)
            {
            errors.Add(e);
            }
          finally
            {
            settings.ValidationEventHandler -= DTDValidation;
            }
          // Returns true whether or not errors were found; callers inspect errors.
          return true;
          }

        if (xsd != null)
          {
          XmlDocument xd = new XmlDocument();
          xd.PreserveWhitespace = true;
          xd.LoadXml(s);
          if (xd.DocumentType != null) xd.DocumentType.ParentNode.RemoveChild(xd.DocumentType);
          // A root element missing from GlobalElements throws to the outer catch, giving one
          // error.
          var qq = new XmlQualifiedName(xd.DocumentElement.LocalName, xd.DocumentElement.NamespaceURI);
          if (!xsd.GlobalElements.Contains(qq))
            {
            // We now make a deliberate effort to insert xsi declarations into DOM-managed schema elements,
            // so we don't expect this to happen anymore except as a bug or a warning to users.
            throw new Exception("The document's top element type is not declared anywhere in the xsd schema(s). This is often the result of a missing default namespace.");
            }
          XmlReaderSettings settings = new XmlReaderSettings();
          settings.ValidationType = ValidationType.Schema;
          settings.Schemas = xsd;
          settings.LineNumberOffset = 0;
          settings.LinePositionOffset = 0;
          try
            {
            settings.ValidationEventHandler += new ValidationEventHandler(XSDValidation);

            using (var sr = new System.IO.StringReader(s))
              {
              // Reading to the end validates the whole document; errors that are not
              // well-formedness errors arrive through XSDValidation.
              XmlReader xmlSchemaElement = XmlReader.Create(sr, settings);
              while (xmlSchemaElement.Read()) ;
              }
            }
          catch (Exception e)
            {
            errors.Add(e);
            }
          finally
            {
            settings.ValidationEventHandler -= XSDValidation;
            }
          return true;
          }
        }
      catch (Exception e)
        {
        errors.Add(e);
        return true;
        }
      // Reached only when there is neither DTD text nor a schema set and no exception.
      return false;
      }

    }
  }
