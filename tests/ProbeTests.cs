/*
 * Runs the probe side end to end, through the window or on a bare Prober, against a local
 * Responder or a fake far end. Helpers read results off the window by layout: a Stat or Verdict
 * holds its caption in its first child and its value in its second. StopAt, an IStatus sink, stops
 * a run when a chosen phase begins, which cuts tests short and exercises the stop path.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElneRen.TunnelCheck.Tests
{
    public class ProbeTests
    {
        // The big figure on the card with this caption.
        static string Card(MainForm form, string caption)
        {
            // Single throws if the caption is missing or repeated, so a layout change fails
            // loudly.
            Stat card = Ui.All(form).OfType<Stat>().Single(s => s.Controls[0].Text == caption);
            return card.Controls[1].Text;
        }

        static string VerdictText(MainForm form, string name)
        {
            Verdict row = Ui.All(form).OfType<Verdict>().Single(v => v.Controls[0].Text == name);
            return row.Controls[1].Text;
        }

        static string Quality(MainForm form)
        {
            // The quality text is the second child of the panel titled HOW THE PATH BEHAVES.
            return Ui.Find<Label>(form, "HOW THE PATH BEHAVES").Parent.Controls[1].Text;
        }

        static void StartTest(MainForm form, int port)
        {
            Ui.Type(form, "Far end address", "127.0.0.1");
            Ui.Type(form, "UDP port", port.ToString());
            Ui.Click(form, "Start the test");
        }

        [Fact]
        public void TestAgainstTheFarEndFillsTheResults()
        {
            Responder far = FarEnd.Start(Options.DefaultUdp, Options.DefaultTcp);
            try
            {
                Ui.Run(form =>
                {
                    StartTest(form, 51820);
                    Assert.NotNull(Ui.Find<Button>(form, "Stop"));
                    // The Stop button shows while the run lasts, and the Start button's return
                    // marks its end; that return is the wait condition used throughout.
                    Ui.Until(() => Ui.Find<Button>(form, "Start the test") != null);

                    Assert.Equal("Done.", Ui.Phase(form));
                    Assert.Equal(100, Ui.All(form).OfType<Bar>().Single().Value);
                    string log = Ui.Log(form, "What it is doing");
                    Assert.Contains("far end answered, version 1.1", log);
                    Assert.Contains("udp/4500  passes", log);
                    Assert.Contains("tcp/80    passes", log);
                    Assert.Contains("outbound: 1500 byte packets get through", log);
                    Assert.Contains("inbound:  1500 byte packets get through", log);

                    // A 1500 path MTU gives 1500 - 60 = 1440 for the tunnel and 1440 - 40 = 1400
                    // for the MSS clamp, as the formula label below spells out.
                    Assert.Equal("1500", Card(form, "PATH MTU"));
                    Assert.Equal("1440", Card(form, "WIREGUARD MTU"));
                    Assert.Equal("1400", Card(form, "TCP MSS CLAMP"));
                    Assert.Equal("25s", Card(form, "KEEPALIVE"));
                    Assert.NotNull(Ui.Find<Label>(form,
                        "WireGuard  1500 - 60 = 1440      IPsec  1500 - 90 to - 73 = 1410 to 1427\r\n" +
                        "MSS clamp  tunnel MTU - 40   ->   WireGuard 1400,   IPsec 1370"));

                    Assert.Equal("udp/51820 crosses", VerdictText(form, "WireGuard"));
                    Assert.Equal("udp/4500 crosses, which is what NAT traversal needs", VerdictText(form, "IPsec"));
                    Assert.Equal("udp/1194 crosses", VerdictText(form, "OpenVPN"));
                    Assert.Equal("tcp/443 crosses - a usable last resort", VerdictText(form, "TCP 443 fallback"));
                    Assert.NotNull(Ui.Find<Label>(form, "NAT:  no NAT"));
                    Assert.StartsWith("100 of 100 returned at 1228 bytes, 0.0% lost.", Quality(form));
                });
            }
            finally { far.Stop(); }
        }

        [Fact]
        public void LongerQualitySampleSends300()
        {
            Responder far = FarEnd.Start(new[] { 47140 }, new int[0]);
            try
            {
                Ui.Run(form =>
                {
                    // The checkbox alone raises the quality sample from 100 to 300 packets.
                    Ui.Find<CheckBox>(form, "Longer quality sample").Checked = true;
                    StartTest(form, 47140);
                    Ui.Until(() => Ui.Find<Button>(form, "Start the test") != null);
                    Assert.StartsWith("300 of 300 returned", Quality(form));
                });
            }
            finally { far.Stop(); }
        }

        [Fact]
        public void IdleHoldMeasuresHowLongAQuietMappingSurvives()
        {
            Responder far = FarEnd.Start(new[] { 47150 }, new int[0]);
            try
            {
                // IdleMaxSeconds caps the hold at 20 s, so survival equals the cap here and the
                // keepalive is half of it.
                var o = new Options { Host = "127.0.0.1", Port = 47150, Idle = true, IdleMaxSeconds = 20 };
                // Built without a status sink, so nothing stops it early.
                var prober = new Prober(o);
                Assert.True(prober.Run());
                Assert.Equal(20, prober.Result.IdleSurvivedSeconds);
                string report = Report.Build(prober.Result, o);
                Assert.Contains("Keepalive                    every 10 seconds or less", report);
                Assert.Contains("A quiet connection stayed open for 20 seconds.", report);
            }
            finally { far.Stop(); }
        }

        [Fact]
        public void NoAddressAndNoAnswerAreSaid()
        {
            Ui.Run(form =>
            {
                // With the address box empty, the click only sets the status line.
                Ui.Click(form, "Start the test");
                Assert.Equal("Type the address of the far end first.", Ui.Phase(form));

                // Nothing listens on 47160, so the run ends unanswered and the log lists the three
                // things to check.
                Ui.RunUnanswered(form, 47160);
                string log = Ui.Log(form, "What it is doing");
                Assert.Contains("No answer on udp/47160.", log);
                Assert.Contains("1. The far end is listening.", log);
                Assert.Contains("2. Its firewall allows inbound udp/47160.", log);
                Assert.Contains("3. The address is the public one, and the port is forwarded to it.", log);
                Assert.Contains("A typo in the address looks exactly like a firewall.", log);
                Assert.Equal("The far end never answered.", Ui.Phase(form));
                Assert.Contains("The far end never answered, so nothing below could be measured.", Ui.ShowReport(form));
            });
        }

        [Fact]
        public void StopEndsTheTestAndTheRestReadsNotMeasured()
        {
            Responder far = FarEnd.Start(new[] { 47170, 47171 }, new int[0]);
            try
            {
                Ui.Run(form =>
                {
                    // Idle is on, so a run that was not stopped would take minutes. Finishing
                    // within 20 s shows Stop cuts the waits short.
                    Ui.Find<CheckBox>(form, "Also measure how long a quiet connection survives  (adds a few minutes)").Checked = true;
                    StartTest(form, 47170);
                    var clock = Stopwatch.StartNew();
                    Ui.Click(form, "Stop");
                    // The status reads Stopping... at once, before the run has wound down.
                    Assert.Equal("Stopping...", Ui.Phase(form));
                    Ui.Until(() => Ui.Find<Button>(form, "Start the test") != null, 20);
                    Assert.True(clock.Elapsed.TotalSeconds < 20);

                    string report = Ui.ShowReport(form);
                    Assert.Contains("Path MTU                     not measured", report);
                    Assert.Contains("Largest packet outbound      not measured", report);
                    // A line reading Not measured. stands in for a section the run never reached.
                    Assert.Contains("\nNot measured.", report);
                    Assert.Contains("Keepalive                    not tested", report);
                });
            }
            finally { far.Stop(); }
        }

        [Fact]
        public void StopDuringTheQualitySampleKeepsWhatWasSent()
        {
            Responder far = FarEnd.Start(new[] { 47180 }, new int[0]);
            try
            {
                var o = new Options { Host = "127.0.0.1", Port = 47180, Idle = true, QualityPackets = 300 };
                // The stop lands 300 ms into the 300-packet sample, so Sent ends strictly between
                // 0 and 300.
                var sink = new StopAt("Loss and jitter", 300);
                var prober = sink.Prober = new Prober(o, sink);
                Assert.True(prober.Run());
                Findings f = prober.Result;
                Assert.InRange(f.Sent, 1, 299);
                // Every packet sent before the stop is counted back, and the idle step that
                // follows never runs.
                Assert.Equal(f.Sent, f.Received);
                Assert.False(f.IdleTested);
            }
            finally { far.Stop(); }
        }

        [Fact]
        public void ALateAnswerToASmallerProbeDoesNotPassALargerOne()
        {
            // A path that carries 1000 bytes each way, where every larger probe meets the late
            // answer to the last one that got through.
            byte[] lastOut = null, lastIn = null;
            // Replies are cached only from probes of at most 1000 bytes, so each larger probe
            // receives the stale cached reply that names a smaller size.
            using (FarEnd.Fake(47260, (verb, args, size) =>
            {
                if (verb == Wire.Mtu && size <= 1000) lastOut = Wire.Build(Wire.MtuOk, args[0] + " " + size + " 127.0.0.1:1", 0);
                if (verb == Wire.MtuR && int.Parse(args[1]) <= 1000) lastIn = Wire.Build(Wire.MtuROk, args[0] + " " + args[1], int.Parse(args[1]));
                return new[] { verb == Wire.Info ? Wire.Build(Wire.InfoOk, "1.1 47260 -", 0)
                             : verb == Wire.Mtu ? lastOut : verb == Wire.MtuR ? lastIn
                             : Wire.Build(Wire.Mapped, "a 127.0.0.1:1", 0) };
            }))
            {
                var o = new Options { Host = "127.0.0.1", Port = 47260 };
                var sink = new StopAt("Loss and jitter", 0);
                var prober = sink.Prober = new Prober(o, sink);
                Assert.True(prober.Run());
                // Accepting any reply would report the larger sizes; matching the reply's size to
                // the probe keeps both results at 1000.
                Assert.Equal(1000, prober.Result.ForwardPayload);
                Assert.Equal(1000, prober.Result.ReversePayload);
            }
        }
    }

    // Presses the prober's stop a while after the named step begins.
    sealed class StopAt : IStatus
    {
        private readonly string _step;
        private readonly int _afterMs;
        /// <summary>
        /// Kept in a field so the timer stays referenced until it fires.
        /// </summary>
        private System.Threading.Timer _timer;
        /// <summary>
        /// Set after the Prober is built, since the Prober needs this sink first. It must be set
        /// before Run reports a phase.
        /// </summary>
        public Prober Prober;

        public StopAt(string step, int afterMs)
        {
            _step = step;
            _afterMs = afterMs;
        }

        public void Phase(string name)
        {
            // Matches by prefix, so a phase name with trailing text still triggers.
            if (!name.StartsWith(_step)) return;
            // Zero stops from inside the Phase callback, before the prober moves on; otherwise a
            // one-shot timer stops it later from a pool thread.
            if (_afterMs == 0) Prober.Stop();
            else _timer = new System.Threading.Timer(_ => Prober.Stop(), null, _afterMs, System.Threading.Timeout.Infinite);
        }

        /// <summary>
        /// The other reports are ignored.
        /// </summary>
        public void Detail(string text) { }
        public void Warn(string text) { }
        public void Fail(string text) { }
        public void Progress(int percent) { }
    }
}
