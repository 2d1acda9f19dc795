using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SytaRex.CustomControls
{
    /// <summary>
    /// セルにコントロール(ボタン、プログレスバー)を埋め込めるListView
    /// </summary>
    public class ListViewEx : ListView
    {
        private const int WM_PAINT = 0x000F;

        private class EmbeddedControl
        {
            public Control Control;
            public int Column;
            public int Row;
            public Rectangle Inset;
        }

        private List<EmbeddedControl> m_embeddedControls = new List<EmbeddedControl>();

        /// <summary>
        /// セルにコントロールを埋め込む
        /// </summary>
        public void AddEmbeddedControl(Control control, int col, int row)
        {
            Rectangle rect = Items[row].SubItems[col].Bounds;
            Rectangle inset = new Rectangle(control.Left - rect.Left, control.Top - rect.Top, rect.Width - control.Width, rect.Height - control.Height);
            m_embeddedControls.Add(new EmbeddedControl() { Control = control, Column = col, Row = row, Inset = inset });
            Controls.Add(control);
            PlaceEmbeddedControls();
        }

        /// <summary>
        /// セルに埋め込んだコントロールを返す
        /// </summary>
        public Control GetEmbeddedControl(int col, int row)
        {
            EmbeddedControl ec = m_embeddedControls.Find(x => x.Column == col && x.Row == row);
            return ec == null ? null : ec.Control;
        }

        /// <summary>
        /// 行に埋め込んだコントロールを削除し、後ろの行を詰める
        /// </summary>
        public void RemoveEmbeddedControlAtRow(int row)
        {
            foreach (EmbeddedControl ec in m_embeddedControls.FindAll(x => x.Row == row))
            {
                Controls.Remove(ec.Control);
                ec.Control.Dispose();
                m_embeddedControls.Remove(ec);
            }
            foreach (EmbeddedControl ec in m_embeddedControls.FindAll(x => x.Row > row))
            {
                ec.Row--;
            }
            PlaceEmbeddedControls();
        }

        /// <summary>
        /// 埋め込んだコントロールをセルの位置に合わせる
        /// </summary>
        private void PlaceEmbeddedControls()
        {
            foreach (EmbeddedControl ec in m_embeddedControls)
            {
                if (ec.Row >= Items.Count)
                {
                    continue;
                }
                Rectangle rect = Items[ec.Row].SubItems[ec.Column].Bounds;
                Rectangle bounds = new Rectangle(rect.X + ec.Inset.X, rect.Y + ec.Inset.Y, rect.Width - ec.Inset.Width, rect.Height - ec.Inset.Height);
                if (ec.Control.Bounds != bounds)
                {
                    ec.Control.Bounds = bounds;
                }
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_PAINT)
            {
                PlaceEmbeddedControls();
            }
            base.WndProc(ref m);
        }
    }
}
