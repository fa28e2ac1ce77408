// Stand-in for DevExpress.XtraBars, a UI library that can't be had here: plain objects that hold a
// menu bar's items and their visibility, with no drawing.
using System.Collections.Generic;

namespace DevExpress.XtraBars
{
	public enum BarItemVisibility
	{
		Always,
		Never,
	}

	public class BarManager
	{
		public Bar MainMenu { get; set; }
	}

	public class Bar
	{
		public List<BarItemLink> ItemLinks { get; } = new List<BarItemLink>();
	}

	public class BarItemLink
	{
		public BarItem Item { get; set; }

		public bool Visible { get; set; } = true;
	}

	public abstract class BarItem
	{
		public object Tag { get; set; }

		public BarItemVisibility Visibility { get; set; }
	}

	public class BarSubItem : BarItem
	{
		public List<BarItemLink> ItemLinks { get; } = new List<BarItemLink>();
	}

	public class BarButtonItem : BarItem
	{
	}
}
