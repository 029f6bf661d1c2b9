/*
 * Attaches form-level context to elements and builds the ordinal key that matches a control
 * against stored data. Every property here is registered with Inherits, so a value set on a
 * container flows down to its descendants unless one of them overrides it. All of them share
 * DependencyShadow.Shadow as change callback and GetShadowValue as reader. OrdinalOf moves the
 * work onto the element's dispatcher, and OrdinalOfMT derives the key from the element's Name, its
 * inherited NestedUnder and SubOrdinal values, and its row positions inside up to two enclosing
 * ItemsControls.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Windows;
using CommonExtensions;
using System.Windows.Controls;

namespace BriveRex
{
  public class FormId : FrameworkElement
  {
    #region FormNumberProperty

    /// <summary>
    /// The default of 0 means no form number, and inheritance lets one setting on a form root label
    /// every control beneath it.
    /// </summary>
    public static readonly DependencyProperty FormNumberProperty
      = DependencyProperty.RegisterAttached(
        "FormNumber", typeof ( int ), typeof ( UIElement ),
        new FrameworkPropertyMetadata ( 0, FrameworkPropertyMetadataOptions.Inherits, DependencyShadow.Shadow ) );

    public static int GetFormNumber ( UIElement u )
    {
      return u.GetShadowValue<int> ( FormNumberProperty );
    }

    public static void SetFormNumber ( UIElement u, int n )
    {
      if ( u == null ) return;
      u.SetValue ( FormNumberProperty, n );
    }
    #endregion

    #region FormProperty

    public static readonly DependencyProperty FormProperty
      = DependencyProperty.RegisterAttached ( "Form", typeof ( object ), typeof ( UIElement ),
        new FrameworkPropertyMetadata ( null, FrameworkPropertyMetadataOptions.Inherits, DependencyShadow.Shadow ) );

    public static object GetForm ( UIElement u )
    {
      return u.GetShadowValue<object> ( FormProperty );
    }

    public static void SetForm ( UIElement u, object n )
    {
      if ( u == null ) return;
      u.SetValue ( FormProperty, n );
    }
    #endregion

    #region PageNumberProperty

    public static readonly DependencyProperty PageNumberProperty
      = DependencyProperty.RegisterAttached (
        "PageNumber", typeof(int), typeof( UIElement ),
        new FrameworkPropertyMetadata ( 0, FrameworkPropertyMetadataOptions.Inherits, DependencyShadow.Shadow ) );

    public static int GetPageNumber ( UIElement u )
    {
      var pg = u.GetShadowValue<int> ( PageNumberProperty );
      // Values below 1, including the default 0, read as page 1, so callers always get a page of
      // at least 1.
      if ( pg < 1 ) pg = 1;
      return pg;
    }

    public static void SetPageNumber ( UIElement u, int n )
    {
      if ( u == null ) return;
      u.SetValue ( PageNumberProperty, n );
    }
    #endregion

    #region IsPrintingProperty

    public static readonly DependencyProperty IsPrintingProperty
      = DependencyProperty.RegisterAttached (
        "IsPrinting", typeof(bool), typeof( UIElement ),
        new FrameworkPropertyMetadata ( false, FrameworkPropertyMetadataOptions.Inherits, DependencyShadow.Shadow ) );

    public static bool GetIsPrinting ( UIElement u )
    {
      return u.GetShadowValue<bool> ( IsPrintingProperty );
    }

    public static void SetIsPrinting ( UIElement u, bool n )
    {
      if ( u == null ) return;
      u.SetValue ( IsPrintingProperty, n );
    }
    #endregion

    #region DataOnlyProperty

    public static readonly DependencyProperty DataOnlyProperty
      = DependencyProperty.RegisterAttached (
        "DataOnly", typeof(bool), typeof( UIElement ),
        new FrameworkPropertyMetadata ( false, FrameworkPropertyMetadataOptions.Inherits, DependencyShadow.Shadow ) );

    public static bool GetDataOnly ( UIElement u )
    {
      return u.GetShadowValue<bool> ( DataOnlyProperty );
    }

    public static void SetDataOnly ( UIElement u, bool n )
    {
      if ( u == null ) return;
      u.SetValue ( DataOnlyProperty, n );
    }

    #endregion

    #region SubOrdinalProperty

    /// <summary>
    /// Tri-state value: null keeps the plain Name as the ordinal, false suppresses the ordinal, and
    /// true builds a list-position path in OrdinalOfMT.
    /// </summary>
    public static readonly DependencyProperty SubOrdinalProperty
      = DependencyProperty.RegisterAttached (
        "SubOrdinal", typeof(bool?), typeof( UIElement ),
        new FrameworkPropertyMetadata ( null, FrameworkPropertyMetadataOptions.Inherits, DependencyShadow.Shadow ) );

    public static bool? GetSubOrdinal ( UIElement u )
    {
      return u.GetShadowValue<bool?> ( SubOrdinalProperty );
    }

    public static void SetSubOrdinal ( UIElement u, bool? n )
    {
      if ( u == null ) return;
      u.SetValue ( SubOrdinalProperty, n );
    }
    #endregion

    #region NestedUnderProperty

    /// <summary>
    /// When this is set, the ordinal becomes "prefix.Name", and any SubOrdinal setting is ignored.
    /// </summary>
    public static readonly DependencyProperty NestedUnderProperty
      = DependencyProperty.RegisterAttached (
        "NestedUnder", typeof(string), typeof( UIElement ),
        new FrameworkPropertyMetadata ( null, FrameworkPropertyMetadataOptions.Inherits, DependencyShadow.Shadow ) );

    public static string GetNestedUnder ( UIElement u )
    {
      return u.GetShadowValue<string> ( NestedUnderProperty );
    }

    public static void SetNestedUnder ( UIElement u, string n )
    {
      if ( u == null ) return;
      u.SetValue ( NestedUnderProperty, n );
    }
    #endregion

    /// <summary>
    /// Ordinal is used to compare populated controls with data from the database.
    /// It is the named list of ancestor ItemsControls and the name of the control itself seperated by underscores.
    /// If there is no name to all of the element's ancestors, the name of the element is returned.
    /// This allows elements to have any name and still match if they are unique.
    /// If there is no name path, the element is not found and never compared.
    /// </summary>
    /// <returns>null if FrameworkElement name not set</returns>
    public static string OrdinalOf ( FrameworkElement u )
    {
      if ( u == null )
        return null;

      // The call runs through ImmediateSend on the element's dispatcher with a three-second span.
      // The result is taken with as, so anything that is not a string comes back as null.
      if ( u.Dispatcher != null )
        return u.Dispatcher.ImmediateSend ( 
          TimeSpan.FromSeconds(3),
          new Func<FrameworkElement, string> ( OrdinalOfMT ), 
          u
          ) as string;
      else
        return OrdinalOfMT ( u );
    }

    public static string OrdinalOfMT ( FrameworkElement u )
    {
      if ( u == null )
        return null;

      // Without a Name there is nothing to build from, so null is returned before any other
      // property is read.
      if ( string.IsNullOrEmpty ( u.Name ) )
        return null;

      var nestedUnder = GetNestedUnder ( u );
      if ( !string.IsNullOrEmpty ( nestedUnder ) )
      {
        return nestedUnder + "." + u.Name;
      }

      var epos = GetSubOrdinal ( u );
      if ( epos == null )
        return u.Name;

      if ( epos == false )
        return null;// do not create ordinal. store this way instead. ignore when retrieving

      // Collects each enclosing ItemsControl once; only zero, one or two of them lead to a
      // position path.
      var chainup = u.Ancestors().OfType<ItemsControl>().Distinct().ToList();
      if ( !chainup.Any() )
        return u.Name; // Control is not in a list.

      // These markers are returned as ordinals in place of null, so every control in the same
      // broken state gets the same key.
      if ( chainup.Any ( c => string.IsNullOrEmpty ( c.Name ) ) )
        return "SubOrdinal_Path_Incomplete"; // Some ancestor ItemsControl control is not named, but subordinal applied.

      if ( chainup.Count > 2 )
        return "SubOrdinal_Path_Too_Long";

      string name = chainup [ 0 ].Name + "_"; // Assumes no appended control number. list1_2 created items may potentially conflict.

      if ( chainup.Count == 2 )
      {
        // Whatever order the ancestor list arrives in, this check puts the outer list at index 0
        // and the inner list at index 1 before names and indexes are built.
        if ( chainup [ 0 ].Ancestors().Contains ( chainup [ 1 ] ) ) // found the wrong order
        {
          chainup.Reverse();
          name = chainup [ 0 ].Name + "_"; 
        }

        // Walks up from the inner list to find the outer list's item container that holds it.
        // IndexFromContainer gives -1 for non-containers, so +1 turns misses into 0, and those are
        // filtered out. The result is a 1-based row number, or 0 from FirstOrDefault when no
        // container is found.
        int idx2 = chainup [ 1 ].VisualAncestorsOrSelf().Select ( c => chainup [ 0 ].ItemContainerGenerator.IndexFromContainer ( c ) + 1 ).Where ( i => i > 0 ).FirstOrDefault();
        if ( idx2 < 1 ) return "Broken_SubOrdinal_Path";

        name += idx2.ToString() + "_";
      }// of parents>1


      var pitem = chainup.Last();
      // The same lookup is done for the element itself in the innermost list. For example, a
      // control Qty in the third row of list Lines, inside the second row of list Orders, gives
      // "Orders_2_3_Qty". With only a list Items and the first row, it gives "Items_1_Qty".
      var idx = u.VisualAncestorsOrSelf().Select ( c => pitem.ItemContainerGenerator.IndexFromContainer ( c ) + 1 ).Where ( i => i > 0 ).FirstOrDefault();
      if ( idx < 1 ) return "Broken_SubOrdinal_Path";

      return name + idx.ToString() + "_" + u.Name;
    }
    public FormId ()
    {
    }
  }
}
