using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ElneRen.TunnelCheck.Tests
{
    public class NatTests
    {
        // A far end that says it sees this machine at the given outside address, as a NAT in the
        // middle would make it look. Without a second address its second port is not bound.
        sealed class NattedFarEnd : IDisposable
        {
            private readonly UdpClient _a, _b;

            public NattedFarEnd(int port, string seenOnA, string seenOnB)
            {
                string bound = seenOnB == null ? port.ToString() : port + "," + (port + 1);
                _a = Answer(port, bound, seenOnA);
                if (seenOnB != null) _b = Answer(port + 1, bound, seenOnB);
            }

            private static UdpClient Answer(int port, string bound, string seen)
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
                            byte[] reply = verb == Wire.Info ? Wire.Build(Wire.InfoOk, "1.1 " + bound + " -", 0)
                                         : Wire.Build(Wire.Mapped, args[0] + " " + seen, 0);
                            c.Send(reply, reply.Length, from);
                        }
                    }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                }) { IsBackground = true }.Start();
                return c;
            }

            public void Dispose()
            {
                _a.Close();
                if (_b != null) _b.Close();
            }
        }

        [Theory]
        [InlineData(47210, "127.0.0.1:1", null, "NAT present, type not determined", false)]
        [InlineData(47220, "198.51.100.7:40000", "198.51.100.7:40000", "endpoint-independent mapping", false)]
        [InlineData(47230, "100.64.1.2:40000", "100.64.1.2:40001", "address- or port-dependent mapping (symmetric)", true)]
        [InlineData(47240, "100.63.1.2:40000", "100.128.1.2:40000", "address- or port-dependent mapping (symmetric)", false)]
        public void NatVerdictFollowsWhatTheFarEndSaw(int port, string seenOnA, string seenOnB, string verdict, bool cgnat)
        {
            using (new NattedFarEnd(port, seenOnA, seenOnB))
            {
                var o = new Options { Host = "127.0.0.1", Port = port };
                var sink = new StopAt("Which ports", 0);
                var prober = sink.Prober = new Prober(o, sink);
                Assert.True(prober.Run());
                Findings f = prober.Result;
                Assert.True(f.MappingTested);
                Assert.False(f.NoNat);
                Assert.False(f.PortPreserved);
                Assert.Equal(verdict, f.NatVerdict);
                Assert.Equal(cgnat, f.BehindCgnat);
                Assert.Equal(cgnat, Report.Build(f, o).Contains("behind carrier-grade NAT"));
            }
        }
    }
}
