using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The window tests share the clipboard and the answer mode's TCP ports 443 and 80.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElneRen.TunnelCheck.Tests
{
    // Drives the window as a person does: shown on a thread with its own message loop, its
    // controls found by their text or accessible name and pressed.
    static class Ui
    {
        public static void Run(Action<MainForm> body)
        {
            Exception error = null;
            var thread = new Thread(() =>
            {
                var form = new MainForm();
                try { form.Show(); Application.DoEvents(); body(form); }
                catch (Exception e) { error = e; }
                finally { form.Close(); form.Dispose(); }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        // Keeps the window's messages flowing until the condition holds.
        public static void Until(Func<bool> condition, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out waiting");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control inner in All(c)) yield return inner;
            }
        }

        public static T Find<T>(Control root, string textOrName) where T : Control
        {
            return All(root).OfType<T>().FirstOrDefault(c => c.Text == textOrName || c.AccessibleName == textOrName);
        }

        public static void Click(Control root, string text)
        {
            Button b = Find<Button>(root, text);
            Assert.NotNull(b);
            b.PerformClick();
        }

        public static void Type(Control root, string name, string text)
        {
            Find<TextBox>(root, name).Text = text;
        }

        public static string Log(Control root, string name)
        {
            return Find<RichTextBox>(root, name).Text;
        }

        // The status line under the inputs of "Test a path".
        public static string Phase(MainForm form)
        {
            return All(form).OfType<Label>().Single(l => l.Location == new System.Drawing.Point(2, 12)).Text;
        }

        // Answers the dialog the next press opens, once it shows.
        public static void OnDialog(string title, Action<Form> answer)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);
                if (dialog == null) return;
                timer.Stop();
                answer(dialog);
            };
            timer.Start();
        }

        public static string ShowReport(MainForm form)
        {
            string text = null;
            OnDialog("TunnelCheck - full report", win =>
            {
                text = All(win).OfType<RichTextBox>().Single().Text;
                win.Close();
            });
            Click(form, "Show the full report");
            return text;
        }

        // Runs a test against a port where nothing answers, and waits for it to finish.
        public static void RunUnanswered(MainForm form, int port)
        {
            Type(form, "Far end address", "127.0.0.1");
            Type(form, "UDP port", port.ToString());
            Click(form, "Start the test");
            Until(() => Find<Button>(form, "Start the test") != null);
        }
    }

    // The far end: this program's own responder on this machine.
    static class FarEnd
    {
        public static Responder Start(int[] udp, int[] tcp)
        {
            var r = new Responder(udp.ToList(), tcp.ToList(), true);
            new Thread(r.Run) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            while (r.BoundUdp.Count + r.BoundTcp.Count < udp.Length + tcp.Length && clock.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            return r;
        }

        // One request to 127.0.0.1, the reply's bytes, or null when nothing answers in time.
        public static byte[] Ask(UdpClient c, int port, string verb, string args, int size = 0, int timeoutMs = 1000)
        {
            byte[] d = Wire.Build(verb, args, size);
            c.Send(d, d.Length, new IPEndPoint(IPAddress.Loopback, port));
            return Receive(c, timeoutMs);
        }

        public static byte[] Receive(UdpClient c, int timeoutMs)
        {
            c.Client.ReceiveTimeout = timeoutMs;
            var from = new IPEndPoint(IPAddress.Any, 0);
            try { return c.Receive(ref from); }
            catch (SocketException) { return null; }
        }

        // A far end made up by the test on 127.0.0.1: each request that parses is handed to answer
        // with its size, and every datagram answer gives back is sent to the sender.
        public static UdpClient Fake(int port, Func<string, string[], int, IEnumerable<byte[]>> answer)
        {
            var c = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            new Thread(() =>
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    while (true)
                    {
                        byte[] d = c.Receive(ref from);
                        string verb; string[] args;
                        if (!Wire.Parse(d, d.Length, out verb, out args)) continue;
                        foreach (byte[] reply in answer(verb, args, d.Length)) c.Send(reply, reply.Length, from);
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return c;
        }

        public static string Words(byte[] reply)
        {
            string verb; string[] args;
            if (reply == null || !Wire.Parse(reply, reply.Length, out verb, out args)) return null;
            return string.Join(" ", new[] { verb }.Concat(args));
        }
    }
}
