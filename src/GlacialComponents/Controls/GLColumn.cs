using System;
using System.Collections;
using System.Drawing;

namespace GlacialComponents.Controls
{
	/// <summary>
	/// A column of the list. A changed text, width or alignment tells the list to repaint.
	/// </summary>
	public class GLColumn
	{
		/// <summary>Raised when the column's look has changed.</summary>
		public event ChangedEventHandler ChangedEvent;

		private string text = "";
		private int width = 100;
		private ContentAlignment textAlignment = ContentAlignment.MiddleLeft;

		/// <summary>Embedded editor type of the column.</summary>
		public GLActivatedEmbeddedTypes ActivatedEmbeddedType = GLActivatedEmbeddedTypes.None;
		/// <summary>Show check boxes in the column.</summary>
		public bool CheckBoxes = false;
		/// <summary>Image of the header, -1 for none.</summary>
		public int ImageIndex = -1;
		/// <summary>Name of the column.</summary>
		public string Name = "";
		/// <summary>Sort the column as numbers.</summary>
		public bool NumericSort = false;

		/// <summary>Header text.</summary>
		public string Text
		{
			get { return text; }
			set { text = value; OnChanged(); }
		}

		/// <summary>Width in pixels.</summary>
		public int Width
		{
			get { return width; }
			set { width = value; OnChanged(); }
		}

		/// <summary>Alignment of the header and cell texts.</summary>
		public ContentAlignment TextAlignment
		{
			get { return textAlignment; }
			set { textAlignment = value; OnChanged(); }
		}

		private void OnChanged()
		{
			if ( ChangedEvent != null )
				ChangedEvent( this, new ChangedEventArgs( ChangedTypes.ColumnChanged, this, null, null ) );
		}
	}

	/// <summary>
	/// The columns of a list.
	/// </summary>
	public class GLColumnCollection : CollectionBase
	{
		/// <summary>Raised when a column is added or changed.</summary>
		public event ChangedEventHandler ChangedEvent;

		/// <summary>Column at the index.</summary>
		public GLColumn this[ int index ]
		{
			get { return (GLColumn)List[index]; }
		}

		/// <summary>Adds a column.</summary>
		public int Add( GLColumn column )
		{
			column.ChangedEvent += new ChangedEventHandler( Column_Changed );
			int index = List.Add( column );
			Column_Changed( this, new ChangedEventArgs( ChangedTypes.ColumnCollectionChanged, column, null, null ) );
			return index;
		}

		/// <summary>Adds columns.</summary>
		public void AddRange( GLColumn[] columns )
		{
			foreach ( GLColumn column in columns )
				Add( column );
		}

		private void Column_Changed( object source, ChangedEventArgs e )
		{
			if ( ChangedEvent != null )
				ChangedEvent( source, e );
		}
	}
}
