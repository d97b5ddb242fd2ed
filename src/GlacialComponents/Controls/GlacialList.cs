using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GlacialComponents.Controls
{
	/// <summary>
	/// A list of rows with columns. A header row shows the column texts, each item is one row of
	/// ItemHeight and a sub-item's Control is shown inside its cell.
	/// </summary>
	public class GlacialList : Control
	{
		#region Properties

		/// <summary>Let the user resize columns.</summary>
		public bool AllowColumnResize { get; set; }
		/// <summary>Let the user select several rows.</summary>
		public bool AllowMultiselect { get; set; }
		/// <summary>Background of every other row.</summary>
		public Color AlternateBackground { get; set; }
		/// <summary>Use AlternateBackground.</summary>
		public bool AlternatingColors { get; set; }
		/// <summary>Row height follows the font.</summary>
		public bool AutoHeight { get; set; }
		/// <summary>Stretch the background image.</summary>
		public bool BackgroundStretchToFit { get; set; }
		/// <summary>Visual style.</summary>
		public GLControlStyles ControlStyle { get; set; }
		/// <summary>Select whole rows.</summary>
		public bool FullRowSelect { get; set; }
		/// <summary>Colour of the grid lines.</summary>
		public Color GridColor { get; set; } = Color.LightGray;
		/// <summary>Which grid lines are drawn.</summary>
		public GLGridLines GridLines { get; set; } = GLGridLines.gridBoth;
		/// <summary>How grid lines are drawn.</summary>
		public GLGridLineStyles GridLineStyle { get; set; } = GLGridLineStyles.gridSolid;
		/// <summary>Where grid lines are drawn.</summary>
		public GLGridTypes GridTypes { get; set; } = GLGridTypes.gridOnExists;
		/// <summary>Height of the header row.</summary>
		public int HeaderHeight { get; set; } = 22;
		/// <summary>Show the header row.</summary>
		public bool HeaderVisible { get; set; } = true;
		/// <summary>Wrap header texts.</summary>
		public bool HeaderWordWrap { get; set; }
		/// <summary>Highlight the column under the mouse.</summary>
		public bool HotColumnTracking { get; set; }
		/// <summary>Highlight the row under the mouse.</summary>
		public bool HotItemTracking { get; set; }
		/// <summary>Colour of the highlight.</summary>
		public Color HotTrackingColor { get; set; }
		/// <summary>Raise hover events.</summary>
		public bool HoverEvents { get; set; }
		/// <summary>Hover delay.</summary>
		public int HoverTime { get; set; }
		/// <summary>Images for columns and cells.</summary>
		public ImageList ImageList { get; set; }
		/// <summary>Height of a row.</summary>
		public int ItemHeight { get; set; } = 18;
		/// <summary>Wrap cell texts.</summary>
		public bool ItemWordWrap { get; set; }
		/// <summary>Rows can be selected.</summary>
		public bool Selectable { get; set; }
		/// <summary>Text colour of a selected row.</summary>
		public Color SelectedTextColor { get; set; }
		/// <summary>Background of a selected row.</summary>
		public Color SelectionColor { get; set; }
		/// <summary>Draw a border around the list.</summary>
		public bool ShowBorder { get; set; } = true;
		/// <summary>Draw the focus rectangle.</summary>
		public bool ShowFocusRect { get; set; }
		/// <summary>Sort algorithm.</summary>
		public SortTypes SortType { get; set; }
		/// <summary>Header colour of the super-flat style.</summary>
		public Color SuperFlatHeaderColor { get; set; }

		private GLColumnCollection columns = new GLColumnCollection();
		private GLItemCollection items = new GLItemCollection();

		/// <summary>The columns.</summary>
		public GLColumnCollection Columns
		{
			get { return columns; }
		}

		/// <summary>The rows.</summary>
		public GLItemCollection Items
		{
			get { return items; }
		}

		#endregion

		/// <summary>Constructor.</summary>
		public GlacialList()
		{
			SetStyle( ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true );
			columns.ChangedEvent += new ChangedEventHandler( List_Changed );
			items.ChangedEvent += new ChangedEventHandler( List_Changed );
		}

		private void List_Changed( object source, ChangedEventArgs e )
		{
			LayoutControls();
			Invalidate();
		}

		#region Layout

		private int BorderWidth
		{
			get { return ShowBorder ? 1 : 0; }
		}

		private int RowsTop
		{
			get { return BorderWidth + ( HeaderVisible ? HeaderHeight : 0 ); }
		}

		private Rectangle GetCellRect( int row, int column )
		{
			int x = BorderWidth;
			for ( int i = 0; i < column; i++ )
				x += columns[i].Width;
			return new Rectangle( x, RowsTop + row * ItemHeight, columns[column].Width, ItemHeight );
		}

		/// <summary>Puts every sub-item's control into its cell.</summary>
		private void LayoutControls()
		{
			for ( int row = 0; row < items.Count; row++ )
			{
				for ( int column = 0; column < items[row].SubItems.Count; column++ )
				{
					Control control = items[row].SubItems[column].Control;
					if ( control == null )
						continue;
					if ( control.Parent != this )
						Controls.Add( control );
					if ( column < columns.Count )
					{
						Rectangle cell = GetCellRect( row, column );
						cell.Inflate( -1, -1 );
						control.Bounds = cell;
					}
				}
			}
		}

		/// <summary>Keeps the controls in their cells when the size changes.</summary>
		protected override void OnResize( EventArgs e )
		{
			base.OnResize( e );
			LayoutControls();
		}

		#endregion

		#region Painting

		private static StringFormat GetStringFormat( ContentAlignment alignment )
		{
			StringFormat format = new StringFormat( StringFormatFlags.NoWrap );
			format.Trimming = StringTrimming.EllipsisCharacter;
			string name = alignment.ToString();
			format.Alignment = name.EndsWith( "Left" ) ? StringAlignment.Near : name.EndsWith( "Right" ) ? StringAlignment.Far : StringAlignment.Center;
			format.LineAlignment = name.StartsWith( "Top" ) ? StringAlignment.Near : name.StartsWith( "Bottom" ) ? StringAlignment.Far : StringAlignment.Center;
			return format;
		}

		/// <summary>Draws the header, the rows, the grid and the border.</summary>
		protected override void OnPaint( PaintEventArgs e )
		{
			base.OnPaint( e );
			Graphics g = e.Graphics;
			int right = BorderWidth;

			for ( int column = 0; column < columns.Count; column++ )
			{
				StringFormat format = GetStringFormat( columns[column].TextAlignment );
				Rectangle cell = GetCellRect( 0, column );
				right = cell.Right;
				if ( HeaderVisible )
				{
					Rectangle header = new Rectangle( cell.X, BorderWidth, cell.Width, HeaderHeight );
					g.FillRectangle( SystemBrushes.Control, header );
					g.DrawRectangle( SystemPens.ControlDark, header.X, header.Y, header.Width - 1, header.Height - 1 );
					g.DrawString( columns[column].Text, Font, SystemBrushes.ControlText, header, format );
				}
				for ( int row = 0; row < items.Count; row++ )
				{
					GLItem item = items[row];
					cell = GetCellRect( row, column );
					Color back = item.BackColor;
					Color fore = item.ForeColor;
					GLSubItem subItem = column < item.SubItems.Count ? item.SubItems[column] : null;
					if ( subItem != null && !subItem.BackColor.IsEmpty )
						back = subItem.BackColor;
					if ( subItem != null && !subItem.ForeColor.IsEmpty )
						fore = subItem.ForeColor;
					using ( Brush brush = new SolidBrush( back ) )
						g.FillRectangle( brush, cell );
					if ( subItem != null && ( subItem.Control == null || subItem.ForceText ) )
						using ( Brush brush = new SolidBrush( fore ) )
							g.DrawString( subItem.Text, Font, brush, cell, format );
				}
			}

			int rowsBottom = RowsTop + items.Count * ItemHeight;
			int gridBottom = GridTypes == GLGridTypes.gridOnExists ? rowsBottom : ClientSize.Height;
			if ( GridLineStyle != GLGridLineStyles.gridNone )
			{
				using ( Pen pen = new Pen( GridColor ) )
				{
					if ( GridLineStyle == GLGridLineStyles.gridDashed )
						pen.DashStyle = DashStyle.Dash;
					if ( GridLines != GLGridLines.gridVertical )
						for ( int y = RowsTop + ItemHeight - 1; y < gridBottom; y += ItemHeight )
							g.DrawLine( pen, BorderWidth, y, right - 1, y );
					if ( GridLines != GLGridLines.gridHorizontal )
						for ( int column = 0; column < columns.Count; column++ )
						{
							int x = GetCellRect( 0, column ).Right - 1;
							g.DrawLine( pen, x, RowsTop, x, gridBottom - 1 );
						}
				}
			}

			for ( int row = 0; row < items.Count; row++ )
			{
				if ( items[row].RowBorderSize > 0 )
					using ( Pen pen = new Pen( items[row].RowBorderColor, items[row].RowBorderSize ) )
						g.DrawRectangle( pen, BorderWidth, RowsTop + row * ItemHeight, right - BorderWidth - 1, ItemHeight - 1 );
			}

			if ( ShowBorder )
				g.DrawRectangle( SystemPens.ControlDark, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1 );
		}

		#endregion
	}
}
