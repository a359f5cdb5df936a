/*
 * Checks the prober's NAT verdict against fake far ends that report a chosen outside address for
 * this machine, standing in for a NAT on the path. Each test stops the prober as the port step
 * begins, so only the handshake and mapping requests run.
 */
using System;
using System.Linq;
using System.Net.Sockets;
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

            public NattedFarEnd(int port, string seenOnA, string seenOnB, int copies = 1)
            {
                // The bound list in the INFO answer names the second port only when a second
                // address is given; otherwise only one port is bound.
                string bound = seenOnB == null ? port.ToString() : port + "," + (port + 1);
                _a = Answer(port, bound, seenOnA, copies);
                if (seenOnB != null) _b = Answer(port + 1, bound, seenOnB, copies);
            }

            // Each answer is sent copies times, as a path that duplicates or a retry answered late.
            private static UdpClient Answer(int port, string bound, string seen, int copies)
            {
                // INFO gets an INFOOK with '-' for TCP ports. Every other request gets MAPPED,
                // echoing its first argument (the tag) with the chosen address.
                return FarEnd.Fake(port, (verb, args, size) => Enumerable.Repeat(
                    verb == Wire.Info ? Wire.Build(Wire.InfoOk, "1.1 " + bound + " -", 0)
                                      : Wire.Build(Wire.Mapped, args[0] + " " + seen, 0), copies));
            }

            public void Dispose()
            {
                _a.Close();
                if (_b != null) _b.Close();
            }
        }

        /// <summary>
        /// One address alone leaves the type undetermined; the same address on both ports is
        /// endpoint-independent; a differing address or port is symmetric. The last two rows differ
        /// only in whether the addresses fall in the range that sets the carrier-grade flag.
        /// </summary>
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
                // A zero delay stops the prober as soon as the Which ports phase is reported.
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

        [Fact]
        public void ALateCopyOfOneAnswerIsNotTakenForTheNext()
        {
            // Each answer arrives twice. The second copy of A's reply must not be read as B's, so
            // the two mapped addresses stay distinct.
            using (new NattedFarEnd(47250, "198.51.100.7:40000", "198.51.100.7:40001", 2))
            {
                var o = new Options { Host = "127.0.0.1", Port = 47250 };
                var sink = new StopAt("Which ports", 0);
                var prober = sink.Prober = new Prober(o, sink);
                Assert.True(prober.Run());
                Assert.Equal("198.51.100.7:40000", prober.Result.MappedA);
                Assert.Equal("198.51.100.7:40001", prober.Result.MappedB);
            }
        }
    }
}
