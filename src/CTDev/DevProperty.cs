using System;

namespace CTDev
{
	/// <summary>
	/// Marks a property that the developer's property page shows (CTDevSupport.ShowPropertyPage).
	/// The named arguments choose how it is shown and edited.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class DevPropertyAttribute : Attribute
	{
		/// <summary>
		/// An IEditor with a parameterless constructor whose actions are offered beside the value.
		/// </summary>
		public Type EditorType { get; set; }
		/// <summary>
		/// Shown but not edited.
		/// </summary>
		public bool ReadOnly { get; set; }
		/// <summary>
		/// Edited in a box that takes several lines (scripts).
		/// </summary>
		public bool MultiLine { get; set; }
		/// <summary>
		/// Edited with a check box.
		/// </summary>
		public bool IsBoolean { get; set; }
		/// <summary>
		/// A list of symbol names, one a line.
		/// </summary>
		public bool IsSymbolList { get; set; }
		/// <summary>
		/// An enum type whose names are offered in a drop-down.
		/// </summary>
		public Type Enumerable { get; set; }
		/// <summary>
		/// The label shown instead of the property's name.
		/// </summary>
		public string LabelToUse { get; set; }
	}
}
