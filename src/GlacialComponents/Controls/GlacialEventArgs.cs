using System;
using System.Drawing;
using System.Windows.Forms;

namespace GlacialComponents.Controls
{
	#region Delegates

	/// <summary>
	/// Delegate event handler used to notify changes in the control.
	/// </summary>
	public delegate void ChangedEventHandler(object source, ChangedEventArgs e);

	#endregion

	#region Event Args

	/// <summary>
	/// Carries what has changed from a column, item or sub-item to its list.
	/// </summary>
	public class ChangedEventArgs : EventArgs
	{
		/// <summary>What has changed.</summary>
		public ChangedTypes ChangedType;
		/// <summary>The column that changed, or null.</summary>
		public GLColumn Column;
		/// <summary>The item that changed, or null.</summary>
		public GLItem Item;
		/// <summary>The sub-item that changed, or null.</summary>
		public GLSubItem SubItem;

		/// <summary>Constructor.</summary>
		public ChangedEventArgs( ChangedTypes ctType, GLColumn column, GLItem item, GLSubItem subItem )
		{
			ChangedType = ctType;
			Column = column;
			Item = item;
			SubItem = subItem;
		}
	}

	#endregion

	#region Enumerations

	/// <summary>Identifies what has changed.</summary>
	public enum ChangedTypes 
	{
		/// <summary>Requires an invalidation on the control.</summary>
		GeneralInvalidate,
		/// <summary>A subitem has changed.</summary>
		SubItemChanged,
		/// <summary>A subitem region has changed.</summary>
		SubItemCollectionChanged,
		/// <summary>An item (entire row) has changed.</summary>
		ItemChanged,
		/// <summary>An item's region has changed.</summary>
		ItemCollectionChanged,
		/// <summary>A Column item has changed.</summary>
		ColumnChanged,
		/// <summary>A Column region has changed.</summary>
		ColumnCollectionChanged,
		/// <summary>The focused item (entire row) has changed.</summary>
		FocusedChanged,
		/// <summary>The selection items have changed.</summary>
		SelectionChanged,
		/// <summary>The column's visual state has changed.</summary>
		ColumnStateChanged
	}

	/// <summary>Identifies the state a column is in.</summary>
	public enum ColumnStates 
	{
		/// <summary>None</summary>
		csNone			= 0,
		/// <summary>Pressed (mousedown)</summary>
		csPressed		= (1<<0),
		/// <summary>Currently hot (underlined)</summary>
		csHot			= (1<<1)
	}

	/// <summary>Describes what embedded type is hot or active.</summary>
	public enum GLActivatedEmbeddedTypes 
	{
		/// <summary>Nothing is hot.</summary>
		None , 
		/// <summary>Custom user control active.</summary>
		UserType , 
		/// <summary>Text box active.</summary>
		TextBox ,
		/// <summary>Combo box active.</summary>
		ComboBox ,
		/// <summary>Picker active.</summary>
		DateTimePicker
	}

	/// <summary>Identifies the control style of the list.</summary>
	public enum GLControlStyles 
	{
		/// <summary>Normal style.</summary>
		Normal ,
		/// <summary>Super-flat style.</summary>
		SuperFlat ,
		/// <summary>XP style.</summary>
		XP
	}

	/// <summary>Grid line styles.</summary>
	public enum GLGridLineStyles 
	{
		/// <summary>No grid lines.</summary>
		gridNone , 	
		/// <summary>Dashed grid lines.</summary>
		gridDashed ,	
		/// <summary>Solid grid lines.</summary>
		gridSolid
	}

	/// <summary>Grid styles.</summary>
	public enum GLGridLines 
	{											
		/// <summary>Both horz and vert lines.</summary>
		gridBoth , 
		/// <summary>Vertical grids only.</summary>
		gridVertical , 
		/// <summary>Horizontal grids only.</summary>
		gridHorizontal
	}

	/// <summary>Grid line types.</summary>
	public enum GLGridTypes
	{
		/// <summary>Normal behavior.</summary>
		gridNormal , 
		/// <summary>Draw grids only if a record exists.</summary>
		gridOnExists
	}
	
	/// <summary>Identifies regions for hit testing.</summary>
	public enum GLListRegion
	{
		/// <summary>Region is the header.</summary>
		header ,
		/// <summary>Region is the client.</summary>
		client ,
		/// <summary>Region is the nonclient.</summary>
		nonclient
	}

	/// <summary>Identifies what sort order to use.</summary>
	public enum SortDirections 	
	{
		/// <summary>Ascending sort.</summary>
		SortAscending , 
		/// <summary>Descending sort.</summary>
		SortDescending
	}

	/// <summary>Identifies the hover event type.</summary>
	public enum HoverTypes 
	{
		/// <summary>Mouse is first hovering.</summary>
		HoverStart ,
		/// <summary>Mouse has just hovered away.</summary>
		HoverEnd
	}

	/// <summary>Identifies the current internal state of the list.</summary>
	public enum ListStates 	
	{
		/// <summary>No state.</summary>
		stateNone ,
		/// <summary>The user is selecting.</summary>
		stateSelecting ,
		/// <summary>The user is selecting columns.</summary>
		stateColumnSelect , 
		/// <summary>The user is resizing a column.</summary>
		stateColumnResizing
	}

	/// <summary>Sorting type to be performed.</summary>
	public enum SortTypes
	{
		/// <summary>No sorting.</summary>
		None ,
		/// <summary>Simple insertion sort.</summary>
		InsertionSort , 
		/// <summary>Merge sort.</summary>
		MergeSort , 
		/// <summary>Quick sort.</summary>
		QuickSort
	}

	#endregion
}
