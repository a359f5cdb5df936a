/*
 * Supplies the dark palette, the fonts and factory methods for labels, buttons, text boxes and
 * check boxes, plus four painted controls. Card is a panel with a one-pixel border. Bar is a 0 to
 * 100 gradient progress bar. Stat extends Card with caption, value and subtext labels laid out at
 * fixed positions. Verdict pairs a coloured dot with a name and a status line. Every factory call
 * builds a new control and a new Font, which the caller then owns.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ElneRen.TunnelCheck
{
    // Shared palette and control factories.
    static class Theme
    {
        /// <summary>
        /// Asks for Segoe UI and falls back to the generic sans-serif family only if the
        /// constructor throws ArgumentException.
        /// </summary>
        public static Font UI(float size, FontStyle style)
        {
            try { return new Font("Segoe UI", size, style); }
            catch (ArgumentException) { return new Font(FontFamily.GenericSansSerif, size, style); }
        }
        /// <summary>
        /// Same pattern as UI: Consolas first, then the generic monospace family on
        /// ArgumentException.
        /// </summary>
        public static Font Mono(float size)
        {
            try { return new Font("Consolas", size); }
            catch (ArgumentException) { return new Font(FontFamily.GenericMonospace, size); }
        }

        /// <summary>
        /// The backgrounds get lighter from Bg through Panel and Panel2 to Line, and the text
        /// colours get dimmer from Fg to Fg2 to Fg3. Fg3 also serves as the "not tested" colour in
        /// Verdict.
        /// </summary>
        public static readonly Color Bg      = Color.FromArgb(10, 15, 24);
        public static readonly Color Panel   = Color.FromArgb(18, 26, 40);
        public static readonly Color Panel2  = Color.FromArgb(24, 34, 52);
        public static readonly Color Line    = Color.FromArgb(34, 47, 68);
        public static readonly Color Fg      = Color.FromArgb(232, 238, 248);
        public static readonly Color Fg2     = Color.FromArgb(167, 180, 204);
        public static readonly Color Fg3     = Color.FromArgb(107, 122, 150);
        public static readonly Color Accent  = Color.FromArgb(53, 214, 196);
        public static readonly Color Accent2 = Color.FromArgb(74, 157, 255);
        public static readonly Color Warn    = Color.FromArgb(251, 191, 36);
        public static readonly Color Bad     = Color.FromArgb(248, 113, 113);

        /// <summary>
        /// The transparent background lets the card colour show through, and AutoSize sizes the
        /// label to its text, so callers only need to set Location.
        /// </summary>
        public static Label Text(string s, float size, FontStyle style, Color colour)
        {
            return new Label { Text = s, Font = UI(size, style), ForeColor = colour, BackColor = Color.Transparent, AutoSize = true };
        }

        /// <summary>
        /// Only the height is fixed. Width and position are left to the caller.
        /// </summary>
        public static Button Btn(string text, bool primary)
        {
            var b = new Button
            {
                Text = text,
                Font = UI(9.5f, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                Height = 34,
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false,
            };
            b.FlatAppearance.BorderSize = 1;
            if (primary)
            {
                b.BackColor = Accent;
                // Near-black text keeps the label readable on the bright accent fill.
                b.ForeColor = Color.FromArgb(6, 18, 28);
                b.FlatAppearance.BorderColor = Accent;
                b.FlatAppearance.MouseOverBackColor = Color.FromArgb(96, 228, 213);
            }
            else
            {
                b.BackColor = Panel2;
                b.ForeColor = Fg;
                b.FlatAppearance.BorderColor = Line;
                b.FlatAppearance.MouseOverBackColor = Line;
            }
            return b;
        }

        /// <summary>
        /// The monospaced font keeps typed addresses and numbers aligned.
        /// </summary>
        public static TextBox Input(string value, int width)
        {
            return new TextBox
            {
                Text = value,
                Width = width,
                Font = Mono(10f),
                BackColor = Panel2,
                ForeColor = Fg,
                BorderStyle = BorderStyle.FixedSingle,
            };
        }

        public static CheckBox Check(string text, bool on)
        {
            return new CheckBox
            {
                Text = text,
                Checked = on,
                Font = UI(9f, FontStyle.Regular),
                ForeColor = Fg2,
                BackColor = Color.Transparent,
                AutoSize = true,
                Cursor = Cursors.Hand,
            };
        }
    }

    // A themed panel with a one-pixel border.
    class Card : Panel
    {
        public Card()
        {
            BackColor = Theme.Panel;
            Padding = new Padding(14, 12, 14, 12);
            // Double buffering stops the border from flickering when the panel repaints, and
            // ResizeRedraw repaints it whole, so no old border edge stays inside a grown card.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                   | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // DrawRectangle with a one-pixel pen covers the far edge coordinate, so without the
            // minus one the right and bottom lines would fall outside the client area.
            using (var pen = new Pen(Theme.Line))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    // Two-colour progress bar.
    sealed class Bar : Control
    {
        /// <summary>
        /// Always kept between 0 and 100 by the Value setter.
        /// </summary>
        int _value;
        public Bar()
        {
            Height = 6;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public int Value
        {
            get { return _value; }
            set
            {
                // Clamps out-of-range input: 150 becomes 100 and -3 becomes 0. An unchanged value
                // returns early and skips the repaint.
                int v = value < 0 ? 0 : value > 100 ? 100 : value;
                if (v == _value) return;
                _value = v;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Panel2);
            // At zero only the track colour is painted.
            if (_value <= 0) return;
            // Multiplies in long before dividing so a large width cannot overflow. A width of 200
            // at 37 gives 74 pixels, and the one-pixel minimum keeps any positive value visible.
            int w = (int)((long)Width * _value / 100);
            if (w < 1) w = 1;
            // The gradient spans the whole control rather than just the filled part, so a short
            // bar shows only the Accent end of it.
            using (var b = new LinearGradientBrush(
                       new Rectangle(0, 0, Width, Height), Theme.Accent, Theme.Accent2, LinearGradientMode.Horizontal))
                e.Graphics.FillRectangle(b, 0, 0, w, Height);
        }
    }

    // Labelled metric card.
    sealed class Stat : Card
    {
        readonly Label _value, _caption, _sub;

        /// <summary>
        /// The child labels sit at fixed pixel positions, and the caption is forced to upper case.
        /// The value starts as "-" until Set is called.
        /// </summary>
        public Stat(string caption)
        {
            Padding = new Padding(12, 10, 12, 10);
            _caption = Theme.Text(caption.ToUpperInvariant(), 7.5f, FontStyle.Bold, Theme.Fg3);
            _caption.Location = new Point(12, 9);
            Controls.Add(_caption);
            _value = Theme.Text("-", 19f, FontStyle.Bold, Theme.Fg);
            _value.Location = new Point(11, 24);
            Controls.Add(_value);
            _sub = Theme.Text("", 7.5f, FontStyle.Regular, Theme.Fg3);
            _sub.Location = new Point(12, 56);
            Controls.Add(_sub);
        }

        /// <summary>
        /// A null sub is shown as empty text.
        /// </summary>
        public void Set(string value, string sub, Color colour)
        {
            _value.Text = value;
            _value.ForeColor = colour;
            _sub.Text = sub ?? "";
        }
    }

    // A dot and a name.
    sealed class Verdict : Panel
    {
        readonly Label _name, _text;
        /// <summary>
        /// Starts in the "not tested" grey, matching the initial status text.
        /// </summary>
        Color _dot = Theme.Fg3;

        public Verdict(string name)
        {
            Height = 32;
            BackColor = Color.Transparent;
            _name = Theme.Text(name, 9.5f, FontStyle.Bold, Theme.Fg);
            _name.Location = new Point(22, 2);
            Controls.Add(_name);
            _text = Theme.Text("not tested", 8.5f, FontStyle.Regular, Theme.Fg3);
            _text.Location = new Point(22, 17);
            Controls.Add(_text);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// The status text stays dim only while the dot is the "not tested" grey, and otherwise
        /// brightens to Fg2. Invalidate is needed because the dot is painted rather than held in a
        /// label.
        /// </summary>
        public void Set(Color dot, string text)
        {
            _dot = dot;
            _text.Text = text;
            _text.ForeColor = dot == Theme.Fg3 ? Theme.Fg3 : Theme.Fg2;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The 10-pixel dot at x = 4 sits to the left of both labels, which start at x = 22.
            using (var b = new SolidBrush(_dot))
                e.Graphics.FillEllipse(b, 4, 9, 10, 10);
        }
    }
}
