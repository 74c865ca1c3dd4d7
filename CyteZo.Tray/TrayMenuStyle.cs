using System.Windows.Forms;

namespace CyteZo.Tray
{
    // The plain look of the tray menu: a check margin for Launch at login, no image margin,
    // and a little air around the separators between item groups.
    internal static class TrayMenuStyle
    {
        public static ContextMenuStrip Create()
        {
            var menu = new ContextMenuStrip();
            menu.ShowImageMargin = false;
            menu.ShowCheckMargin = true;
            return menu;
        }

        public static ToolStripMenuItem Apply(ToolStripMenuItem item)
        {
            item.Padding = new Padding(2, 3, 2, 3);
            return item;
        }

        public static void ApplyGroupSpacing(ContextMenuStrip menu)
        {
            foreach (ToolStripItem item in menu.Items)
            {
                if (item is ToolStripSeparator)
                {
                    item.Margin = new Padding(0, 2, 0, 2);
                }
            }
        }
    }
}
