/*
 * An extension form of _RegisteredDepChange that may be called on a null shadow, in which case it
 * does nothing.
 */
using System.Windows;
using CT;
using CommonExtensions;

namespace BriveRex
{
   public static class DependencyShadowExtension
   {
	  public static void RegisteredDepChange(this DependencyShadow g, DependencyPropertyChangedEventArgs e)
	  {
		  if (g == null) return;
		  g._RegisteredDepChange(e);
	  }
   }
}
