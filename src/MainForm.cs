/*
 * Builds a single dark-themed window with two modes that share one content host. The client mode
 * probes a far end over UDP and TCP and turns the findings into tunnel sizes and per-protocol
 * verdicts. The far-end mode listens on UDP ports so the other machine has something to probe.
 * Each mode runs its long work on a background thread, a Prober or a Responder, which reports back
 * through a Sink that marshals every update onto the UI thread with Post. A test ends by posting
 * Finished, which fills the result cards and keeps the report text for showing, saving and
 * copying.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace ElneRen.TunnelCheck
{
    /// <summary>
    /// The main window. It also holds the Win32 theming calls, the log-box helpers and the Sink
    /// that bridges worker threads to the controls.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Row holding the two mode tabs, docked under the header and above _host.
        /// </summary>
        private readonly Panel _modeBar;
        /// <summary>
        /// Docked-fill container that holds exactly one of _testPanel or _answerPanel at a time;
        /// ShowMode swaps them.
        /// </summary>
        private readonly Panel _host;
        /// <summary>
        /// Both pages are built once in the constructor and kept while the other is shown, so their
        /// inputs and logs survive a mode switch.
        /// </summary>
        private Panel _testPanel;
        private Panel _answerPanel;

        private TextBox _target, _port;
        private CheckBox _idle, _deep;
        private Button _run;
        private Bar _bar;
        private Label _phase;
        private RichTextBox _log;

        /// <summary>
        /// Result cards that ResetResults blanks and Finished fills from the Findings.
        /// </summary>
        private Stat _mtu, _wg, _mss, _keep;
        private Verdict _vWg, _vIpsec, _vOvpn, _vTcp;
        private Label _natLine, _qualityLine, _mtuMath;
        private Button _save, _copy, _showReport;
        /// <summary>
        /// Report text from the last finished test, or the error message if the worker threw. It is
        /// empty until the first Finished, which is also when the buttons that use it become
        /// enabled.
        /// </summary>
        private string _reportText = "";

        /// <summary>
        /// Background thread for the current probe. Nothing joins it; stopping goes through
        /// _prober.Stop.
        /// </summary>
        private Thread _worker;
        private Prober _prober;
        /// <summary>
        /// True from the moment a test starts until Finished or StopEverything clears it. While it
        /// is true, the run button acts as Stop.
        /// </summary>
        private volatile bool _running;

        private TextBox _listenPorts;
        private Button _listen;
        private RichTextBox _listenLog;
        private Label _listenState;
        private ListBox _addresses;
        /// <summary>
        /// Current listener, or null when not listening. ToggleListen reads IsListening on it to
        /// decide whether a click starts or stops.
        /// </summary>
        private Responder _responder;
        private Thread _responderThread;

        public MainForm()
        {
            // Sets the window's appearance and size. The minimum size keeps the fixed-position
            // cards and buttons from overlapping.
            Text = "TunnelCheck";
            BackColor = Theme.Bg;
            ForeColor = Theme.Fg;
            Font = Theme.UI(9f, FontStyle.Regular);
            ClientSize = new Size(1040, 700);
            MinimumSize = new Size(940, 640);
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
            // A failed icon load only leaves the default icon; it must not stop the window from
            // opening.
            try { Icon = Icons.Load(); } catch (Exception) { }

            // The title bar can only be themed once a native window handle exists, hence the
            // HandleCreated hook rather than a call here.
            HandleCreated += delegate { DarkTitleBar(Handle); };

            // Docked controls are laid out in reverse order of adding, so the last one added takes
            // the outermost edge. _host goes in first so it fills whatever space the mode bar and
            // the header leave after them.
            _host = new Panel();
            _host.Dock = DockStyle.Fill;
            _host.BackColor = Theme.Bg;
            Controls.Add(_host);

            // The mode bar is created here, but BuildModeBar adds it to Controls before
            // BuildHeader adds the header. That order puts the header at the very top and the tabs
            // directly beneath it.
            _modeBar = new Panel();
            BuildModeBar();
            BuildHeader();
            _testPanel = BuildTestPanel();
            _answerPanel = BuildAnswerPanel();

            // Both pages must exist before this call, because ShowMode reads _testPanel and
            // _answerPanel and restyles the tabs that BuildModeBar created.
            ShowMode(true);

            // Closing the window must end the test and release the port,
            // or the next launch finds it already in use.
            FormClosing += delegate { StopEverything(); };
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Asks the desktop window manager to draw a dark title bar. It tries attribute 20 first
        /// and, if that call returns a failure code (nonzero), retries with 19. When dwmapi.dll or
        /// the export is absent, the default title bar stays.
        /// </summary>
        private static void DarkTitleBar(IntPtr handle)
        {
            int on = 1;
            try
            {
                if (DwmSetWindowAttribute(handle, 20, ref on, sizeof(int)) != 0)
                    DwmSetWindowAttribute(handle, 19, ref on, sizeof(int));
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string appName, string idList);

        // Dark scrollbars, given once the control has a window. Systems without the DLL or the
        // export keep the default scrollbars.
        private static class Dark
        {
            /// <summary>
            /// Hooks HandleCreated instead of theming right away, because the control may not have
            /// a window yet when it is built. The theme must be reapplied whenever the handle is
            /// recreated.
            /// </summary>
            public static void Scrollbars(Control c)
            {
                c.HandleCreated += delegate
                {
                    try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); }
                    catch (DllNotFoundException) { }
                    catch (EntryPointNotFoundException) { }
                };
            }
        }

        /// <summary>
        /// Header strip with the icon, the title, a subtitle and a right-docked brand label. Its
        /// Paint handler draws a one-pixel separator along the bottom edge.
        /// </summary>
        private void BuildHeader()
        {
            var head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = 62;
            head.BackColor = Theme.Panel;
            // The line is drawn at Height - 1 so it sits inside the panel's client area rather
            // than just past it.
            head.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Theme.Line))
                    e.Graphics.DrawLine(pen, 0, head.Height - 1, head.Width, head.Height - 1);
            };

            var icon = new PictureBox();
            icon.Image = Icons.Tile(34);
            icon.Size = new Size(34, 34);
            icon.Location = new Point(18, 14);
            icon.BackColor = Color.Transparent;
            head.Controls.Add(icon);

            var title = Theme.Text("TunnelCheck", 14f, FontStyle.Bold, Theme.Fg);
            title.Location = new Point(62, 11);
            head.Controls.Add(title);

            var sub = Theme.Text("What a path will carry, before you build a VPN on it", 8.5f, FontStyle.Regular, Theme.Fg3);
            sub.Location = new Point(63, 33);
            head.Controls.Add(sub);

            var brand = Theme.Text("ElneRen", 8f, FontStyle.Bold, Theme.Accent);
            brand.AutoSize = false;
            brand.Dock = DockStyle.Right;
            brand.Width = 140;
            brand.TextAlign = ContentAlignment.MiddleRight;
            brand.Padding = new Padding(0, 0, 20, 0);
            head.Controls.Add(brand);

            Controls.Add(head);
        }

        /// <summary>
        /// Lays out the two tabs side by side. The second one is placed eight pixels after the
        /// measured width of the first.
        /// </summary>
        private void BuildModeBar()
        {
            _modeBar.Dock = DockStyle.Top;
            _modeBar.Height = 48;
            _modeBar.BackColor = Theme.Bg;
            _modeBar.Padding = new Padding(16, 8, 16, 6);

            _tabTest = Tab("Test a path", true);
            _tabTest.Location = new Point(16, 8);
            _tabTest.Click += delegate { ShowMode(true); };

            _tabAnswer = Tab("Answer for the far end", false);
            _tabAnswer.Location = new Point(16 + _tabTest.Width + 8, 8);
            _tabAnswer.Click += delegate { ShowMode(false); };

            _modeBar.Controls.Add(_tabTest);
            _modeBar.Controls.Add(_tabAnswer);
            Controls.Add(_modeBar);
        }

        // The two VPN ends are not the same machine. The client tests a path; the
        // server runs something for it to test against. One window, two jobs,
        // never both at once.
        private Button _tabTest, _tabAnswer;

        /// <summary>
        /// Sizes a tab to its caption measured in 9.5-point bold, plus 34 pixels of padding. For
        /// example, a caption 120 pixels wide gives a 154-pixel tab. Colours are left to ShowMode.
        /// </summary>
        private static Button Tab(string text, bool on)
        {
            var b = Theme.Btn(text, false);
            b.Width = TextRenderer.MeasureText(text, Theme.UI(9.5f, FontStyle.Bold)).Width + 34;
            b.Height = 32;
            return b;
        }

        /// <summary>
        /// Swaps the host's single child and recolours the tabs so the selected one uses the accent
        /// colour. Clicking the tab that is already shown returns at once, without touching layout.
        /// </summary>
        private void ShowMode(bool test)
        {
            // Keep this one panel doing the job. Panels that sit docked-fill on
            // first show do not always re-layout when the app's single form is
            // re-parented a second time (whole window goes blank). Only restyle
            // the tabs when the selection actually changes.
            var panel = test ? _testPanel : _answerPanel;
            if (_host.Controls.Count == 1 && ReferenceEquals(_host.Controls[0], panel)) return;

            // Layout is suspended around the swap so the host lays out once, with the new panel
            // already docked and visible. Clearing only detaches the old panel; it is kept in its
            // field for the next switch.
            _host.SuspendLayout();
            _host.Controls.Clear();
            panel.Dock = DockStyle.Fill;
            panel.Visible = true;
            _host.Controls.Add(panel);
            _host.ResumeLayout(true);

            _tabTest.BackColor = test ? Theme.Accent : Theme.Panel2;
            _tabTest.ForeColor = test ? Color.FromArgb(6, 18, 28) : Theme.Fg;
            _tabTest.FlatAppearance.BorderColor = test ? Theme.Accent : Theme.Line;
            _tabAnswer.BackColor = !test ? Theme.Accent : Theme.Panel2;
            _tabAnswer.ForeColor = !test ? Color.FromArgb(6, 18, 28) : Theme.Fg;
            _tabAnswer.FlatAppearance.BorderColor = !test ? Theme.Accent : Theme.Line;
        }

        /// <summary>
        /// Builds the client page: an input card on top, a status strip with the phase label and
        /// progress bar under it, and below them the log on the left beside the result column.
        /// </summary>
        private Panel BuildTestPanel()
        {
            var page = new Panel();
            page.Dock = DockStyle.Fill;
            page.BackColor = Theme.Bg;
            page.Padding = new Padding(16, 6, 16, 16);

            var inputs = new Card();
            inputs.Dock = DockStyle.Top;
            inputs.Height = 108;

            var lTarget = Theme.Text("ADDRESS OF THE FAR END", 7.5f, FontStyle.Bold, Theme.Fg3);
            lTarget.Location = new Point(14, 12);
            inputs.Controls.Add(lTarget);

            _target = Theme.Input("", 300);
            _target.AccessibleName = "Far end address";
            _target.Location = new Point(14, 30);
            _target.Font = Theme.Mono(11f);
            _target.Height = 28;
            inputs.Controls.Add(_target);

            var lPort = Theme.Text("UDP PORT", 7.5f, FontStyle.Bold, Theme.Fg3);
            lPort.Location = new Point(326, 12);
            inputs.Controls.Add(lPort);

            // Defaults to 51820. Whatever is typed is checked later by SafePort when the test
            // starts, not while typing.
            _port = Theme.Input("51820", 90);
            _port.AccessibleName = "UDP port";
            _port.Location = new Point(326, 30);
            _port.Font = Theme.Mono(11f);
            inputs.Controls.Add(_port);

            _run = Theme.Btn("Start the test", true);
            _run.Width = 150;
            _run.Location = new Point(430, 29);
            _run.Click += delegate { StartOrStop(); };
            inputs.Controls.Add(_run);

            _idle = Theme.Check("Also measure how long a quiet connection survives  (adds a few minutes)", false);
            _idle.Location = new Point(16, 70);
            inputs.Controls.Add(_idle);
            _deep = Theme.Check("Longer quality sample", false);
            _deep.Location = new Point(_idle.Left + 430, 70);
            inputs.Controls.Add(_deep);

            var status = new Panel();
            status.Dock = DockStyle.Top;
            status.Height = 46;
            status.BackColor = Theme.Bg;
            status.Padding = new Padding(0, 12, 0, 0);

            _phase = Theme.Text("Ready.", 9f, FontStyle.Regular, Theme.Fg2);
            _phase.Location = new Point(2, 12);
            status.Controls.Add(_phase);

            // The bar is docked to the bottom of the status strip, under the phase label that sits
            // in the 12-pixel top padding.
            _bar = new Bar();
            _bar.Dock = DockStyle.Bottom;
            status.Controls.Add(_bar);

            var below = new Panel();
            below.Dock = DockStyle.Fill;
            below.BackColor = Theme.Bg;

            var results = new Panel();
            results.Dock = DockStyle.Fill;
            results.BackColor = Theme.Bg;
            results.Padding = new Padding(12, 0, 0, 0);
            results.Controls.Add(BuildResults());

            _log = Box();
            _log.AccessibleName = "What it is doing";
            var logCard = Titled("WHAT IT IS DOING", _log);
            logCard.Dock = DockStyle.Left;
            logCard.Width = 360;

            // The fill panel goes in before the left-docked log card, so the log claims its 360
            // pixels first and the results take the remaining width.
            below.Controls.Add(results);
            below.Controls.Add(logCard);

            // Added in reverse: inputs (added last) docks at the very top, status docks under it,
            // and below fills the rest.
            page.Controls.Add(below);
            page.Controls.Add(status);
            page.Controls.Add(inputs);
            return page;
        }

        /// <summary>
        /// Result column. From top to bottom it holds the four stat tiles, the MTU arithmetic line,
        /// the verdict card, a quality card that fills the middle, and the action buttons at the
        /// bottom.
        /// </summary>
        private Control BuildResults()
        {
            var col = new Panel();
            col.Dock = DockStyle.Fill;
            col.BackColor = Theme.Bg;

            var stats = new TableLayoutPanel();
            stats.Dock = DockStyle.Top;
            stats.Height = 88;
            stats.BackColor = Theme.Bg;
            stats.ColumnCount = 4;
            stats.RowCount = 1;
            // Four equal 25% columns, one per stat tile, in a single full-height row.
            for (int i = 0; i < 4; i++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
            stats.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            _mtu = new Stat("Path MTU");
            _wg = new Stat("WireGuard MTU");
            _mss = new Stat("TCP MSS clamp");
            _keep = new Stat("Keepalive");

            Stat[] arr = { _mtu, _wg, _mss, _keep };
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i].Dock = DockStyle.Fill;
                // Inner gaps are five pixels on each side of a tile, so neighbours end up ten
                // apart. The outer edges of the first and last tiles get no margin, so the row
                // lines up with the cards below it.
                arr[i].Margin = new Padding(i == 0 ? 0 : 5, 0, i == 3 ? 0 : 5, 8);
                stats.Controls.Add(arr[i], i, 0);
            }

            _mtuMath = Theme.Text("", 8.5f, FontStyle.Regular, Theme.Fg3);
            _mtuMath.AutoSize = false;
            _mtuMath.Dock = DockStyle.Top;
            _mtuMath.Height = 36;
            _mtuMath.Padding = new Padding(2, 10, 0, 0);
            _mtuMath.Font = Theme.Mono(8.5f);

            var verdict = new Card();
            verdict.Dock = DockStyle.Top;
            verdict.Height = 170;
            var vTitle = Theme.Text("WHAT WILL WORK ON THIS PATH", 7.5f, FontStyle.Bold, Theme.Fg3);
            vTitle.Location = new Point(14, 10);
            verdict.Controls.Add(vTitle);

            _vWg = new Verdict("WireGuard");
            _vIpsec = new Verdict("IPsec");
            _vOvpn = new Verdict("OpenVPN");
            _vTcp = new Verdict("TCP 443 fallback");

            Verdict[] rows = { _vWg, _vIpsec, _vOvpn, _vTcp };
            for (int i = 0; i < rows.Length; i++)
            {
                // Rows are 31 pixels apart starting at y = 28, so the fourth row sits at 121 and
                // the NAT line fits below it at 150 within the 170-pixel card.
                rows[i].Location = new Point(12, 28 + i * 31);
                rows[i].Width = 460;
                rows[i].Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                verdict.Controls.Add(rows[i]);
            }

            _natLine = Theme.Text("", 9f, FontStyle.Regular, Theme.Fg2);
            _natLine.AutoSize = false;
            _natLine.Location = new Point(12, 150);
            _natLine.Size = new Size(460, 18);
            _natLine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            verdict.Controls.Add(_natLine);

            var quality = new Card();
            quality.Dock = DockStyle.Fill;
            quality.Height = 70;
            var qTitle = Theme.Text("HOW THE PATH BEHAVES", 7.5f, FontStyle.Bold, Theme.Fg3);
            qTitle.Location = new Point(14, 10);
            quality.Controls.Add(qTitle);
            _qualityLine = Theme.Text("Not measured yet.", 9f, FontStyle.Regular, Theme.Fg2);
            _qualityLine.AutoSize = false;
            _qualityLine.Location = new Point(12, 30);
            _qualityLine.Size = new Size(460, 34);
            _qualityLine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            quality.Controls.Add(_qualityLine);

            var actions = new Panel();
            actions.Dock = DockStyle.Bottom;
            actions.Height = 54;
            actions.BackColor = Theme.Bg;
            actions.Padding = new Padding(0, 12, 0, 0);

            // These three buttons stay disabled until Finished stores a report. ResetResults
            // disables them again at each new start.
            _showReport = Theme.Btn("Show the full report", false);
            _showReport.Width = 160;
            _showReport.Location = new Point(0, 12);
            _showReport.Enabled = false;
            _showReport.Click += delegate { ShowReportWindow(); };
            actions.Controls.Add(_showReport);

            _save = Theme.Btn("Save report...", false);
            _save.Width = 130;
            _save.Location = new Point(168, 12);
            _save.Enabled = false;
            _save.Click += delegate { SaveReport(); };
            actions.Controls.Add(_save);

            _copy = Theme.Btn("Copy", false);
            _copy.Width = 90;
            _copy.Location = new Point(306, 12);
            _copy.Enabled = false;
            // The clipboard can be held by another process, which raises ExternalException. The
            // button caption then reports the failure instead of the app crashing. ResetResults
            // puts the caption back to Copy.
            _copy.Click += delegate
            {
                try { Clipboard.SetText(_reportText); _copy.Text = "Copied"; }
                catch (ExternalException) { _copy.Text = "Could not copy"; }
            };
            actions.Controls.Add(_copy);

            // Added fill first and the top-docked controls last, in reverse of their on-screen
            // order. The stats tiles end up topmost and the quality card takes whatever height is
            // left.
            col.Controls.Add(quality);
            col.Controls.Add(actions);
            col.Controls.Add(verdict);
            col.Controls.Add(_mtuMath);
            col.Controls.Add(stats);
            return col;
        }

        /// <summary>
        /// Wraps a control in a card under a 22-pixel caption. The content is added before the
        /// label so the top-docked label is laid out first and the content fills below it.
        /// </summary>
        private static Card Titled(string caption, Control content)
        {
            var card = new Card();
            var label = Theme.Text(caption, 7.5f, FontStyle.Bold, Theme.Fg3);
            label.AutoSize = false;
            label.Dock = DockStyle.Top;
            label.Height = 22;
            content.Dock = DockStyle.Fill;
            card.Controls.Add(content);
            card.Controls.Add(label);
            return card;
        }

        /// <summary>
        /// Read-only, borderless, word-wrapping monospace log box with dark scrollbars. URL
        /// detection is off so addresses in the log stay plain text. It is shared by both logs and
        /// the report window.
        /// </summary>
        private static RichTextBox Box()
        {
            var b = new RichTextBox();
            b.BackColor = Theme.Panel2;
            b.ForeColor = Theme.Fg2;
            b.BorderStyle = BorderStyle.None;
            b.Font = Theme.Mono(8.75f);
            b.ReadOnly = true;
            b.WordWrap = true;
            b.DetectUrls = false;
            b.ScrollBars = RichTextBoxScrollBars.Vertical;
            Dark.Scrollbars(b);
            return b;
        }

        /// <summary>
        /// Builds the far-end page: a control card with the port list, the listen button and a
        /// firewall-command button, then the machine's own addresses on the left and the activity
        /// log filling the rest.
        /// </summary>
        private Panel BuildAnswerPanel()
        {
            var page = new Panel();
            page.Dock = DockStyle.Fill;
            page.BackColor = Theme.Bg;
            page.Padding = new Padding(16, 6, 16, 16);

            var controls = new Card();
            controls.Dock = DockStyle.Top;
            controls.Height = 112;

            var lPorts = Theme.Text("UDP PORTS TO LISTEN ON", 7.5f, FontStyle.Bold, Theme.Fg3);
            lPorts.Location = new Point(14, 12);
            controls.Controls.Add(lPorts);

            // The default list is comma-separated. ParsePorts drops blanks, non-numbers,
            // out-of-range values and repeats.
            _listenPorts = Theme.Input("51820,51821,500,4500,1194", 340);
            _listenPorts.AccessibleName = "UDP ports to listen on";
            _listenPorts.Location = new Point(14, 30);
            _listenPorts.Font = Theme.Mono(10.5f);
            _listenPorts.Height = 28;
            controls.Controls.Add(_listenPorts);

            _listen = Theme.Btn("Start listening", true);
            _listen.Width = 150;
            _listen.Location = new Point(368, 29);
            _listen.Click += delegate { ToggleListen(); };
            controls.Controls.Add(_listen);

            var firewall = Theme.Btn("Copy firewall command", false);
            firewall.Width = 190;
            firewall.Location = new Point(530, 29);
            firewall.Click += delegate { CopyFirewall(); };
            controls.Controls.Add(firewall);

            _listenState = Theme.Text("Not listening.", 9f, FontStyle.Regular, Theme.Fg3);
            _listenState.Location = new Point(16, 74);
            controls.Controls.Add(_listenState);

            var below = new Panel();
            below.Dock = DockStyle.Fill;
            below.BackColor = Theme.Bg;
            below.Padding = new Padding(0, 12, 0, 0);

            var help = new Card();
            help.Dock = DockStyle.Left;
            help.Width = 330;
            var hTitle = Theme.Text("TELL THE OTHER END TO TEST ONE OF THESE", 7.5f, FontStyle.Bold, Theme.Fg3);
            hTitle.Location = new Point(14, 10);
            help.Controls.Add(hTitle);
            var hText = Theme.Text(
                "If the far end is across the internet, it needs this\n" +
                "machine's public address and the port forwarded to it.",
                8f, FontStyle.Regular, Theme.Fg3);
            hText.AutoSize = false;
            hText.Location = new Point(14, 28);
            hText.Size = new Size(300, 32);
            help.Controls.Add(hText);

            _addresses = new ListBox();
            _addresses.BackColor = Theme.Panel2;
            _addresses.ForeColor = Theme.Fg;
            _addresses.BorderStyle = BorderStyle.None;
            _addresses.Font = Theme.Mono(10f);
            _addresses.Location = new Point(12, 66);
            _addresses.Size = new Size(306, 120);
            _addresses.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _addresses.ItemHeight = 22;
            Dark.Scrollbars(_addresses);
            // Owner-drawn: the native highlight is a bright blue that is not in
            // the palette, and it stretches the full width of the control.
            _addresses.DrawMode = DrawMode.OwnerDrawFixed;
            // Draws each row itself: a line-coloured background plus a three-pixel accent bar when
            // selected, then the address text ten pixels in from the left edge.
            _addresses.DrawItem += delegate(object s, DrawItemEventArgs e)
            {
                // An empty list can still raise DrawItem with index -1, and there is no item to
                // draw then.
                if (e.Index < 0) return;
                bool on = (e.State & DrawItemState.Selected) == DrawItemState.Selected;

                using (var bg = new SolidBrush(on ? Theme.Line : Theme.Panel2))
                    e.Graphics.FillRectangle(bg, e.Bounds);
                if (on)
                    using (var mark = new SolidBrush(Theme.Accent))
                        e.Graphics.FillRectangle(mark, e.Bounds.X, e.Bounds.Y + 3, 3, e.Bounds.Height - 6);

                var text = new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, _addresses.Items[e.Index].ToString(),
                                      _addresses.Font, text, on ? Theme.Accent : Theme.Fg,
                                      TextFormatFlags.VerticalCenter);
            };
            help.Controls.Add(_addresses);

            var copy = Theme.Btn("Copy the selected address", false);
            copy.Location = new Point(12, 196);
            copy.Width = 306;
            copy.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            copy.Click += delegate
            {
                // Does nothing with no selection. A busy clipboard is ignored silently.
                if (_addresses.SelectedItem == null) return;
                try { Clipboard.SetText(_addresses.SelectedItem.ToString()); }
                catch (ExternalException) { }
            };
            help.Controls.Add(copy);

            _listenLog = Box();
            _listenLog.AccessibleName = "Activity";
            var log = Titled("ACTIVITY", _listenLog);
            log.Dock = DockStyle.Fill;

            var gap = new Panel();
            gap.Dock = DockStyle.Left;
            gap.Width = 12;
            gap.BackColor = Theme.Bg;

            // Added fill, then the left-docked gap, then help, so help takes the left edge, the
            // 12-pixel gap comes next, and the log fills the remainder.
            below.Controls.Add(log);
            below.Controls.Add(gap);
            below.Controls.Add(help);

            page.Controls.Add(below);
            page.Controls.Add(controls);

            // Fills the list while the page is built, so the addresses reflect the interfaces
            // present at startup.
            FillAddresses();
            return page;
        }

        /// <summary>
        /// Lists the IPv4 unicast addresses of every interface that is up and is not loopback. If
        /// enumeration fails, the list may be partial or empty. The first address found is
        /// preselected; an empty list gets a single placeholder line with nothing selected.
        /// </summary>
        private void FillAddresses()
        {
            _addresses.Items.Clear();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            _addresses.Items.Add(ip.Address.ToString());
                }
            }
            catch (NetworkInformationException) { }
            if (_addresses.Items.Count > 0) _addresses.SelectedIndex = 0;
            else _addresses.Items.Add("no address found");
        }

        /// <summary>
        /// Builds a netsh command that opens only the first parsed port, or 51820 if none parses.
        /// With "500,4500" the rule is for localport=500 alone. It puts the command on the
        /// clipboard and logs a reminder to run it elevated and to remove the rule afterwards.
        /// </summary>
        private void CopyFirewall()
        {
            var ports = ParsePorts(_listenPorts.Text);
            string p = ports.Count > 0 ? ports[0].ToString(CultureInfo.InvariantCulture) : "51820";
            string cmd = "netsh advfirewall firewall add rule name=\"TunnelCheck\" dir=in action=allow protocol=UDP localport=" + p;
            try
            {
                Clipboard.SetText(cmd);
                AppendLog(_listenLog, "Firewall command copied. Run it in an administrator command prompt,", Theme.Fg2);
                AppendLog(_listenLog, "and remove the rule when the testing is finished.", Theme.Fg3);
            }
            catch (ExternalException) { }
        }

        /// <summary>
        /// Acts as a toggle. If a responder is listening, the click stops it; otherwise it parses
        /// the ports, starts a new Responder on its own background thread and turns the button into
        /// a red Stop.
        /// </summary>
        private void ToggleListen()
        {
            if (_responder != null && _responder.IsListening) { StopListening(); return; }

            var ports = ParsePorts(_listenPorts.Text);
            if (ports.Count == 0) { AppendLog(_listenLog, "No usable port in that list.", Theme.Bad); return; }

            // Always answer one more than the first port too, so whichever port the
            // other end knocks on, the answer comes back from the port it is watching.
            if (!ports.Contains(ports[0] + 1)) ports.Add(ports[0] + 1);

            var tcp = new List<int>(Options.DefaultTcp);
            _listenLog.Clear();
            // The thread below captures this local rather than the field, so it keeps running the
            // instance it started with even after StopListening sets the field to null. The Sink
            // has no phase label or bar, so only the activity log is updated.
            var responder = _responder = new Responder(ports, tcp, true, new Sink(this, _listenLog, null, null));

            _responderThread = new Thread(delegate()
            {
                // Any exception from Run is shown in the activity log through Post. The button
                // state is not changed here.
                try { responder.Run(); }
                catch (Exception ex) { Post(delegate { AppendLog(_listenLog, ex.Message, Theme.Bad); }); }
            });
            _responderThread.IsBackground = true;
            _responderThread.Start();

            _listen.Text = "Stop listening";
            _listen.BackColor = Theme.Bad;
            _listen.FlatAppearance.BorderColor = Theme.Bad;
            _listenState.Text = "Listening. Leave this running while the other end tests.";
            _listenState.ForeColor = Theme.Accent;
        }

        /// <summary>
        /// Stops the current responder, clears the field so the next click starts a fresh one, and
        /// restores the button and the status line.
        /// </summary>
        private void StopListening()
        {
            if (_responder != null) _responder.Stop();
            _responder = null;
            _listen.Text = "Start listening";
            _listen.BackColor = Theme.Accent;
            _listen.FlatAppearance.BorderColor = Theme.Accent;
            _listenState.Text = "Not listening.";
            _listenState.ForeColor = Theme.Fg3;
            AppendLog(_listenLog, "Stopped.", Theme.Fg3);
        }

        /// <summary>
        /// Starts a probe, or asks the running one to stop. A start validates the address, builds
        /// the Options, resets the result cards and launches the worker thread. That thread always
        /// posts Finished, whether or not the probe threw.
        /// </summary>
        private void StartOrStop()
        {
            // Stopping hands the stop to the probe, which ends after the step under way. The button
            // is restored later, in Finished, once the worker has actually posted back.
            if (_running) { _prober.Stop(); _phase.Text = "Stopping..."; return; }

            string target = _target.Text.Trim();
            if (target.Length == 0)
            {
                _phase.Text = "Type the address of the far end first.";
                _phase.ForeColor = Theme.Warn;
                _target.Focus();
                return;
            }

            var opts = new Options();
            opts.Mode = "probe";
            opts.Host = target;
            // An invalid or out-of-range port falls back to 51820 without any message.
            opts.Port = SafePort(_port.Text, 51820);
            opts.Idle = _idle.Checked;
            opts.QualityPackets = _deep.Checked ? 300 : 100;
            foreach (int p in Options.DefaultUdp) opts.PortMatrix.Add(p);
            // The chosen port is tested first when it is not among the defaults. For example, port
            // 12345 becomes element 0 ahead of the default UDP list. A default port keeps its
            // place in the list.
            if (!opts.PortMatrix.Contains(opts.Port)) opts.PortMatrix.Insert(0, opts.Port);
            foreach (int p in Options.DefaultTcp) opts.TcpMatrix.Add(p);

            _log.Clear();
            ResetResults();
            _running = true;
            _run.Text = "Stop";
            _run.BackColor = Theme.Bad;
            _run.FlatAppearance.BorderColor = Theme.Bad;
            _bar.Value = 0;
            _phase.ForeColor = Theme.Fg2;

            // The local prober is what the worker uses. The field lets StartOrStop and
            // StopEverything call Stop on it from the UI thread.
            var prober = _prober = new Prober(opts, new Sink(this, _log, _phase, _bar));
            _worker = new Thread(delegate()
            {
                // A null result reaches Finished when the probe throws. Finished then shows "never
                // answered" and the report holds the exception message.
                Findings found = null;
                string report = "";
                try
                {
                    prober.Run();
                    found = prober.Result;
                    report = Report.Build(found, opts);
                }
                catch (Exception ex)
                {
                    report = "The test stopped: " + ex.Message;
                    Post(delegate { AppendLog(_log, ex.Message, Theme.Bad); });
                }
                // Posted unconditionally, so the button and _running are restored even after a
                // failure, unless the form is already gone.
                Post(delegate { Finished(found, report); });
            });
            _worker.IsBackground = true;
            _worker.Start();
        }

        /// <summary>
        /// Accepts only an integer from 1 to 65535, parsed in the invariant culture. For example, "
        /// 443 " gives 443, while "0", "70000" or "udp" give the fallback.
        /// </summary>
        private static int SafePort(string s, int fallback)
        {
            int n;
            if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0 && n <= 65535)
                return n;
            return fallback;
        }

        /// <summary>
        /// Splits on commas and keeps each valid port once, in first-seen order. For example, "500,
        /// 4500,x,500,0" gives [500, 4500]. An empty or all-invalid string gives an empty list.
        /// </summary>
        private static List<int> ParsePorts(string csv)
        {
            var list = new List<int>();
            foreach (var part in csv.Split(','))
            {
                int n;
                if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n) &&
                    n > 0 && n <= 65535 && !list.Contains(n)) list.Add(n);
            }
            return list;
        }

        /// <summary>
        /// Puts every card back to its untested look and disables the report actions, so nothing
        /// from the previous run is visible while a new one runs.
        /// </summary>
        private void ResetResults()
        {
            _mtu.Set("-", "", Theme.Fg);
            _wg.Set("-", "", Theme.Fg);
            _mss.Set("-", "", Theme.Fg);
            _keep.Set("-", "", Theme.Fg);
            _mtuMath.Text = "";
            _natLine.Text = "";
            _qualityLine.Text = "Not measured yet.";
            _vWg.Set(Theme.Fg3, "not tested");
            _vIpsec.Set(Theme.Fg3, "not tested");
            _vOvpn.Set(Theme.Fg3, "not tested");
            _vTcp.Set(Theme.Fg3, "not tested");
            _save.Enabled = false;
            _copy.Enabled = false;
            _showReport.Enabled = false;
            _copy.Text = "Copy";
        }

        /// <summary>
        /// Runs on the UI thread once the worker is done. It always restores the run button and
        /// enables the report actions. It fills the cards only when the far end completed the
        /// handshake; otherwise the stats stay at "-".
        /// </summary>
        private void Finished(Findings f, string report)
        {
            _running = false;
            _run.Text = "Start the test";
            _run.BackColor = Theme.Accent;
            _run.FlatAppearance.BorderColor = Theme.Accent;
            _bar.Value = 100;
            _reportText = report;
            _save.Enabled = true;
            _copy.Enabled = true;
            _showReport.Enabled = true;

            if (f == null || !f.HandshakeOk)
            {
                _phase.Text = "The far end never answered.";
                _phase.ForeColor = Theme.Bad;
                return;
            }

            _phase.Text = "Done.";
            _phase.ForeColor = Theme.Accent;

            int path = f.PathMtu;
            if (path > 0)
            {
                // Tunnel sizes are the path MTU minus the overhead constants from Report, and the
                // MSS clamp is the WireGuard size minus TcpHeaders. For example, with a 1500 path
                // and the 60 shown in the label, WireGuard gets 1440. The IPsec range uses the
                // worst and typical overheads.
                int wg = path - Report.WireGuardOverhead;
                int ipsecLo = path - Report.IpsecOverheadWorst;
                int mss = wg - Report.TcpHeaders;
                _mtu.Set(path.ToString(CultureInfo.InvariantCulture), "bytes", Theme.Fg);
                _wg.Set(wg.ToString(CultureInfo.InvariantCulture), "bytes", Theme.Accent);
                _mss.Set(mss.ToString(CultureInfo.InvariantCulture), "WireGuard", Theme.Accent);
                _mtuMath.Text =
                    "WireGuard  " + path + " - 60 = " + wg +
                    "      IPsec  " + path + " - 90 to - 73 = " + ipsecLo + " to " + (path - Report.IpsecOverheadTypical) + "\r\n" +
                    "MSS clamp  tunnel MTU - 40   ->   WireGuard " + mss + ",   IPsec " + (ipsecLo - Report.TcpHeaders);
            }

            // The keepalive suggestion is half the longest quiet time that survived, but never
            // under 5 seconds. For example, 120 s survived gives 60 s, and 8 s gives 4, which is
            // raised to 5. Without an idle measurement it shows 25 s, marked as a convention.
            if (f.IdleTested && f.IdleSurvivedSeconds > 0)
            {
                int keep = f.IdleSurvivedSeconds / 2;
                if (keep < 5) keep = 5;
                _keep.Set(keep.ToString(CultureInfo.InvariantCulture) + "s", "survived " + f.IdleSurvivedSeconds + "s", Theme.Accent);
            }
            else
            {
                _keep.Set("25s", "not measured - convention", Theme.Fg3);
            }

            // Each verdict looks at one well-known port for its protocol and reads the state
            // Report derives from the findings.
            SetVerdict(_vWg, f, "udp", 51820, "udp/51820 crosses", "udp/51820 did not cross - move it to a port that does");
            SetVerdict(_vIpsec, f, "udp", 4500, "udp/4500 crosses, which is what NAT traversal needs", "udp/4500 did not cross - IPsec will not come up through this NAT");
            SetVerdict(_vOvpn, f, "udp", 1194, "udp/1194 crosses", "udp/1194 did not cross");
            SetVerdict(_vTcp, f, "tcp", 443, "tcp/443 crosses - a usable last resort", "tcp/443 did not cross");

            // The label turns to the warning colour when carrier-grade NAT was detected.
            _natLine.Text = "NAT:  " + f.NatVerdict + (f.BehindCgnat ? "   (carrier-grade NAT)" : "");
            _natLine.ForeColor = f.BehindCgnat ? Theme.Warn : Theme.Fg2;

            // Colours by loss: above 5% is bad, above 1% is a warning, anything else is normal.
            // For example, 3.2% gets the warning colour. The packet size shown is QualityPayload
            // plus 28. When nothing came back, the line says so in the bad colour.
            if (f.QualityTested && f.Received > 0)
            {
                _qualityLine.Text = string.Format(CultureInfo.InvariantCulture,
                    "{0} of {1} returned at {2} bytes, {3:F1}% lost.\r\nRound trip {4:F1} / {5:F1} / {6:F1} ms,  jitter {7:F1} ms.",
                    f.Received, f.Sent, f.QualityPayload + 28, f.LossPercent,
                    f.RttMinMs, f.RttAvgMs, f.RttMaxMs, f.JitterMs);
                _qualityLine.ForeColor = f.LossPercent > 5 ? Theme.Bad :
                                         f.LossPercent > 1 ? Theme.Warn : Theme.Fg2;
            }
            else
            {
                _qualityLine.Text = "Nothing came back at tunnel-sized packets.";
                _qualityLine.ForeColor = Theme.Bad;
            }
        }

        /// <summary>
        /// Maps the three port states to a colour and a message: passes uses the yes text, blocked
        /// uses the no text, and any other state says the port was not tested.
        /// </summary>
        private static void SetVerdict(Verdict v, Findings f, string proto, int port, string yes, string no)
        {
            Report.PortState state = Report.StateOf(f, proto, port);
            if (state == Report.PortState.Passes) v.Set(Theme.Accent, yes);
            else if (state == Report.PortState.Blocked) v.Set(Theme.Bad, no);
            else v.Set(Theme.Fg3, proto + "/" + port + " was not tested, so nothing is known about it");
        }

        /// <summary>
        /// Opens the stored report in a modal child window, with word wrap off so column layout is
        /// kept. The window is disposed after ShowDialog returns, because a form shown modally is
        /// not disposed when it closes.
        /// </summary>
        private void ShowReportWindow()
        {
            var win = new Form();
            win.Text = "TunnelCheck - full report";
            win.BackColor = Theme.Bg;
            win.ClientSize = new Size(760, 640);
            win.StartPosition = FormStartPosition.CenterParent;
            try { win.Icon = Icons.Load(); } catch (Exception) { }

            var box = Box();
            box.Dock = DockStyle.Fill;
            box.Font = Theme.Mono(9.25f);
            box.ForeColor = Theme.Fg;
            box.BackColor = Theme.Panel;
            box.Text = _reportText;
            box.WordWrap = false;
            win.HandleCreated += delegate { DarkTitleBar(win.Handle); };
            win.Controls.Add(box);
            win.ShowDialog(this);
            win.Dispose();
        }

        /// <summary>
        /// Writes the report as text to the chosen file. Success or the error message is shown in
        /// the phase label. Cancelling the dialog changes nothing.
        /// </summary>
        private void SaveReport()
        {
            var dlg = new SaveFileDialog();
            dlg.Filter = "Text file (*.txt)|*.txt|All files (*.*)|*.*";
            dlg.FileName = "tunnelcheck-report.txt";
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                File.WriteAllText(dlg.FileName, _reportText);
                _phase.Text = "Report saved.";
                _phase.ForeColor = Theme.Accent;
            }
            catch (IOException ex)
            {
                _phase.Text = "Could not save: " + ex.Message;
                _phase.ForeColor = Theme.Bad;
            }
            catch (UnauthorizedAccessException ex)
            {
                _phase.Text = "Could not save: " + ex.Message;
                _phase.ForeColor = Theme.Bad;
            }
        }

        /// <summary>
        /// Called while the window closes. It clears the running flag and asks both workers to
        /// stop; it does not wait for them.
        /// </summary>
        private void StopEverything()
        {
            // A running probe winds down, and stopping the responder frees its listening ports.
            _running = false;
            if (_prober != null) _prober.Stop();
            if (_responder != null) _responder.Stop();
        }

        // Marshals a UI update from a worker thread onto the form's own thread.
        // Nothing is posted once the window is gone, so a worker that finishes
        // while the window closes does not throw.
        private void Post(MethodInvoker action)
        {
            // Skipped when the form is disposed or has no handle yet, because BeginInvoke needs a
            // live window handle. The catches cover the window closing between this check and the
            // call.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                // BeginInvoke queues the update and returns at once, so the worker never waits on
                // the UI. A call already on the UI thread runs immediately.
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Appends one coloured line and follows the end only if the view was already at the end,
        /// so a user scrolled back to read is not pulled down.
        /// </summary>
        private static void AppendLog(RichTextBox box, string text, Color colour)
        {
            if (box == null || box.IsDisposed) return;
            bool pinned = IsAtEnd(box);

            // Keep the box bounded, so a stream that runs for a few hours does not
            // gather memory.
            if (box.TextLength > 300000)
            {
                // Deleting the first 150,000 characters halves the box. For example, 300,001
                // characters become about 150,001 before the new line is added.
                box.Select(0, 150000);
                box.SelectedText = "";
                box.Select(box.TextLength, 0);
            }

            // The caret is moved to the end with nothing selected, so the colour set next applies
            // only to the appended text.
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.SelectionColor = colour;
            box.AppendText(text + "\r\n");
            // Reset the colour of what was just typed, or the next append starts
            // in it too and everything scrolled after goes the wrong colour.
            box.SelectionColor = box.ForeColor;
            if (pinned) box.ScrollToCaret();
        }

        /// <summary>
        /// Treats the box as at the end when the character at its bottom-right corner is within two
        /// of the last index. An empty box, or a failed lookup, counts as at the end.
        /// </summary>
        private static bool IsAtEnd(RichTextBox box)
        {
            if (box.TextLength == 0) return true;
            try
            {
                int last = box.GetCharIndexFromPosition(new Point(box.ClientSize.Width - 2, box.ClientSize.Height - 2));
                return last >= box.TextLength - 2;
            }
            catch (ArgumentException) { return true; }
        }

        /// <summary>
        /// Receives status from a Prober or a Responder on their worker thread and forwards every
        /// call through Post. The label and bar may be null; the listen side passes null for both,
        /// and then only the log is written.
        /// </summary>
        private sealed class Sink : IStatus
        {
            private readonly MainForm _form;
            private readonly RichTextBox _box;
            private readonly Label _state;
            private readonly Bar _bar;

            public Sink(MainForm form, RichTextBox box, Label state, Bar bar)
            {
                _form = form;
                _box = box;
                _state = state;
                _bar = bar;
            }

            public void Phase(string name)
            {
                _form.Post(delegate
                {
                    // The phase name goes both to the status label, when there is one, and into
                    // the log without indentation.
                    if (_state != null) { _state.Text = name; _state.ForeColor = Theme.Fg; }
                    AppendLog(_box, name, Theme.Fg);
                });
            }

            public void Detail(string text)
            {
                // Detail, warning and failure lines are indented three spaces under the current
                // phase and differ only in colour.
                _form.Post(delegate { AppendLog(_box, "   " + text, Theme.Fg2); });
            }

            public void Warn(string text)
            {
                _form.Post(delegate { AppendLog(_box, "   " + text, Theme.Warn); });
            }

            public void Fail(string text)
            {
                _form.Post(delegate { AppendLog(_box, "   " + text, Theme.Bad); });
            }

            public void Progress(int percent)
            {
                // Checked before posting, so a Sink without a bar queues no work at all.
                if (_bar == null) return;
                _form.Post(delegate { _bar.Value = percent; });
            }
        }
    }
}
