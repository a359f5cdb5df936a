/*
 * Turns a Findings into a plain-text report. Build writes the sections in a fixed order: header,
 * configuration advice derived from the path MTU and idle survival time, per-tunnel verdicts, NAT,
 * path quality, raw measurements, a port table and caveats. If the handshake failed, it stops
 * after the header. The tunnel verdicts and the port table both read f.Ports. StateOf finds a
 * port's state, and Verdict turns it into a line of text. Wrap fits the NAT detail text into the
 * report width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ElneRen.TunnelCheck
{
    // Reads the findings and says what to configure.
    static class Report
    {
        /// <summary>
        /// Overheads subtracted from the measured path MTU. For a 1500-byte path, WireGuard gets
        /// 1440, and IPsec gets anywhere from 1410 (worst case) to 1427 (typical).
        /// </summary>
        public const int WireGuardOverhead   = 60;
        public const int IpsecOverheadWorst = 90;
        public const int IpsecOverheadTypical = 73;
        // IP + TCP, for turning a usable MTU into an MSS clamp.
        public const int TcpHeaders   = 40;

        /// <summary>
        /// Appends each section to one StringBuilder and returns it as a single string. Every value
        /// is read from f.
        /// </summary>
        public static string Build(Findings f, Options o)
        {
            var s = new StringBuilder();
            s.AppendLine("TunnelCheck report");
            s.AppendLine("==================");
            s.AppendLine();
            s.AppendLine("Path        : " + f.LocalAddress + "  ->  " + f.Target + " (" + f.TargetAddress + ")");
            // The date format is fixed and the culture is invariant, so the timestamp reads the
            // same on any machine.
            s.AppendLine("Taken       : " + f.StartedUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
            s.AppendLine("Tool        : TunnelCheck 1.1");
            s.AppendLine();

            // Without a handshake none of the other fields hold measurements, so only the header
            // and this sentence are returned.
            if (!f.HandshakeOk)
            {
                s.AppendLine("The far end never answered, so nothing below could be measured.");
                return s.ToString();
            }

            s.AppendLine("WHAT TO CONFIGURE");
            s.AppendLine("-----------------");
            int path = f.PathMtu;
            // A PathMtu of zero or less means it was never measured, and the tunnel and MSS
            // figures are skipped entirely.
            if (path > 0)
            {
                // Worked example for a 1500-byte path: wg = 1440 gives an MSS of 1400, ipsecHi =
                // 1427, and ipsecLo = 1410 gives an MSS of 1370.
                int wg   = path - WireGuardOverhead;
                int ipsecHi = path - IpsecOverheadTypical;
                int ipsecLo = path - IpsecOverheadWorst;
                s.AppendLine("Path MTU                     " + path + " bytes");
                s.AppendLine("WireGuard tunnel MTU         " + wg + "   (path - " + WireGuardOverhead + ")");
                s.AppendLine("IPsec tunnel MTU             " + ipsecLo + " to " + ipsecHi + "   (path - " + IpsecOverheadWorst + " to - " + IpsecOverheadTypical + ")");
                s.AppendLine("TCP MSS clamp, WireGuard     " + (wg - TcpHeaders));
                // The IPsec clamp is taken from the worst-case MTU, so it still fits when the
                // larger overhead applies.
                s.AppendLine("TCP MSS clamp, IPsec         " + (ipsecLo - TcpHeaders) + "   (use the safe end)");
                s.AppendLine();
                s.AppendLine("Clamp the MSS on the tunnel interface. Do not rely on path MTU");
                s.AppendLine("discovery: it depends on ICMP that is very often filtered, and that is");
                s.AppendLine("exactly the fault where ping works and the application does not.");
            }
            else
            {
                s.AppendLine("Path MTU                     not measured");
            }
            s.AppendLine();

            // Keepalive. Every NAT on the path keeps an entry for the outbound
            // flow and throws it away after a while, and a tunnel that dies
            // exactly then looks like a random drop, not a config issue.
            if (f.IdleTested && f.IdleSurvivedSeconds > 0)
            {
                // Half the survival time, with a floor of 5 seconds.
                int k = f.IdleSurvivedSeconds / 2;
                // A survival of 180 seconds gives 90, while 7 seconds gives 3, which the floor
                // raises to 5.
                if (k < 5) k = 5;
                s.AppendLine("Keepalive                    every " + k + " seconds or less");
                // An IdleFailedAtSeconds of zero means no failure time was recorded, so the
                // sentence ends after the survival figure.
                s.AppendLine("  A quiet connection stayed open for " + f.IdleSurvivedSeconds + " seconds"
                    + (f.IdleFailedAtSeconds > 0 ? " and was gone by " + f.IdleFailedAtSeconds + "." : "."));
                s.AppendLine("  Half of the shortest survival is the usual safe interval.");
            }
            else if (f.IdleTested)
            {
                // Reached when the idle test ran but recorded no survival time.
                s.AppendLine("Keepalive                    could not be measured");
            }
            else
            {
                s.AppendLine("Keepalive                    not tested (run with --idle)");
                s.AppendLine("  Without this figure, 25 seconds is the conventional starting point");
                s.AppendLine("  for WireGuard and 20 for IPsec NAT-T. Measure it if the tunnel drops.");
            }
            s.AppendLine();

            s.AppendLine("WHAT WILL WORK ON THIS PATH");
            s.AppendLine("---------------------------");
            // The ports named here are fixed. If one of them is absent from f.Ports, or nothing
            // was listening for it at the far end, its line shows "?" rather than yes or no.
            s.AppendLine("WireGuard      " + Verdict(f, "udp", 51820, "udp/51820 crosses", "udp/51820 did not cross - move it to a port that does, 443 is a common choice"));
            s.AppendLine("IPsec          " + Verdict(f, "udp", 4500, "udp/4500 crosses, which is what NAT traversal needs", "udp/4500 did not cross - IPsec will not come up through this NAT"));
            s.AppendLine("  IKE          " + Verdict(f, "udp",  500, "udp/500 crosses", "udp/500 did not cross"));
            s.AppendLine("OpenVPN        " + Verdict(f, "udp", 1194, "udp/1194 crosses", "udp/1194 did not cross"));
            s.AppendLine("TCP fallback   " + Verdict(f, "tcp",  443, "tcp/443 crosses - a usable last resort", "tcp/443 did not cross"));
            s.AppendLine();

            s.AppendLine("NAT            " + f.NatVerdict);
            if (!string.IsNullOrEmpty(f.NatDetail))
            {
                // Wrapped at 72 columns and indented 15 spaces, so the continuation lines sit
                // under the verdict column.
                foreach (string line in Wrap(f.NatDetail, 72))
                    s.AppendLine("               " + line);
            }
            if (f.BehindCgnat)
            {
                s.AppendLine("               This connection is behind carrier-grade NAT. No port can be");
                s.AppendLine("               forwarded to it, so this end must be the one that dials out,");
                s.AppendLine("               or the two ends need a relay between them.");
            }
            s.AppendLine();

            s.AppendLine("HOW THE PATH BEHAVES");
            s.AppendLine("--------------------");
            if (f.QualityTested)
            {
                // Adding 28 (a 20-byte IPv4 header plus an 8-byte UDP header) turns the payload
                // into the full packet size, so a payload of 1472 shows as 1500.
                s.AppendLine(string.Format(CultureInfo.InvariantCulture,
                    "At {0} byte packets: {1} of {2} returned, {3:F1}% lost.",
                    f.QualityPayload + 28, f.Received, f.Sent, f.LossPercent));
                // The round-trip figures are printed only when at least one reply arrived.
                if (f.Received > 0)
                {
                    s.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "Round trip {0:F1} ms best, {1:F1} ms average, {2:F1} ms worst. Jitter {3:F1} ms.",
                        f.RttMinMs, f.RttAvgMs, f.RttMaxMs, f.JitterMs));
                }
                if (f.OutOfOrder > 0)
                {
                    s.AppendLine(f.OutOfOrder + " packets arrived out of order. Tunnels tolerate this, but it is worth knowing before anyone blames the VPN.");
                }
                s.AppendLine();
                s.AppendLine(QualityOpinion(f));
            }
            else
            {
                s.AppendLine("Not measured.");
            }
            s.AppendLine();

            s.AppendLine("MEASUREMENTS");
            s.AppendLine("------------");
            // A payload of zero or less means not measured. Otherwise the same 28-byte header
            // allowance is added as in the quality line.
            s.AppendLine("Largest packet outbound      " + (f.ForwardPayload > 0 ? (f.ForwardPayload + 28) + " bytes" : "not measured"));
            s.AppendLine("Largest packet inbound       " + (f.ReversePayload > 0 ? (f.ReversePayload + 28) + " bytes" : "not measured"));
            if (!string.IsNullOrEmpty(f.MtuNote))
                s.AppendLine("Note                         " + f.MtuNote);
            s.AppendLine("This end, local address      " + f.LocalAddress + ":" + f.LocalPort);
            s.AppendLine("This end, seen from outside  " + (string.IsNullOrEmpty(f.MappedA) ? "not measured" : f.MappedA));
            if (!string.IsNullOrEmpty(f.MappedB))
                s.AppendLine("  and from a second port     " + f.MappedB);
            // Shows one of three states, and "not measured" takes precedence over the preserved
            // flag.
            s.AppendLine("Outside port preserved       " + (f.MappingTested ? (f.PortPreserved ? "yes" : "no") : "not measured"));
            s.AppendLine();

            s.AppendLine("Port                         Result");
            foreach (PortResult p in f.Ports)
            {
                // An unbound far end is checked first, so such a port reads as skipped whatever
                // Reached says.
                string result = !p.BoundAtFarEnd ? "skipped - nothing listening at the far end"
                              : p.Reached        ? "passes"
                              : "BLOCKED";
                // {1,-5} left-aligns the port in five characters, so the result column lines up
                // for ports up to 65535.
                s.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0}/{1,-5}                  {2}", p.Protocol, p.Port, result));
            }
            s.AppendLine();

            s.AppendLine("WHAT THIS DOES NOT TELL YOU");
            s.AppendLine("---------------------------");
            s.AppendLine("A path that passes every test here can still be the wrong design. This");
            s.AppendLine("measures one path at one moment: it says nothing about what the link does");
            s.AppendLine("under load, at a different time of day, or when the primary circuit fails.");
            s.AppendLine("ESP as a bare IP protocol was not tested, only UDP 4500, which is what is");
            s.AppendLine("actually used through NAT. A blocked port may be policy rather than");
            s.AppendLine("breakage, and policy can be changed by asking.");
            return s.ToString();
        }

        /// <summary>
        /// Checks the thresholds from worst to best, and the first match wins. Loss therefore
        /// outranks jitter: 3% loss with 50 ms jitter yields the loss message. A loss of exactly
        /// 5.0 falls into the over-1% branch, because each test is strict.
        /// </summary>
        static string QualityOpinion(Findings f)
        {
            if (f.LossPercent >= 100.0)
                return "Nothing came back. Treat every other result above with suspicion.";
            if (f.LossPercent > 5.0)
                return "Loss above about 5% will be felt by anything interactive, and a tunnel cannot repair it - it will carry the loss through. Fix the circuit first.";
            if (f.LossPercent > 1.0)
                return "There is measurable loss. A tunnel will pass it through rather than hide it. Worth establishing whether it is constant or bursty before designing around it.";
            if (f.JitterMs > 30.0)
                return "Jitter is high enough to matter for voice. Data will be fine.";
            return "Loss and jitter are both low. This path is a reasonable basis for a tunnel.";
        }

        public enum PortState { NotTested, Passes, Blocked }

        /// <summary>
        /// Returns on the first entry whose protocol and port both match, so any later duplicates
        /// are ignored. The protocol comparison is ordinal and case-sensitive. No match and an
        /// unbound far end both yield NotTested.
        /// </summary>
        public static PortState StateOf(Findings f, string proto, int port)
        {
            foreach (PortResult r in f.Ports)
            {
                if (r.Protocol != proto || r.Port != port) continue;
                if (!r.BoundAtFarEnd) return PortState.NotTested;
                if (r.Reached) return PortState.Passes;
                return PortState.Blocked;
            }
            return PortState.NotTested;
        }

        /// <summary>
        /// The three prefixes are padded to the same width, so the explanations line up in the
        /// report.
        /// </summary>
        static string Verdict(Findings f, string proto, int port, string yes, string no)
        {
            PortState s = StateOf(f, proto, port);
            if (s == PortState.Passes) return "yes  - " + yes;
            if (s == PortState.Blocked) return "no   - " + no;
            return "?    - " + proto + "/" + port.ToString(CultureInfo.InvariantCulture) + " was not tested, so nothing is known about it";
        }

        /// <summary>
        /// Greedy word wrap on single spaces, with no hyphenation. A word longer than width goes on
        /// its own line unbroken. Empty text produces no lines. With width 10, "alpha beta gamma"
        /// gives "alpha beta" (exactly 10, which fits because the test is strict) and then "gamma".
        /// </summary>
        static List<string> Wrap(string text, int width)
        {
            var lines = new List<string>();
            string[] words = text.Split(' ');
            var cur = new StringBuilder();
            foreach (string w in words)
            {
                // The cur.Length > 0 guard stops an overlong first word from being preceded by an
                // empty line.
                if (cur.Length > 0 && cur.Length + 1 + w.Length > width)
                {
                    lines.Add(cur.ToString());
                    // Setting Length to zero empties the builder so it can be reused for the next
                    // line.
                    cur.Length = 0;
                }
                if (cur.Length > 0) cur.Append(' ');
                cur.Append(w);
            }
            if (cur.Length > 0) lines.Add(cur.ToString());
            return lines;
        }
    }
}
