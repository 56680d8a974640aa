/*
 * Shows a borderless, topmost alert in the bottom-right corner of a screen's working area. It
 * closes itself after a fixed run of timer ticks and can shake briefly when it appears. The timer
 * starts when the form is shown and stops when it closes. "Dispensar" only closes the alert, while
 * the review button closes it and then runs the callback it was given.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace RalleVan.Live
{
    internal sealed class DesktopNotice : Form
    {
        private readonly Timer timer = new Timer { Interval = 40 };
        private readonly Point anchor;
        private readonly bool animated;
        private int frame;
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        private static extern bool SystemParametersInfo(uint operation, uint parameter, out int value, uint flags);

        internal DesktopNotice(Screen screen, string title, string detail, Action openToolkit)
        {
            Text = "RalleVan · Atenção";
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            ClientSize = new Size(362, 144);
            BackColor = Color.FromArgb(64, 21, 26);
            ForeColor = Color.WhiteSmoke;
            Font = SystemFonts.MessageBoxFont;

            Panel accent = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = Color.FromArgb(255, 83, 97) };
            Label eyebrow = new Label { Location = new Point(18, 10), Width = 300, Height = 19, Text = "RALLEVAN  ·  ATENÇÃO", ForeColor = Color.FromArgb(255, 157, 164) };
            Label heading = new Label { Location = new Point(18, 31), Width = 326, Height = 22, Text = title, AutoEllipsis = true, UseMnemonic = false };
            Label body = new Label { Location = new Point(18, 57), Width = 326, Height = 44, Text = detail, AutoEllipsis = true, UseMnemonic = false };
            Button dismiss = new Button { Location = new Point(255, 104), Size = new Size(89, 28), Text = "Dispensar", FlatStyle = FlatStyle.Flat };
            Button review = new Button { Location = new Point(18, 104), Size = new Size(132, 28), Text = "Ver no Toolkit", FlatStyle = FlatStyle.Flat };
            dismiss.Click += delegate { Close(); };
            // Closes first, so the alert is gone whatever the callback then does.
            review.Click += delegate { Close(); openToolkit(); };
            Controls.AddRange(new Control[] { accent, eyebrow, heading, body, dismiss, review });

            Rectangle area = screen.WorkingArea;
            // Places the form 18 px in from the bottom-right corner, and Math.Max keeps it on
            // screen when the area is smaller than the form. Example: an area of 0,0,1920,1040
            // gives 1540,878.
            anchor = new Point(Math.Max(area.Left, area.Right - Width - 18), Math.Max(area.Top, area.Bottom - Height - 18));
            Location = anchor;
            int animation;
            // The shake runs only when menu animation is on and the SystemParametersInfo query
            // both succeeds and returns nonzero.
            animated = SystemInformation.IsMenuAnimationEnabled && SystemParametersInfo(0x1042, 0, out animation, 0) && animation != 0;
            timer.Tick += delegate { Advance(); };
            Shown += delegate { timer.Start(); };
            FormClosed += delegate { timer.Stop(); };
        }

        /// <summary>
        /// The alert appears without taking focus from the window the user is working in.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams {
            get
            {
                CreateParams value = base.CreateParams;
                value.ExStyle |= 0x00000080 | 0x08000000;
                return value;
            }
        }
        private void Advance()
        {
            frame++;
            if (animated && frame <= 9) {
                // Frames 1 to 8 alternate −5 px (odd frames) and +5 px (even frames) around the
                // anchor, and frame 9 puts the form back on it.
                Left = anchor.X + (frame == 9 ? 0 : (frame % 2 == 0 ? 5 : -5));
            }
            // At 40 ms per tick, frame 325 closes the alert after about 13 s.
            if (frame >= 325) {
                Close();
            }
        }
        protected override void Dispose(bool disposing) { if (disposing) { timer.Dispose(); } base.Dispose(disposing); }
    }
}
