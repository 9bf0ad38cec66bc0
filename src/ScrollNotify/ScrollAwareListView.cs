using System.Windows.Forms;

namespace ScrollNotify
{
    /// <summary>
    /// A ListView that tells its scroll handlers when its content scrolls, by scroll bar or by
    /// mouse wheel.
    /// </summary>
    public class ScrollAwareListView : ListView
    {
        private const int WM_HSCROLL = 0x114;
        private const int WM_VSCROLL = 0x115;

        private ScrollEventHandler scrollHandlers;

        public void AddScrollHandler(ScrollEventHandler handler)
        {
            scrollHandlers += handler;
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_HSCROLL || m.Msg == WM_VSCROLL)
            {
                ScrollEventType type = (ScrollEventType)((int)(long)m.WParam & 0xffff);
                OnScroll(new ScrollEventArgs(type, 0, m.Msg == WM_HSCROLL ? ScrollOrientation.HorizontalScroll : ScrollOrientation.VerticalScroll));
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            OnScroll(new ScrollEventArgs(e.Delta > 0 ? ScrollEventType.SmallDecrement : ScrollEventType.SmallIncrement, 0, ScrollOrientation.VerticalScroll));
        }

        protected virtual void OnScroll(ScrollEventArgs e)
        {
            if (scrollHandlers != null) scrollHandlers(this, e);
        }
    }
}
