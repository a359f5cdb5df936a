/*
 * Measures a UDP path to a remote responder: it resolves the host, opens one UDP socket on a port
 * the operating system picks, and runs a fixed sequence of checks: handshake, NAT mapping, port
 * reachability, path MTU in each direction, loss and jitter, and optionally how long an idle
 * mapping lasts. Every check writes into one shared Findings object and reports through an IStatus
 * sink. All UDP traffic goes through Exchange and Receive, which build and parse messages with
 * Wire and filter replies by verb and, when asked, by sender. The handshake must succeed first
 * because it supplies the far end's lists of bound UDP and TCP ports that later checks consult. A
 * Stop flag set from another thread ends the sequence between steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ElneRen.TunnelCheck
{
    // Runs the test from this computer outward.  Nothing about this is a server:
    // it has one socket of its own, the same way any program that reaches a printer
    // or a web server has one.  The far end is whatever responder is on the other
    // side and will answer.
    internal sealed class Prober
    {
        private readonly Options _o;
        private readonly Findings _f = new Findings();
        /// <summary>
        /// Port lists the far end reported in the handshake; TestMapping and TestPorts only probe
        /// ports found here, so both stay empty if the handshake reply carried no lists.
        /// </summary>
        private readonly List<int> _farUdp = new List<int>();
        private readonly List<int> _farTcp = new List<int>();

        private UdpClient _udp;
        private IPEndPoint _targetA;
        /// <summary>
        /// Same address one port up; used only by TestMapping as a second destination, and only
        /// when the far end listed that port as bound.
        /// </summary>
        private IPEndPoint _targetB;
        private readonly IStatus _status;
        /// <summary>
        /// Count of Step calls so far; Advance turns it into a percentage.
        /// </summary>
        private int _phase;
        /// <summary>
        /// volatile so that a Stop call made on another thread is seen by the loops and checks that
        /// read this flag.
        /// </summary>
        private volatile bool _stop;

        public Prober(Options o) : this(o, null) { }

        public Prober(Options o, IStatus status)
        {
            _o = o;
            // A missing status sink is replaced by NullStatus, so every reporting call below runs
            // without null checks.
            _status = status == null ? new NullStatus() : status;
        }

        public Findings Result { get { return _f; } }

        // The step, echo packet or hold rung already under way finishes, and nothing after it
        // starts, so what was measured stays and the rest reads "not measured".
        public void Stop()
        {
            _stop = true;
        }

        public bool Run()
        {
            _f.Target = _o.Host;
            _f.StartedUtc = DateTime.UtcNow;

            // A resolution failure returns false before any socket exists, so nothing needs
            // closing on that path.
            IPAddress target = ResolveTarget(_o.Host);
            if (target == null)
            {
                Fail("Cannot resolve " + _o.Host);
                return false;
            }
            _f.TargetAddress = target.ToString();
            _targetA = new IPEndPoint(target, _o.Port);
            _targetB = new IPEndPoint(target, _o.Port + 1);

            // Port 0 lets the operating system choose a free local port; the one it picked is
            // recorded because TestMapping compares it with the port the far end sees.
            _udp = new UdpClient(0);
            // Receive overwrites this with the time left before each wait, so this value only
            // holds until the first receive.
            _udp.Client.ReceiveTimeout = _o.TimeoutMs;
            IPEndPoint local = (IPEndPoint)_udp.Client.LocalEndPoint;
            _f.LocalPort = local.Port;
            _f.LocalAddress = LocalAddressTowards(target);

            _status.Detail("Target: " + _o.Host + " (" + _f.TargetAddress + ") udp/" + _o.Port.ToString(CultureInfo.InvariantCulture));
            _status.Detail("From:   " + _f.LocalAddress + ":" + _f.LocalPort.ToString(CultureInfo.InvariantCulture));

            // A failed handshake ends the run with false; every later check relies on the far
            // end's port lists and a confirmed answer.
            if (!Handshake()) { _udp.Close(); return false; }

            // The order matters because TestQuality sizes its packets from the forward MTU found
            // by TestMtu; each check is skipped once Stop has been called, and the idle check runs
            // only when enabled.
            if (!_stop) TestMapping();
            if (!_stop) TestPorts();
            if (!_stop) TestMtu();
            if (!_stop) TestQuality();
            if (_o.Idle && !_stop) TestIdle();
            // Returns true once the handshake succeeded, even if later checks were stopped or
            // found nothing; the per-check flags in the findings tell which ones ran.
            _udp.Close();
            return true;
        }

        // ------------------------------------------------------------------
        private static IPAddress ResolveTarget(string host)
        {
            IPAddress literal;
            // A literal address is used as given, without any lookup.
            if (IPAddress.TryParse(host, out literal)) return literal;
            try
            {
                // IPv4 addresses are preferred because the socket made by UdpClient(0) and the
                // address checks below are IPv4; with none, the first address of any family is
                // returned, and an empty list gives null.
                IPAddress[] all = Dns.GetHostAddresses(host);
                foreach (IPAddress a in all)
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork) return a;
                }
                return all.Length > 0 ? all[0] : null;
            }
            catch (SocketException) { return null; }
        }

        // A connected (but still UDP) socket tells us which of our own addresses
        // the route towards the far end leaves from.  No packet is sent.
        private static string LocalAddressTowards(IPAddress target)
        {
            try
            {
                using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(new IPEndPoint(target, 9));
                    IPEndPoint e = s.LocalEndPoint as IPEndPoint;
                    // "?" never equals a parsed host, so when it is returned TestMapping cannot
                    // conclude there is no NAT.
                    return e == null ? "?" : e.Address.ToString();
                }
            }
            catch (SocketException) { return "?"; }
        }

        // ------------------------------------------------------------------
        private bool Handshake()
        {
            Step("Reaching the far end");
            // Four attempts, no arguments, no padding. Reply fields are positional: [0] verb, [1]
            // far end version, [2] its bound UDP ports, [3] its bound TCP ports, each list comma
            // separated.
            string[] reply = Exchange(_targetA, Wire.Info, "", 0, 4);
            if (reply == null)
            {
                Fail("No answer on udp/" + _o.Port.ToString(CultureInfo.InvariantCulture) + ".");
                Detail("Before assuming the path is at fault, check in this order:");
                Detail("1. The far end is listening.");
                Detail("2. Its firewall allows inbound udp/" + _o.Port.ToString(CultureInfo.InvariantCulture) + ".");
                Detail("3. The address is the public one, and the port is forwarded to it.");
                Detail("A typo in the address looks exactly like a firewall.");
                return false;
            }
            _f.HandshakeOk = true;
            // Shorter replies are accepted; a missing list leaves the matching port list empty,
            // which makes later checks mark those ports as not listening.
            if (reply.Length > 1) _f.FarEndVersion = reply[1];
            if (reply.Length > 2) ParsePorts(reply[2], _farUdp);
            if (reply.Length > 3) ParsePorts(reply[3], _farTcp);
            Ok("far end answered, version " + _f.FarEndVersion);
            return true;
        }

        private static void ParsePorts(string csv, List<int> into)
        {
            // "-" and an empty string both mean an empty list.
            if (string.IsNullOrEmpty(csv) || csv == "-") return;
            foreach (string s in csv.Split(','))
            {
                // Each entry is trimmed and read with -1 as the fallback value; only values above
                // zero are added, and duplicates are not removed.
                int n = Responder.ParseInt(s.Trim(), -1);
                if (n > 0) into.Add(n);
            }
        }

        // ------------------------------------------------------------------
        // Where does the far end see this connection coming from?  Two different
        // destinations, two different answers, and you know what the NAT is doing:
        //   same answer both times  - endpoint-independent, hole punching works
        //   different answers       - symmetric, plan for one side to be reachable
        // Compare this address with what ipconfig shows locally to see CGNAT.
        private void TestMapping()
        {
            Step("How the NAT in the middle behaves");
            // Three attempts; field [2] of the MAPPED reply is the address and port the far end
            // saw, in host:port form.
            string[] a = Exchange(_targetA, Wire.Map, "a", 0, 3);
            if (a == null || a.Length < 3)
            {
                Warn("no answer; NAT behaviour not determined");
                return;
            }
            _f.MappedA = a[2];

            // The second destination is probed only if the handshake listed port+1 as bound;
            // otherwise MappedB stays empty and the verdict below becomes "type not determined".
            bool bBound = _farUdp.Contains(_o.Port + 1);
            if (bBound)
            {
                string[] b = Exchange(_targetB, Wire.Map, "b", 0, 3);
                if (b != null && b.Length >= 3) _f.MappedB = b[2];
            }
            // Set even when only the first destination answered.
            _f.MappingTested = true;

            string aHost = HostOf(_f.MappedA);
            int aPort = PortOf(_f.MappedA);
            // Example: local port 51000 and the far end saw our own address with port 51000 gives
            // NoNat; port 51000 with a different host gives only PortPreserved.
            _f.NoNat = (aHost == _f.LocalAddress && aPort == _f.LocalPort);
            _f.PortPreserved = (aPort == _f.LocalPort);
            _f.BehindCgnat = IsCgnat(aHost);
            // The verdict order matters: "no NAT" wins regardless of the second answer, then a
            // missing second answer, then a comparison of host and port between the two.
            if (_f.NoNat)
            {
                _f.NatVerdict = "no NAT";
                _f.NatDetail = "This machine's address appears unchanged at the far end. A tunnel can be established in either direction.";
            }
            else if (string.IsNullOrEmpty(_f.MappedB))
            {
                _f.NatVerdict = "NAT present, type not determined";
                _f.NatDetail = "The far end did not have a second port bound (udp/" + (_o.Port + 1).ToString(CultureInfo.InvariantCulture) + "), so endpoint independence could not be tested.";
            }
            else if (aPort == PortOf(_f.MappedB) && aHost == HostOf(_f.MappedB))
            {
                _f.NatVerdict = "endpoint-independent mapping";
                _f.NatDetail = "The same outside port was used for two different destinations. This is the well-behaved kind: a direct tunnel can normally be established, and hole punching works.";
            }
            else
            {
                _f.NatVerdict = "address- or port-dependent mapping (symmetric)";
                _f.NatDetail = "A different outside port was used for each destination. The far end cannot predict where to send, so a direct tunnel usually needs one side to have a forwarded port, or a relay.";
            }

            Ok("seen at the far end as " + _f.MappedA);
            if (!string.IsNullOrEmpty(_f.MappedB)) Detail("second port saw " + _f.MappedB);
            Detail(_f.NatVerdict);
            if (_f.BehindCgnat) Detail("outside address is in 100.64.0.0/10 - carrier-grade NAT");
            if (!_f.NoNat && IsPrivate(aHost)) Detail("outside address is still private - there is another NAT beyond this one");
        }

        private static string HostOf(string ipPort)
        {
            if (string.IsNullOrEmpty(ipPort)) return "";
            // Splits on the last colon, so "host:4500" gives "host"; a string without any colon is
            // returned whole as the host.
            int i = ipPort.LastIndexOf(':');
            return i < 0 ? ipPort : ipPort.Substring(0, i);
        }

        private static int PortOf(string ipPort)
        {
            if (string.IsNullOrEmpty(ipPort)) return -1;
            int i = ipPort.LastIndexOf(':');
            // No colon or an unreadable port gives -1, which never matches a real local port.
            return i < 0 ? -1 : Responder.ParseInt(ipPort.Substring(i + 1), -1);
        }

        private static bool IsCgnat(string ip)
        {
            IPAddress a;
            if (!IPAddress.TryParse(ip, out a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = a.GetAddressBytes();
            // A /10 fixes the first octet at 100 and the second to 64 through 127; an unparsable
            // or non-IPv4 string counts as not CGNAT.
            return b[0] == 100 && b[1] >= 64 && b[1] <= 127;
        }

        private static bool IsPrivate(string ip)
        {
            IPAddress a;
            if (!IPAddress.TryParse(ip, out a) || a.AddressFamily != AddressFamily.InterNetwork) return false;
            byte[] b = a.GetAddressBytes();
            // 10/8, 172.16/12 (second octet 16 to 31), 192.168/16 and the 169.254/16 link-local
            // range all count as private here.
            if (b[0] == 10) return true;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
            if (b[0] == 192 && b[1] == 168) return true;
            if (b[0] == 169 && b[1] == 254) return true;
            return false;
        }

        // ------------------------------------------------------------------
        private void TestPorts()
        {
            Step("Which ports and protocols the path carries");
            // Each configured port gets one PortResult, appended in matrix order, UDP ports first
            // and then TCP.
            foreach (int p in _o.PortMatrix)
            {
                PortResult r = new PortResult();
                r.Port = p;
                r.Protocol = "udp";
                r.BoundAtFarEnd = _farUdp.Contains(p);
                // A port the far end did not list is skipped rather than reported as blocked,
                // since no answer could be expected there.
                if (!r.BoundAtFarEnd)
                {
                    r.Reached = false;
                    r.Note = "not listening at the far end - not tested";
                }
                else if (p == _o.Port)
                {
                    // The handshake already got an answer on this port, so it is marked reached
                    // without another packet.
                    r.Reached = true;
                    r.Note = "";
                }
                else
                {
                    // Other ports get a MAP request with two attempts; any MAPPED reply from
                    // exactly that endpoint counts as reached, and its content is not examined.
                    IPEndPoint to = new IPEndPoint(IPAddress.Parse(_f.TargetAddress), p);
                    string[] reply = Exchange(to, Wire.Map, "p", 0, 2);
                    r.Reached = (reply != null);
                    r.Note = r.Reached ? "" : "no answer";
                }
                _f.Ports.Add(r);
                ReportPort(r);
            }
            foreach (int p in _o.TcpMatrix)
            {
                PortResult r = new PortResult();
                r.Port = p;
                r.Protocol = "tcp";
                r.BoundAtFarEnd = _farTcp.Contains(p);
                if (!r.BoundAtFarEnd)
                {
                    r.Reached = false;
                    r.Note = "not listening at the far end - not tested";
                }
                else
                {
                    // TryTcp fills the note with the reason, so a failed connection shows "timed
                    // out", "refused" or a socket error name.
                    r.Reached = TryTcp(_f.TargetAddress, p, _o.TimeoutMs, out r.Note);
                }
                _f.Ports.Add(r);
                ReportPort(r);
            }
            Detail("ESP as a bare IP protocol is not tested: that needs a raw socket and administrator rights. Through any NAT, IPsec uses UDP 4500 anyway.");
        }

        private void ReportPort(PortResult r)
        {
            string state = !r.BoundAtFarEnd ? "skipped" : (r.Reached ? "passes" : "BLOCKED");
            // {1,-5} left-aligns the port in five characters, e.g. "    udp/4500  passes".
            string line = string.Format(CultureInfo.InvariantCulture, "    {0}/{1,-5} {2}", r.Protocol, r.Port, state);
            if (!string.IsNullOrEmpty(r.Note)) line += "  (" + r.Note + ")";
            Detail(line);
        }

        // A connection that is refused still proves the path and the far end are
        // there - the refusal is the far end's own answer.
        private static bool TryTcp(string host, int port, int timeoutMs, out string note)
        {
            note = "";
            TcpClient c = new TcpClient();
            try
            {
                IAsyncResult ar = c.BeginConnect(host, port, null, null);
                // Waits at most timeoutMs for the connect; on timeout the pending attempt is
                // abandoned and the finally closes the client.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                {
                    note = "timed out";
                    return false;
                }
                // EndConnect raises any connect failure as a SocketException, handled below.
                c.EndConnect(ar);
                return true;
            }
            catch (SocketException x)
            {
                // A refusal is reported by name; any other error by its SocketError value.
                note = x.SocketErrorCode == SocketError.ConnectionRefused ? "refused" : x.SocketErrorCode.ToString();
                return false;
            }
            finally { try { c.Close(); } catch (SocketException) { } }
        }

        // ------------------------------------------------------------------
        // Largest packet that gets through without fragmenting, found by
        // bisection in both directions.  IPsec tunnel mode costs 20 (outer IP) +
        // 8 (UDP) + 8-16 (ESP) + the inner IP header, so the inside of the
        // tunnel is usually 60-100 bytes less than this.  Design to that, not
        // to 1500.
        private void TestMtu()
        {
            Step("Largest packet the path carries without fragmenting");
            // The previous fragmentation setting is saved and put back in the finally, so later
            // checks send with it again rather than with the bit forced on.
            bool was = _udp.DontFragment;
            try
            {
                _udp.DontFragment = true;
                _f.ForwardPayload = SearchForward();
                _f.ReversePayload = SearchReverse();
                _f.MtuTested = true;
            }
            catch (SocketException x)
            {
                // If setting the bit fails, neither search runs, MtuTested stays false, and the
                // finally still restores the old value before this return.
                _f.MtuNote = "could not set the do-not-fragment bit: " + x.SocketErrorCode;
                Warn(_f.MtuNote);
                return;
            }
            finally { try { _udp.DontFragment = was; } catch (SocketException) { } }

            // Search results are UDP payload sizes; 28 adds the 20-byte IPv4 header and the 8-byte
            // UDP header, so a payload of 1472 reports 1500-byte packets.
            if (_f.ForwardPayload > 0) Ok("outbound: " + (_f.ForwardPayload + 28).ToString(CultureInfo.InvariantCulture) + " byte packets get through");
            else Warn("outbound: even a small packet did not get through");
            if (_f.ReversePayload > 0) Ok("inbound:  " + (_f.ReversePayload + 28).ToString(CultureInfo.InvariantCulture) + " byte packets get through");
            else Warn("inbound: the far end could not get a large packet back");

            // Differences of 8 bytes or less are treated as equal; e.g. forward 1472 and reverse
            // 1400 differ by 72 and add the note.
            if (_f.ForwardPayload > 0 && _f.ReversePayload > 0 && Math.Abs(_f.ForwardPayload - _f.ReversePayload) > 8)
            {
                _f.MtuNote = "the two directions differ - design for the smaller of the two";
                Detail(_f.MtuNote);
            }
        }

        private int SearchForward()
        {
            // Invariant: low is a size seen to pass and high one seen to fail. If the 520 floor
            // fails the result is -1, and if the configured maximum passes no search is needed.
            int low = 520;
            int high = _o.MaxPayload;
            if (!ForwardCarries(low)) return -1;
            if (ForwardCarries(high)) return high;
            while (high - low > 1)
            {
                // Example with a maximum of 1472: mid is 996, then 1234 if that passed, and so on
                // until high and low are adjacent; low, the largest size seen to pass, is returned
                // after about ten probes.
                int mid = low + (high - low) / 2;
                if (ForwardCarries(mid)) low = mid; else high = mid;
            }
            return low;
        }

        private int SearchReverse()
        {
            // Same bisection as SearchForward, but each probe asks the far end to send the large
            // packet back.
            int low = 520;
            int high = _o.MaxPayload;
            if (!ReverseCarries(low)) return -1;
            if (ReverseCarries(high)) return high;
            while (high - low > 1)
            {
                int mid = low + (high - low) / 2;
                if (ReverseCarries(mid)) low = mid; else high = mid;
            }
            return low;
        }

        private bool ForwardCarries(int payload)
        {
            // Three tries per size, each tagged with its try number, so one lost packet is not
            // read as "too big".
            for (int i = 0; i < 3; i++)
            {
                byte[] pkt;
                try
                {
                    // The size under test is passed to Build, so the datagram itself carries that
                    // payload.
                    pkt = Wire.Build(Wire.Mtu, i.ToString(CultureInfo.InvariantCulture), payload);
                    _udp.Send(pkt, pkt.Length, _targetA);
                }
                catch (SocketException)
                {
                    // Any send error means this size is not carried. MessageSize here means the
                    // local stack itself refused to send it (DF set and payload above the path
                    // MTU it knows of).
                    return false;
                }
                // The far end says what size arrived, so a late answer to a smaller probe fails.
                string[] r = Receive(Wire.MtuOk, _o.TimeoutMs);
                if (r != null && r.Length > 2 && r[2] == payload.ToString(CultureInfo.InvariantCulture)) return true;
            }
            return false;
        }

        private bool ReverseCarries(int payload)
        {
            for (int i = 0; i < 3; i++)
            {
                string args = i.ToString(CultureInfo.InvariantCulture) + " " + payload.ToString(CultureInfo.InvariantCulture);
                byte[] pkt;
                try
                {
                    // The request is built with size 0; only the reply the far end is asked to
                    // send carries the payload, and its field [2] must echo the requested size.
                    pkt = Wire.Build(Wire.MtuR, args, 0);
                    _udp.Send(pkt, pkt.Length, _targetA);
                }
                catch (SocketException) { return false; }
                string[] r = Receive(Wire.MtuROk, _o.TimeoutMs);
                if (r != null && r.Length > 2 && r[2] == payload.ToString(CultureInfo.InvariantCulture)) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------
        // Latency, jitter, loss and reordering.  Every answer is checked against
        // the one that was sent, because on a path with any retransmission going
        // on - anything TCP-based, a modern LTE link - the reply to request 3
        // sometimes arrives while waiting for request 5, and counting it as such
        // gives an RTT that looks astonishing and loss that is really reordering.
        // A reply carrying a sequence number we have already matched is counted
        // as a duplicate rather than mis-attributed.
        private void TestQuality()
        {
            // Uses the measured forward size capped at 1200, or 1000 when the MTU search failed or
            // did not run; e.g. a forward size of 1472 gives 1200 and a step text of 1228 bytes.
            int payload = _f.ForwardPayload > 0 ? Math.Min(_f.ForwardPayload, 1200) : 1000;
            _f.QualityPayload = payload;
            Step("Loss and jitter at " + (payload + 28).ToString(CultureInfo.InvariantCulture) + " bytes, the size a tunnel actually sends");

            int count = _o.QualityPackets;
            // rtt and got are indexed by the sequence number sent, so a late reply is filed under
            // its own request.
            double[] rtt = new double[count];
            bool[] got = new bool[count];
            int lastIndex = -1;
            Stopwatch run = new Stopwatch();
            run.Start();

            for (int i = 0; i < count && !_stop; i++)
            {
                long t0 = run.ElapsedTicks;
                // The send time in Stopwatch ticks travels in the request and comes back in field
                // [2], so the RTT is computed from the echoed value.
                string args = i.ToString(CultureInfo.InvariantCulture) + " " + t0.ToString(CultureInfo.InvariantCulture);
                byte[] pkt;
                try
                {
                    pkt = Wire.Build(Wire.Echo, args, payload);
                    _udp.Send(pkt, pkt.Length, _targetA);
                    // Sent counts only datagrams the socket accepted; a send error skips the wait
                    // and does not count towards loss.
                    _f.Sent++;
                }
                catch (SocketException) { continue; }

                // One wait per request; a reply belonging to an earlier request can end it, which
                // is why the index in the reply, not i, is used from here on.
                string[] r = Receive(Wire.EchoOk, _o.TimeoutMs);
                if (r == null || r.Length < 3) continue;
                int idx = Responder.ParseInt(r[1], -1);
                // Indexes outside this run are ignored.
                if (idx < 0 || idx >= count) continue;
                if (got[idx]) { _f.Duplicates++; continue; }
                long sent;
                if (!long.TryParse(r[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out sent)) continue;

                // Ticks become milliseconds: with a frequency of 10,000,000 ticks per second, a
                // difference of 250,000 ticks is 25 ms.
                double ms = (run.ElapsedTicks - sent) * 1000.0 / Stopwatch.Frequency;
                got[idx] = true;
                rtt[idx] = ms;
                _f.Received++;
                // A reply whose index is lower than the previous accepted one counts as reordered;
                // accepting 5 and then 3 adds one.
                if (idx < lastIndex) _f.OutOfOrder++;
                lastIndex = idx;
                // The pause follows only a counted reply; iterations that skip with continue send
                // the next request at once.
                if (_o.Interval > 0) Thread.Sleep(_o.Interval);
            }

            if (_f.Received == 0)
            {
                Warn("nothing came back at this size");
                // With nothing returned, loss is 100% and the RTT and jitter fields keep the
                // values they already had.
                _f.LossPercent = 100;
                _f.QualityTested = true;
                return;
            }

            // mn starts at MaxValue; Received > 0 guarantees at least one got entry, so it is
            // always replaced.
            double mn = double.MaxValue, mx = 0, sum = 0, jit = 0;
            double prev = -1;
            int jitN = 0;
            for (int i = 0; i < count; i++)
            {
                if (!got[i]) continue;
                double v = rtt[i];
                if (v < mn) mn = v;
                if (v > mx) mx = v;
                sum += v;
                // Jitter is the mean absolute change between consecutive received RTTs in sequence
                // order, skipping lost ones; 10, 14 and 11 ms give (4 + 3) / 2 = 3.5 ms.
                if (prev >= 0)
                {
                    jit += Math.Abs(v - prev);
                    jitN++;
                }
                prev = v;
            }
            _f.RttMinMs = mn;
            _f.RttMaxMs = mx;
            _f.RttAvgMs = sum / _f.Received;
            _f.JitterMs = jitN > 0 ? jit / jitN : 0;
            // Averages use received packets only; loss is over sent ones, e.g. 100 sent and 97
            // returned gives 3.0%.
            _f.LossPercent = _f.Sent == 0 ? 0 : 100.0 * (_f.Sent - _f.Received) / _f.Sent;
            _f.QualityTested = true;

            Ok(string.Format(CultureInfo.InvariantCulture,
                "{0}/{1} returned, loss {2:F1}%, rtt {3:F1}/{4:F1}/{5:F1} ms, jitter {6:F1} ms",
                _f.Received, _f.Sent, _f.LossPercent, _f.RttMinMs, _f.RttAvgMs, _f.RttMaxMs, _f.JitterMs));
            if (_f.OutOfOrder > 0) Detail(_f.OutOfOrder.ToString(CultureInfo.InvariantCulture) + " packets arrived out of order");
            if (_f.Duplicates > 0) Detail(_f.Duplicates.ToString(CultureInfo.InvariantCulture) + " duplicates");
        }

        // ------------------------------------------------------------------
        // How long a quiet mapping survives.  The waits are tried from short to
        // long, and the test stops at the first one after which nothing came back.
        private void TestIdle()
        {
            Step("How long the NAT remembers a quiet connection");
            Detail("This part is mostly waiting. Longest wait: " + _o.IdleMaxSeconds.ToString(CultureInfo.InvariantCulture) + " seconds.");
            // Rungs are seconds; those above IdleMaxSeconds are never tried, so with a limit of
            // 100 the last rung run is 90.
            int[] rungs = new int[] { 20, 30, 45, 60, 90, 120, 180, 300, 600 };
            _f.IdleTested = true;
            foreach (int r in rungs)
            {
                if (r > _o.IdleMaxSeconds || _stop) break;
                string txn = "t" + r.ToString(CultureInfo.InvariantCulture);
                // Arguments are the seconds and a tag, e.g. "60 t60"; no acknowledgement after
                // three attempts ends the check without setting a failure rung.
                string[] ack = Exchange(_targetA, Wire.Hold, r.ToString(CultureInfo.InvariantCulture) + " " + txn, 0, 3);
                if (ack == null) { Warn("the far end did not accept the hold request"); break; }

                // Waits the hold time plus 8 seconds, e.g. 68,000 ms for the 60 s rung; any sender
                // is accepted, only the verb is checked.
                string[] wake = Receive(Wire.Wake, r * 1000 + 8000);
                if (wake != null)
                {
                    Detail(string.Format(CultureInfo.InvariantCulture, "silent for {0} s - still open", r));
                    // Holds the longest wait survived so far; IdleFailedAtSeconds records the
                    // first that failed, so the mapping lifetime lies between the two.
                    _f.IdleSurvivedSeconds = r;
                }
                else
                {
                    Warn(string.Format(CultureInfo.InvariantCulture, "silent for {0} s - the mapping was gone", r));
                    _f.IdleFailedAtSeconds = r;
                    break;
                }
            }
        }

        // ------------------------------------------------------------------
        // Send one request, wait for one reply, return its fields with the verb
        // first.  On timeout, send again: one lost request says nothing about a
        // whole path, and a check that fails half the time on a good link is not
        // a check at all.
        private string[] Exchange(IPEndPoint to, string verb, string args, int size, int attempts)
        {
            // A send error ends the exchange at once with null; only a missing reply leads to
            // another attempt, each waiting a full TimeoutMs.
            for (int i = 0; i < attempts; i++)
            {
                byte[] pkt;
                try
                {
                    pkt = Wire.Build(verb, args, size);
                    _udp.Send(pkt, pkt.Length, to);
                }
                catch (SocketException) { return null; }

                // Only the matching answer from the port asked counts: INFOOK, MAPPED, HOLDOK.
                string[] r = Receive(verb == Wire.Map ? Wire.Mapped : verb + "OK", _o.TimeoutMs, to);
                if (r != null) return r;
            }
            return null;
        }

        private string[] Receive(string wantVerb, int timeoutMs, IPEndPoint wantFrom = null)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            // The deadline covers the whole call: ignored packets do not restart the clock, and
            // each receive waits only for the time left.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                int left = (int)(timeoutMs - sw.ElapsedMilliseconds);
                if (left < 1) break;
                try
                {
                    // The shared socket's timeout is reset on every pass, which is why the value
                    // set in Run does not last.
                    _udp.Client.ReceiveTimeout = left;
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    // A timeout surfaces as a SocketException and ends the call with null; a
                    // closed socket does the same through ObjectDisposedException.
                    byte[] buf = _udp.Receive(ref from);
                    string verb;
                    string[] fields;
                    if (!Wire.Parse(buf, buf.Length, out verb, out fields)) continue;   // stray traffic
                    if (wantFrom != null && !from.Equals(wantFrom)) continue;           // another port's answer
                    if (wantVerb != null && verb != wantVerb) continue;                  // a late reply is dropped, not mis-filed
                    // The verb goes into [0] so callers read reply fields from index 1.
                    string[] all = new string[fields.Length + 1];
                    all[0] = verb;
                    Array.Copy(fields, 0, all, 1, fields.Length);
                    return all;
                }
                catch (SocketException) { return null; }
                catch (ObjectDisposedException) { return null; }
            }
            return null;
        }

        // ------------------------------------------------------------------
        private void Step(string s) { _status.Phase(s); Advance(); }
        private void Ok(string s) { _status.Detail(s); }
        private void Detail(string s) { _status.Detail(s); }
        private void Warn(string s) { _status.Warn(s); }
        private void Fail(string s) { _status.Fail(s); }

        private void Advance()
        {
            _phase++;
            // Integer division, capped at 100; e.g. phase 3 gives 300 / 7 = 42.
            int pct = _phase * 100 / 7;
            _status.Progress(pct > 100 ? 100 : pct);
        }
    }
}
