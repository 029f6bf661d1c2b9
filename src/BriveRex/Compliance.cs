/*
 * Stores two string tags, DataName and Provider, on any UIElement as attached dependency
 * properties. Both are registered NotDataBindable, so they take literal values rather than
 * bindings. Both pass DependencyShadow.Shadow as their change callback, and reads go through
 * GetShadowValue rather than GetValue.
 */
using System.Windows;

namespace BriveRex
{
  public class Compliance : FrameworkElement
  {
    #region DataName Property

    public static readonly DependencyProperty DataNameProperty = DependencyProperty.RegisterAttached (
      "DataName", typeof(string), typeof( UIElement ),
      new FrameworkPropertyMetadata ( ( string ) null, FrameworkPropertyMetadataOptions.NotDataBindable, DependencyShadow.Shadow ) );

    public static string GetDataName ( UIElement u )
    {
      return u.GetShadowValue<string> ( DataNameProperty );
    }

    public static void SetDataName ( UIElement u, string n )
    {
      // A null element is ignored, so setting from code on a missing element does nothing instead
      // of throwing.
      if ( u == null ) return;
      u.SetValue ( DataNameProperty, n );
    }
    #endregion


    #region Provider Property

    public static readonly DependencyProperty ProviderProperty = DependencyProperty.RegisterAttached (
      "Provider", typeof(string), typeof( UIElement ),
      new FrameworkPropertyMetadata ( ( string ) null, FrameworkPropertyMetadataOptions.NotDataBindable, DependencyShadow.Shadow ) );

    public static string GetProvider ( UIElement u )
    {
      return u.GetShadowValue<string> ( ProviderProperty );
    }

    public static void SetProvider ( UIElement u, string n )
    {
      if ( u == null ) return;
      u.SetValue ( ProviderProperty, n );
    }
    #endregion
  }
}
