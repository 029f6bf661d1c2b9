/*
 * Declares attached properties that mark how each UIElement takes part in upload: a skip flag,
 * begin and end element names, an attribute name, Required and Position strings, an inline flag
 * and a schema Uri. Unlike the other attached-property classes here, these use plain GetValue and
 * SetValue with no change callback, no inheritance and no shadow reading. A value therefore
 * applies only to the element it is set on.
 */
using System.Windows;
using System;

namespace BriveRex
{
  /// <summary>
  /// Xaml attached dependency properties to define providing/accepting of data by the upload initialization engine.
  /// </summary>
  public class Upload : FrameworkElement
  {
    #region Skip Property

    public static readonly DependencyProperty SkipProperty = DependencyProperty.RegisterAttached (
      "Skip", typeof(bool), typeof( UIElement ), new FrameworkPropertyMetadata ( false ) );

    public static bool GetSkip ( UIElement u )
    {
      // The default is false, so an element that never set Skip reads as false. The direct cast
      // relies on the property being registered as bool.
      return ( bool ) u.GetValue ( SkipProperty );
    }

    public static void SetSkip ( UIElement u, bool skip )
    {
      u.SetValue ( SkipProperty, skip );
    }

    #endregion

    #region BeginElement Property

    public static readonly DependencyProperty BeginElementProperty = DependencyProperty.RegisterAttached (
      "BeginElement", typeof(string), typeof( UIElement ), new PropertyMetadata ( null ) );

    public static string GetBeginElement ( UIElement u )
    {
      // Read with as, so an unset property yields null rather than throwing.
      return u.GetValue ( BeginElementProperty ) as string;
    }

    public static void SetBeginElement ( UIElement u, string elem )
    {
      u.SetValue ( BeginElementProperty, elem );
    }

    #endregion

    #region EndElement Property

    public static readonly DependencyProperty EndElementProperty = DependencyProperty.RegisterAttached (
      "EndElement", typeof(string), typeof( UIElement ), new PropertyMetadata ( null ) );

    public static string GetEndElement ( UIElement u )
    {
      return u.GetValue ( EndElementProperty ) as string;
    }

    public static void SetEndElement ( UIElement u, string elem )
    {
      u.SetValue ( EndElementProperty, elem );
    }

    #endregion


    #region Attribute Property

    public static readonly DependencyProperty AttributeProperty = DependencyProperty.RegisterAttached (
      "Attribute", typeof(string), typeof( UIElement ), new PropertyMetadata ( null ) );

    public static string GetAttribute ( UIElement u )
    {
      return u.GetValue ( AttributeProperty ) as string;
    }

    public static void SetAttribute ( UIElement u, string elem )
    {
      u.SetValue ( AttributeProperty, elem );
    }

    #endregion

    #region Required Property

    /// <summary>
    /// Required and Position use FrameworkPropertyMetadata with an explicitly null callback and no
    /// default value, so they fall back to the string type's default of null.
    /// </summary>
    public static readonly DependencyProperty RequiredProperty = DependencyProperty.RegisterAttached (
      "Required", typeof(string), typeof( UIElement ),
      new FrameworkPropertyMetadata ( ( PropertyChangedCallback ) null ) );

    public static string GetRequired ( UIElement u )
    {
      return u.GetValue ( RequiredProperty ) as string;
    }

    public static void SetRequired ( UIElement u, string elem )
    {
      u.SetValue ( RequiredProperty, elem );
    }

    #endregion


    #region Position Property

    public static readonly DependencyProperty PositionProperty = DependencyProperty.RegisterAttached (
      "Position", typeof(string), typeof( UIElement ),
      new FrameworkPropertyMetadata ( ( PropertyChangedCallback ) null ) );

    public static string GetPosition ( UIElement u )
    {
      return u.GetValue ( PositionProperty ) as string;
    }

    public static void SetPosition ( UIElement u, string elem )
    {
      u.SetValue ( PositionProperty, elem );
    }

    #endregion

    #region Inline

    /// <summary>
    /// Typed bool with a default of false, and read back with a direct cast like Skip.
    /// </summary>
    public static readonly DependencyProperty InlineProperty
      = DependencyProperty.RegisterAttached (
        "Inline", typeof(bool), typeof( UIElement ), new FrameworkPropertyMetadata ( false )
        );

    public static bool GetInline ( UIElement u )
    {
      return ( bool ) u.GetValue ( InlineProperty );
    }

    public static void SetInline ( UIElement u, bool v )
    {
      u.SetValue ( InlineProperty, v );
    }

    #endregion

    #region Schema

    /// <summary>
    /// Typed as Uri, so SetValue rejects values of any other type, and GetSchema returns null when
    /// nothing has been set.
    /// </summary>
    public static readonly DependencyProperty SchemaProperty
      = DependencyProperty.RegisterAttached (
        "Schema", typeof(Uri), typeof( UIElement ),
        new FrameworkPropertyMetadata ( ( PropertyChangedCallback ) null )
        );

    public static Uri GetSchema ( UIElement u )
    {
      return u.GetValue ( SchemaProperty ) as Uri;
    }

    public static void SetSchema ( UIElement u, Uri elem )
    {
      u.SetValue ( SchemaProperty, elem );
    }

    #endregion
  }
}
