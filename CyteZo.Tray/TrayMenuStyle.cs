using System.Windows.Forms;

namespace CyteZo.Tray
{
    // The plain look of the tray menu: a check margin for Launch at login, no image margin,
    // and a little air around the separators between item groups.
    internal static class TrayMenuStyle
    {
        public static ContextMenuStrip Create()
        {
            var menu = new TrayMenu();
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

        // The tray rebuilds its menu on status changes and disposes the old one. Mono keeps an open
        // menu as the keyboard capture until it is dismissed and hit-tests the capture at the next
        // click, so a menu disposed while open must be dismissed first.
        private sealed class TrayMenu : ContextMenuStrip
        {
            protected override void Dispose(bool disposing)
            {
                if (disposing && Visible) ProcessDialogKey(Keys.Escape);
                base.Dispose(disposing);
            }
        }
    }
}
