/*
 * Reads output options for an XML transformation from its XML. blankhandling takes element and
 * attribute blank settings. DoAttribs folds the "doscript" namespace attributes of an output
 * element into a required flag and a qualifier, stopping at the first invalid or conflicting
 * directive and recording it in e.
 */
namespace Xod {
  using System;
  using System.Collections.Generic;
  using System.Xml.Linq;
  using System.Xml.XPath;
  using BriveRex;
  using CommonExtensions;
  using CT;
  using System.Linq;

  public class blankhandling
  {
    /// <summary>
    /// Defaults keep the element and omit the attribute; only the exact values "optional" and
    /// "required" change them.
    /// </summary>
    public void Read(XElement xp)

    {
      if(xp.Attributes("element").Any(k => k.Value == "optional"))
        this.omitelement = true;
      if(xp.Attributes("attribute").Any(k => k.Value == "required"))
        this.omitattribute = false;
    }
    public bool omitelement = false;
    public bool omitattribute = true;

  }

  public class DoAttribs 
  {
    /// <summary>
    /// Null means neither the element's namespace nor any directive has decided.
    /// </summary>
    public bool? userequired=null;
    public string qualify=null;
    public Exception e = null;
    public DoAttribs(XElement scan, bool cleardo=true)
    {
      // The element's namespace sets a starting value that every later directive must agree with.
      if(scan.Name.NamespaceName=="omit-if-blank")
        userequired = false;
      else if(scan.Name.NamespaceName=="required-always")
        userequired = true;
      // Materialized so that the directives can all be removed after the loop.
      var list = scan.Attributes().Where(k=>k.Name.NamespaceName=="doscript").ToList();
      foreach(var xt in list)
      {
        if(xt.Name.LocalName=="required" || xt.Name.LocalName== "optional")
        {
          bool br = false;
          if (!bool.TryParse(xt.Value, out br))
          {
            this.e = new Exception("Value must be 'True' or 'False' in attribute '" + xt.Name.LocalName + "', element " 
              + xt.Parent.Name + ", not '" + xt.Value + "'.");
            return;
          }
          // optional inverts its value: optional="true" means not required.
          if(xt.Name.LocalName=="optional")
            br = !br;
          // For example, an element in the "omit-if-blank" namespace with required="true"
          // conflicts.
          if (userequired.HasValue && userequired.Value != br)
          {
            this.e = new Exception("Conflicting do-directive, attribute '" + xt.Name.LocalName + "', element "
              + xt.Parent.Name + ", value " + xt.Value);
            return; 
          }
          userequired = br;
          continue;
        }
        if(xt.Name.LocalName=="use")
        {
          bool br = false;
          switch(xt.Value)
          {
            case "optional":
            break;
            case "required":
            br=true;
            break;
            default:
            this.e = new Exception("Invalid value for do-directive 'use': must be 'required' or 'optional', not '" + xt.Value + "'.");
            return;
          }
          // do-directive values must agree since they are not overrideable
          if (userequired.HasValue && userequired.Value != br)
          {
            this.e = new Exception("Conflicting do-directive, attribute '" + xt.Name.LocalName + "', element "
              + xt.Parent.Name + ", value " + xt.Value);
            return;
          }
          userequired = br;
          continue;
        }
        if(xt.Name.LocalName == "qualify")
        {
          qualify = xt.Value;
          if( string.IsNullOrWhiteSpace (qualify))
             qualify = null;
          continue;
        }
        // Any unknown directive name stops processing. Every error return happens before removal,
        // so the directives stay on the element.
        this.e = new Exception("Invalid do-directive '" + xt.Name.LocalName + "' in output element " 
          + xt.Parent.Name);
        return;
      }
      // Strips all doscript attributes from scan once they have been read.
      if(cleardo)
        list.Remove();
    }
  }
}
