/*
 * Wraps an object that may be a FrameworkElement or a FrameworkContentElement and forwards common
 * members to whichever one it is, because the two types declare these members separately. Setting
 * AsObject or AsDepObject casts the value into both fields, so at most one field is non-null. Any
 * other type leaves both fields null. Every member checks the element field first, then the
 * content-element field. When both are null, a member either does nothing or returns a neutral
 * value: null, an empty name, false, or a new CommandBindingCollection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CT;
using CommonExtensions;

namespace BriveRex
{
	/// <summary>
	/// A class that wraps one or the other of a FE or FCE, and glues their differing interfaces together
	/// </summary>
	public class FrameworkWhatever
	{
		/// <summary>
		/// Both fields are rewritten together by the AsObject setter.
		/// </summary>
		FrameworkElement fr = null;
		FrameworkContentElement frc = null;
		public FrameworkWhatever(Object o)
		{
			this.AsObject = o;
		}
		public FrameworkWhatever()
		{
		}
		/// <summary>
		/// True after the parameterless constructor, or after wrapping an object that is neither
		/// type.
		/// </summary>
		public bool Neither { get { return fr == null && frc == null; } }
		/// <summary>
		/// The object this is a wrapper for, as a DependencyObject
		/// </summary>
		public DependencyObject AsDepObject
		{
			get
			{
				if (fr != null)
					return fr;
				return frc;
			}
			// Goes through AsObject, so a DependencyObject of any other type clears the wrapper.
			set { AsObject = value; }
		}
		/// <summary>
		/// The object this is a wrapper for
		/// </summary>
		public object AsObject
		{
			// An object of an unsupported type that was passed in reads back as null.
			get { return AsDepObject; }
			set	{ fr = value as FrameworkElement; frc = value as FrameworkContentElement; }
		}

		public DependencyObject Parent
		{
			get
			{
				if (fr != null)
					return fr.Parent;
				if (frc != null)
					return frc.Parent;
				return null;
			}
		}
		public object DataContext
		{
			get
			{
				if (fr != null)
					return fr.DataContext;
				if (frc != null)
					return frc.DataContext;
				return null;
			}
			// The assignment is silently dropped when nothing is wrapped.
			set {
				if (fr != null)
					fr.DataContext = value;
				else if (frc != null)
					frc.DataContext = value;
			}
		}
		public event ContextMenuEventHandler ContextMenuOpening
		{
			// A handler added while Neither is true is discarded, and cannot be removed later.
			add
			{
				if (fr != null)
					fr.ContextMenuOpening += value;
				else if (frc != null)
					frc.ContextMenuOpening += value;
			}
			remove
			{
				if (fr != null)
					fr.ContextMenuOpening -= value;
				else if (frc != null)
					frc.ContextMenuOpening -= value;
			}
		}

		public event DependencyPropertyChangedEventHandler DataContextChanged
		{
			add
			{
				if (fr != null)
					fr.DataContextChanged += value;
				else if (frc != null)
					frc.DataContextChanged += value;
			}
			remove
			{
				if (fr != null)
					fr.DataContextChanged -= value;
				else if (frc != null)
					frc.DataContextChanged -= value;
			}
		}

		public event RoutedEventHandler Loaded
		{
			add
			{
				if (fr != null)
					fr.Loaded += value;
				else if (frc != null)
					frc.Loaded += value;
			}
			remove
			{
				if (fr != null)
					fr.Loaded -= value;
				else if (frc != null)
					frc.Loaded -= value;
			}
		}

		public object FindResource(object key)
		{
			if (fr != null)
				return fr.FindResource(key);
			if (frc != null)
				return frc.FindResource(key);
			return null;
		}
		public CommandBindingCollection CommandBindings
		{
			get
			{
				if (fr != null)
					return fr.CommandBindings;
				if (frc != null)
					return frc.CommandBindings;
				// This is a new empty collection on each call, so bindings added to it are not
				// kept.
				return new CommandBindingCollection();
			}
		}
		public ContextMenu ContextMenu
		{
			get
			{
				if (fr != null)
					return fr.ContextMenu;
				if (frc != null)
					return frc.ContextMenu;
				return null;
			}
			set
			{
				if (fr != null)
					fr.ContextMenu = value;
				else if (frc != null)
					frc.ContextMenu = value;
			}
		}
		public DependencyObject FindName(string s)
		{
			DependencyObject r = null;
			// A null or empty name returns null before any lookup.
			if (string.IsNullOrEmpty(s))
				return r;
			if (fr != null)
			{
				r = fr.FindName(s) as DependencyObject;
				if (r != null)
					return r;
			}
			else if (frc != null)
			{
				r = frc.FindName(s) as DependencyObject;
				if (r != null)
					return r;
			}
			else return null;
			// When the namescope lookup finds nothing, a logical-tree search from the wrapped
			// object is tried. For example, a name missing from fr's namescope is still looked for
			// among fr's logical descendants.
			return LogicalTreeHelper.FindLogicalNode(AsDepObject, s) as DependencyObject;
		}
		public string Name
		{
			get
			{
				if (fr != null)
					return fr.Name;
				if (frc != null)
					return frc.Name;
				return string.Empty;
			}
		}
		public bool IsLoaded
		{
			get
			{
				if (fr != null)
					return fr.IsLoaded;
				if (frc != null)
					return frc.IsLoaded;
				return false;
			}
		}
	}
}
