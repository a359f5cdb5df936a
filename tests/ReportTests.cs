/*
 * Checks Report's wording and arithmetic from hand-built Findings, with no network. Answered sets
 * HandshakeOk, so the report covers the measured sections.
 */
using System.Collections.Generic;
using Xunit;

namespace ElneRen.TunnelCheck.Tests
{
    public class ReportTests
    {
        static PortResult Port(string proto, int port, bool bound, bool reached)
        {
            return new PortResult { Protocol = proto, Port = port, BoundAtFarEnd = bound, Reached = reached };
        }

        static Findings Answered()
        {
            return new Findings { HandshakeOk = true };
        }

        [Fact]
        public void PortStatesDecideTheVerdictLinesAndThePortTable()
        {
            Findings f = Answered();
            f.Ports = new List<PortResult>
            {
                Port("udp", 51820, true, true),
                Port("udp", 4500, true, false),
                Port("udp", 500, false, true),
                Port("udp", 1194, true, true),
                Port("udp", 1194, true, false),
            };
            // A port passes if any entry for it was reached, as the two 1194 rows show. Bound but
            // never reached is Blocked; not bound at the far end, or absent, is NotTested.
            Assert.Equal(Report.PortState.Passes, Report.StateOf(f, "udp", 51820));
            Assert.Equal(Report.PortState.Blocked, Report.StateOf(f, "udp", 4500));
            Assert.Equal(Report.PortState.NotTested, Report.StateOf(f, "udp", 500));
            Assert.Equal(Report.PortState.Passes, Report.StateOf(f, "udp", 1194));
            // Protocol names are matched case-sensitively, so UDP finds nothing.
            Assert.Equal(Report.PortState.NotTested, Report.StateOf(f, "UDP", 51820));
            Assert.Equal(Report.PortState.NotTested, Report.StateOf(f, "tcp", 443));

            string r = Report.Build(f, new Options());
            Assert.Contains("WireGuard      yes  - udp/51820 crosses", r);
            Assert.Contains("IPsec          no   - udp/4500 did not cross - IPsec will not come up through this NAT", r);
            Assert.Contains("  IKE          ?    - udp/500 was not tested, so nothing is known about it", r);
            Assert.Contains("TCP fallback   ?    - tcp/443 was not tested, so nothing is known about it", r);
            Assert.Contains("  udp/4500                   BLOCKED", r);
            Assert.Contains("  udp/500                    skipped - nothing listening at the far end", r);
            Assert.Contains("  udp/51820                  passes", r);
        }

        /// <summary>
        /// The smaller known payload plus 28, where -1 means unmeasured and the other side is used:
        /// 1472 and 1372 give 1372 + 28 = 1400, 1472 alone gives 1500, and both -1 stay -1.
        /// </summary>
        [Theory]
        [InlineData(1472, 1372, 1400)]
        [InlineData(1372, 1472, 1400)]
        [InlineData(-1, 1372, 1400)]
        [InlineData(1472, -1, 1500)]
        [InlineData(-1, -1, -1)]
        public void PathMtuIsTheSmallerDirectionWithHeaders(int forward, int reverse, int path)
        {
            Assert.Equal(path, new Findings { ForwardPayload = forward, ReversePayload = reverse }.PathMtu);
        }

        [Fact]
        public void WhatToConfigureFollowsFromThePathMtu()
        {
            Findings f = Answered();
            // Both directions at 1472 give a 1500 path. The IPsec MSS clamp comes from the low
            // end, 1410 - 40 = 1370.
            f.ForwardPayload = 1472;
            f.ReversePayload = 1472;
            string r = Report.Build(f, new Options());
            Assert.Contains("Path MTU                     1500 bytes", r);
            Assert.Contains("WireGuard tunnel MTU         1440   (path - 60)", r);
            Assert.Contains("IPsec tunnel MTU             1410 to 1427   (path - 90 to - 73)", r);
            Assert.Contains("TCP MSS clamp, WireGuard     1400", r);
            Assert.Contains("TCP MSS clamp, IPsec         1370   (use the safe end)", r);
        }

        /// <summary>
        /// Full loss comes first, then loss above 5. Loss of 5 is reported ahead of jitter of 99;
        /// jitter above 30 is high, while exactly 30 counts as low.
        /// </summary>
        [Theory]
        [InlineData(100.0, 0.0, "Nothing came back.")]
        [InlineData(5.1, 0.0, "Loss above about 5%")]
        [InlineData(5.0, 99.0, "There is measurable loss.")]
        [InlineData(1.0, 30.1, "Jitter is high enough to matter for voice.")]
        [InlineData(1.0, 30.0, "Loss and jitter are both low.")]
        public void QualityOpinionThresholds(double loss, double jitter, string opinion)
        {
            Findings f = Answered();
            f.QualityTested = true;
            // Sent and Received are fixed, so only LossPercent and JitterMs pick the opinion.
            f.Sent = 100;
            f.Received = 90;
            f.LossPercent = loss;
            f.JitterMs = jitter;
            Assert.Contains("\n" + opinion, Report.Build(f, new Options()));
        }

        /// <summary>
        /// Half the survival time, with a floor of 5: 9 halves below 5 and is raised to 5, and 45
        /// gives 22. An unknown survival gives no figure, and a known failure time is added to the
        /// detail.
        /// </summary>
        [Theory]
        [InlineData(9, -1, "every 5 seconds or less", "stayed open for 9 seconds.")]
        [InlineData(45, 60, "every 22 seconds or less", "stayed open for 45 seconds and was gone by 60.")]
        [InlineData(-1, 20, "could not be measured", null)]
        public void KeepaliveIsHalfTheSurvivalWithAFloorOfFive(int survived, int failedAt, string keepalive, string detail)
        {
            Findings f = Answered();
            f.IdleTested = true;
            f.IdleSurvivedSeconds = survived;
            f.IdleFailedAtSeconds = failedAt;
            string r = Report.Build(f, new Options());
            Assert.Contains("Keepalive                    " + keepalive, r);
            if (detail != null) Assert.Contains("A quiet connection " + detail, r);
        }
    }
}
