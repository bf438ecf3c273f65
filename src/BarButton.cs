using System.Drawing;
using System.Windows.Forms;

namespace Dravania {
    /// <summary>A flat button for the windows' bars. The primary one is filled with the accent colour of the Html() links.</summary>
    internal class BarButton : Button {
        private static readonly Color Accent = Color.FromArgb(0x00, 0x68, 0x7a);
        public BarButton(string text, bool primary) {
            Text = text; AutoSize = true; FlatStyle = FlatStyle.Flat; Padding = new Padding(10, 0, 10, 0); Cursor = Cursors.Hand;
            Font = new Font("Segoe UI", 10F, primary ? FontStyle.Bold : FontStyle.Regular);
            BackColor = primary ? Accent : App.Cream; ForeColor = primary ? Color.White : Color.FromArgb(0x1d, 0x2a, 0x28);
            FlatAppearance.BorderColor = primary ? Accent : App.Line;
        }
    }
}
