using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace GlacialComponents.Controls
{
	/// <summary>
	/// A cell of a row. Its Control, if any, is shown inside the cell.
	/// </summary>
	public class GLSubItem
	{
		/// <summary>Raised when the text or the embedded control has changed.</summary>
		public event ChangedEventHandler ChangedEvent;

		private string text = "";
		private Control control = null;

		/// <summary>Cell background, Empty for the row's.</summary>
		public Color BackColor = Color.Empty;
		/// <summary>Check state.</summary>
		public bool Checked = false;
		/// <summary>Draw the text even with a control.</summary>
		public bool ForceText = false;
		/// <summary>Text colour, Empty for the row's.</summary>
		public Color ForeColor = Color.Empty;
		/// <summary>Alignment of the image.</summary>
		public HorizontalAlignment ImageAlignment = HorizontalAlignment.Left;
		/// <summary>Image, -1 for none.</summary>
		public int ImageIndex = -1;

		/// <summary>Cell text.</summary>
		public string Text
		{
			get { return text; }
			set { text = value; OnChanged(); }
		}

		/// <summary>Control shown inside the cell.</summary>
		public Control Control
		{
			get { return control; }
			set { control = value; OnChanged(); }
		}

		private void OnChanged()
		{
			if ( ChangedEvent != null )
				ChangedEvent( this, new ChangedEventArgs( ChangedTypes.SubItemChanged, null, null, this ) );
		}
	}

	/// <summary>
	/// The cells of a row.
	/// </summary>
	public class GLSubItemCollection : CollectionBase
	{
		/// <summary>Raised when a sub-item is added or changed.</summary>
		public event ChangedEventHandler ChangedEvent;

		/// <summary>Sub-item at the index.</summary>
		public GLSubItem this[ int index ]
		{
			get { return (GLSubItem)List[index]; }
		}

		/// <summary>Adds sub-items.</summary>
		public void AddRange( GLSubItem[] subItems )
		{
			foreach ( GLSubItem subItem in subItems )
			{
				subItem.ChangedEvent += new ChangedEventHandler( SubItem_Changed );
				List.Add( subItem );
			}
			SubItem_Changed( this, new ChangedEventArgs( ChangedTypes.SubItemCollectionChanged, null, null, null ) );
		}

		private void SubItem_Changed( object source, ChangedEventArgs e )
		{
			if ( ChangedEvent != null )
				ChangedEvent( source, e );
		}
	}

	/// <summary>
	/// A row of the list.
	/// </summary>
	public class GLItem
	{
		/// <summary>Raised when a sub-item has changed.</summary>
		public event ChangedEventHandler ChangedEvent;

		/// <summary>Row background.</summary>
		public Color BackColor = Color.White;
		/// <summary>Row text colour.</summary>
		public Color ForeColor = Color.Black;
		/// <summary>Colour of the row border.</summary>
		public Color RowBorderColor = Color.Black;
		/// <summary>Width of the row border, 0 for none.</summary>
		public int RowBorderSize = 0;

		private GLSubItemCollection subItems = new GLSubItemCollection();

		/// <summary>Constructor.</summary>
		public GLItem()
		{
			subItems.ChangedEvent += new ChangedEventHandler( SubItems_Changed );
		}

		/// <summary>The cells of the row.</summary>
		public GLSubItemCollection SubItems
		{
			get { return subItems; }
		}

		private void SubItems_Changed( object source, ChangedEventArgs e )
		{
			e.Item = this;
			if ( ChangedEvent != null )
				ChangedEvent( source, e );
		}
	}

	/// <summary>
	/// The rows of a list.
	/// </summary>
	public class GLItemCollection : CollectionBase
	{
		/// <summary>Raised when an item is added or changed.</summary>
		public event ChangedEventHandler ChangedEvent;

		/// <summary>Item at the index.</summary>
		public GLItem this[ int index ]
		{
			get { return (GLItem)List[index]; }
		}

		/// <summary>Adds an item.</summary>
		public int Add( GLItem item )
		{
			item.ChangedEvent += new ChangedEventHandler( Item_Changed );
			int index = List.Add( item );
			Item_Changed( this, new ChangedEventArgs( ChangedTypes.ItemCollectionChanged, null, item, null ) );
			return index;
		}

		private void Item_Changed( object source, ChangedEventArgs e )
		{
			if ( ChangedEvent != null )
				ChangedEvent( source, e );
		}
	}
}
