using CT;
using CT.Net;
using Deadlock;
using GenCode128;
using static BriveRex.Output;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace BriveRex
{
  public static class AdminDesk
  {
      /// <summary>
      /// Placeholder until the host assigns a real launcher. PrepareLaunchAdmin hands its finished
      /// view element to whatever is stored here.
      /// </summary>
      public static Action<XElement> LaunchAdmin = pth => Message.Show("LaunchAdmin has not been defined");

    /// <summary>
    /// With no doc spot given, one is looked up from the input element. A spot whose MainFPO is
    /// block based is looked up again from the spot itself.
    /// </summary>
    static public IDocSpot BestDocSpot(IDocSpot cds, IDataBound myinput)
    {
      var uie = myinput as UIElement;
      if (uie != null && cds == null)
        cds = Input.GetCurrentDocSpot(uie);
      if (cds != null && cds.MainFPO.BlockBased && cds is UIElement)
        cds = Input.GetCurrentDocSpot(cds as UIElement);
      return cds;
    }

    /// <summary>
    /// A default that is non-empty and not block based always wins. Otherwise the doc spot's
    /// MainFPO is used, and the default only when no spot is found.
    /// </summary>
    static public FormPageOrd ComputeScopingFPO(FormPageOrd defaultfpo, IDocSpot cds, IDataBound myinput)
    {
      if (!defaultfpo.Empty && ! defaultfpo.BlockBased)
        return defaultfpo;
      cds = BestDocSpot(cds, myinput);
      if (cds != null)
        return cds.MainFPO;
      return defaultfpo;
    }

    public static void PrepareLaunchAdmin(AdminCall a )
    {
        PrepareLaunchAdmin(a.bindingpath, a.DB, a.asissue, a.from, a.inputter, a.issue);
    }

    /// <summary>Bring up an administration window to change how a property is being viewed/interacted with</summary>
    /// <param name="n">name of symbol or fpo for where to dig</param>
    /// <param name="DB">repository where symbolic definition is</param>
    /// <param name="asissue">whether this name corresponds with an issue</param>
    /// <param name="ctrlsource">if you are asking from within a control, here is the doc space</param>
    public static void PrepareLaunchAdmin(string n, CTDataProviderBase DB, bool asissue, IDocSpot ctrlsource, IDataBound inputter, Issue otherdata) // typically &jump or in the event handler for button click/dblclick
    {
      using (new MTWaits())
      {
        // Passing an issue always makes this an issue-scoped request, whatever asissue says.
        if (otherdata != null)
          asissue = true;
        // A missing name or repository is taken from the issue. Without either, the call returns
        // with no message.
        if (String.IsNullOrEmpty(n))
        { if (otherdata == null)
            return;
          n = otherdata.About;
          if (String.IsNullOrEmpty(n))
            return;
        }
        if (DB == null)
        { if (otherdata == null)
            return;
          DB = otherdata.Context;
          if (DB == null)
            return;
        }
        // Only users offered at least one admin role get the window. Everyone else gets a silent
        // return.
        var rdb = DB.Session ?? Repository.InProcess;
        var tmx = rdb.Get<RolesPresentation>("RoleCh");
        if (tmx == null)
          return;
        var rarr = tmx.GetOffered( null ).ToList();
        if (!rarr.Any(a => a.IsAdmin))
          return;
        var sym = DB.SymbolFor(n);
        if (sym == null)
          return;
        var fpo = new FormPageOrd();
        bool scopematch = false;
        if (otherdata != null && !otherdata.MainFPO.Empty)
        { fpo = otherdata.MainFPO;
          scopematch = !otherdata.AboutAsFPO.Empty && otherdata.AboutAsFPO.SameAsIgnIndex(fpo);
        }
        else 
        { // see if it should be specific to some form, page, and/or line item.
          // Only the first colon splits the name, so any further colons stay in the form/page/ord
          // text.
          if (Issue.IsFPOPrefix(n.Split(':')[0]))
          { // might be specialized by the form/page (and then also ord) we're in
            // -- however this is purged immediately if this is for issue:about vs making a shared data thing.
            fpo = new FormPageOrd(n.Split(new[] { ':' }, 2)[1]);
          }
          var scopefpo = ComputeScopingFPO(fpo, ctrlsource, inputter);
          // When the control's scope differs from the parsed one and is not empty, the control's
          // scope replaces it.
          scopematch = fpo.f == scopefpo.f && fpo.p == scopefpo.p && fpo.ord == scopefpo.ord;
          if (!scopefpo.Empty && !scopematch)
            fpo = scopefpo; // this is for runtime, and somehow the designer knew better.
        }
        var xe = new XElement("i", new XAttribute("path", n));

        string prompt = sym.Property(null,"Prompt") as string;
        if (string.IsNullOrEmpty(prompt) & scopematch && ctrlsource != null)
          prompt = ctrlsource.Prompt;
        if (string.IsNullOrEmpty(prompt) && inputter != null && inputter is DependencyObject)
        {
          var vg = (inputter as DependencyObject).Ancestors().OfType<VisionGrid>().FirstOrDefault();
          if (vg != null)
            prompt = vg.RightText;
        }
        if (string.IsNullOrEmpty(prompt))
          prompt = sym.SName;
        // The lengths 6 and 7 are those of the prefixes "DIFF, " and "IMAGE, ", so only the label
        // text is kept.
        if (prompt != null)
        { if (prompt.StartsWith("DIFF, "))
            prompt = prompt.Substring(6);
          else if (prompt.StartsWith("IMAGE, "))
            prompt = prompt.Substring(7);
        }
        xe.SetAttributeValue("Prompt", prompt);
        if (sym.CanEdit)
        {
          xe.SetAttributeValue("canedit", "True");
          xe.SetAttributeValue("preset", "True");
        }

        string its = null;
        if (inputter != null && inputter is CTCombo)
        { its = (inputter as CTCombo).ItemStream;
        }
        if (string.IsNullOrEmpty(its))
          its = sym.Property(null,"ItemStream") as string;
        if (string.IsNullOrEmpty(its) & scopematch && ctrlsource != null)
          its = ctrlsource.ItemStream;
        if (string.IsNullOrEmpty(its))
          its = sym.ItemStream;
        if (!string.IsNullOrEmpty(its))
          xe.SetAttributeValue("ItemStream", its);
        // The type is taken from the first source that gives one. The order is the symbol's
        // MyType, then the control source when the scope matches, then the kind of input control,
        // then the entry type.
        var mytype = BlueCast.String;
        string types = null;

        var mt = sym.Property(null,"MyType");
        if (mt != null && mt is BlueCast)
          mytype = (BlueCast)mt;
        else if (mt != null && mt is string)
          types = mt as string;
        else if (scopematch && ctrlsource != null)
          mytype = ctrlsource.MyType;
        else if (inputter != null && inputter is DateBox)
        { DateBox _d = inputter as DateBox;
          if (_d.OmitYear)
            types = "DateNoYear";
          else 
            mytype = BlueCast.Date;
        }
        else if (inputter != null && inputter is TaxIdBox)
        {
          types = "CompanyTaxId";
        }
        else if (inputter != null && inputter is SocialBox)
        {
          types = "PersonalTaxId";
        }
        else switch (sym.EntryType)
          { case '#':
            case '$':
            case '%':
              // A fraction limit of 2 gives "Float2", and 0 gives plain Numeric.
              if (sym.FractionLimit == 0)
                mytype = BlueCast.Numeric;
              else types = "Float" + sym.FractionLimit; break;
            case 'D':
              mytype = BlueCast.Date;
              break;
            case 'P':
              mytype = BlueCast.Phone;
              break;
            case 'I':
              types = "PersonalTaxId";
              break;
            case 'Y':
              mytype = BlueCast.YesNo;
              break;
          }
        if (!string.IsNullOrEmpty(types))
          xe.SetAttributeValue("MyType",types);
        else if( mytype!=0)
          xe.SetAttributeValue("MyType", mytype.ToString());
        // The item is nested under a group named after the form, and under a page group only from
        // page 2 on.
        if (fpo.f > 0 ) {
          string formstring = "forms:" + fpo.f;
          var sf = DB.SymbolFor(formstring);
          if (sf != null && sf.isform)
          {
            var _xe = new XElement("group", new XAttribute("header", sf.SName));
            if (fpo.p > 1)
            {
              var xpo = new XElement("group", new XAttribute("header", "Pg " + fpo.p));
              xpo.Add(xe);
              _xe.Add(xpo);
            }
            else
              _xe.Add(xe);
            xe = _xe;
          }
        }
        var xv = new XElement("view");
        if (asissue)
        { Issue it = otherdata; // passed in asissue may no longer apply.
          if (it != null && it.GroupParent != null)
            it = it.GroupParent;
          if (it != null && it.Shared != null) // will we ever get any others? Group or doc by itself can't be shared.
            xv.SetAttributeValue("issue", it.UUID.ToString("N"));
          else if (it != null && ! it.Wrapped.Attributes("sys").Any(sy => sy.Value == "True"))
          { // don't pick this as a scope unless it's been explicitly assigned
            xv.SetAttributeValue("issue", it.Wrapped.ToString());
          }
          else
            xv.SetAttributeValue("issue", "True");
        }
        // Scoped views are limited to this form number; unscoped ones may not insert.
        if (fpo.f > 0)
          xv.Add(new XElement("Scope",new XElement("when", new XAttribute("q","forms:using/????"),new XAttribute("v",fpo.f))));
        else  // non-forms underlying have to be forbidden from inserts
          xv.SetAttributeValue("insert","False");
        if (!fpo.Empty)
          xv.SetAttributeValue("fpo", fpo.ToString());
        xv.Add(xe);
        LaunchAdmin(xv);
      }
    }
  }
}
