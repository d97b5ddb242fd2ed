namespace GlacialComponents.Controls
{
	/// <summary>
	/// Interface for a user control to implement if it wants to be embedded in the GlacialListControl.
	/// </summary>
	public interface GLEmbeddedControl 
	{
		/// <summary>Item that we are to embedded in.</summary>
		GLItem Item { get; set; }
		/// <summary>Subitem that we are to embedded in.</summary>
		GLSubItem SubItem { get; set; }
		/// <summary>The list control that the item and sub-item are associated with.</summary>
		GlacialList ListControl { get; set; }
		/// <summary>Required.  Return the text this embedded control want to set the subitem's text to.</summary>
		string GLReturnText();
		/// <summary>Called when the item has been loaded.</summary>
		bool GLLoad(GLItem item , GLSubItem subItem , GlacialList listctrl);
		/// <summary>Called when the item is being unloaded.</summary>
		void GLUnload();
	}
}
