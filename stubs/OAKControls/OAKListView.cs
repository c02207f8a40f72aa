// Stand-in for the OAKControls list view (an outside control that can't be had here).
// A ListView that shows an image of its SmallImageList in a subitem, as LVM_SETITEM with
// LVIF_IMAGE does for a Windows list view. The list draws the images itself (owner draw),
// since user32's SendMessage does nothing under Mono.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OAKControls
{
	public class OAKListView : ListView
	{
		private const int LVM_SETITEM = 0x1006;
		private const int LVIF_TEXT = 0x1;
		private const int LVIF_IMAGE = 0x2;

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct LV_ITEM
		{
			public int mask;
			public int iItem;
			public int iSubItem;
			public int state;
			public int stateMask;
			public string pszText;
			public int cchTextMax;
			public int iImage;
			public IntPtr lParam;
			public int iIndent;
		}

		public OAKListView()
		{
			this.OwnerDraw = true;
		}

		/// <summary>
		/// LVM_SETITEM for the list with that handle: LVIF_TEXT sets the subitem's text and
		/// LVIF_IMAGE the image it shows. Returns 1 when the item was set, 0 otherwise.
		/// </summary>
		public static int SendMessage(IntPtr hWnd, int msg, int wParam, ref LV_ITEM lParam)
		{
			OAKListView list = Control.FromHandle(hWnd) as OAKListView;

			if (msg != LVM_SETITEM || list == null || lParam.iItem < 0 || lParam.iItem >= list.Items.Count)
			{
				return 0;
			}

			ListViewItem item = list.Items[lParam.iItem];

			if (lParam.iSubItem < 0 || lParam.iSubItem >= item.SubItems.Count)
			{
				return 0;
			}

			ListViewItem.ListViewSubItem sub = item.SubItems[lParam.iSubItem];

			if ((lParam.mask & LVIF_TEXT) != 0)
			{
				sub.Text = lParam.pszText;
			}

			if ((lParam.mask & LVIF_IMAGE) != 0)
			{
				sub.Tag = lParam.iImage;
			}

			list.Invalidate(sub.Bounds);
			return 1;
		}

		protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
		{
			e.DrawDefault = true;
			base.OnDrawColumnHeader(e);
		}

		protected override void OnDrawItem(DrawListViewItemEventArgs e)
		{
			// Details view draws each subitem in OnDrawSubItem
			e.DrawDefault = this.View != View.Details;
			base.OnDrawItem(e);
		}

		protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
		{
			if (e.SubItem.Tag is int && this.SmallImageList != null && (int) e.SubItem.Tag < this.SmallImageList.Images.Count)
			{
				e.DrawBackground();
				e.Graphics.DrawImage(this.SmallImageList.Images[(int) e.SubItem.Tag], e.Bounds.Location);
			}
			else
			{
				e.DrawDefault = true;
			}
			base.OnDrawSubItem(e);
		}
	}
}
