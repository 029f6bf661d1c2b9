/*
 * Adds three untyped attached slots, Tag2, Tag3 and Tag4, that can hold any object on any
 * UIElement. Each is registered with plain PropertyMetadata, a null default and
 * DependencyShadow.Shadow as its change callback, and each is read back through GetShadowValue.
 * The setters skip a null element, while the getters pass the element straight on.
 */
using System.Collections.Concurrent;
using System.Windows;

namespace BriveRex
{
  public class Extra : FrameworkElement
  {
    #region Tag2

    /// <summary>
    /// Typed as object, so nothing is converted or checked on set, and callers must cast what they
    /// read back.
    /// </summary>
    public static readonly DependencyProperty Tag2Property
      = DependencyProperty.RegisterAttached (
        "Tag2", typeof(object), typeof( UIElement ),
        new PropertyMetadata ( null, DependencyShadow.Shadow ) );

    public static object GetTag2 ( UIElement u )
    {
      return u.GetShadowValue<object> ( Tag2Property );
    }

    public static void SetTag2 ( UIElement u, object obj )
    {
      if ( u == null ) return;
      u.SetValue ( Tag2Property, obj );
    }
    #endregion


    #region Tag3

    public static readonly DependencyProperty Tag3Property
      = DependencyProperty.RegisterAttached (
        "Tag3", typeof(object), typeof( UIElement ),
        new PropertyMetadata ( null, DependencyShadow.Shadow ) );

    public static object GetTag3 ( UIElement u )
    {
      return u.GetShadowValue<object> ( Tag3Property );
    }

    public static void SetTag3 ( UIElement u, object obj )
    {
      if ( u == null ) return;
      u.SetValue ( Tag3Property, obj );
    }
    #endregion

    #region Tag4

    public static readonly DependencyProperty Tag4Property
      = DependencyProperty.RegisterAttached (
        "Tag4", typeof(object), typeof( UIElement ),
        new PropertyMetadata ( null, DependencyShadow.Shadow ) );

    public static object GetTag4 ( UIElement u )
    {
      return u.GetShadowValue<object> ( Tag4Property );
    }

    public static void SetTag4 ( UIElement u, object obj )
    {
      if ( u == null ) return;
      u.SetValue ( Tag4Property, obj );
    }
    #endregion
  }
}
