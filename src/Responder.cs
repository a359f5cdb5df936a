using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ElneRen.TunnelCheck
{
    // The machine outside the tunnel. It bounces the echo test, reports a
    // person's public address back to them, and holds replies back to time
    // how long a NAT mapping lasts.
    //
    // Both protocols, but UDP is the one that matters.
    // Answering on TCP as well lets the client tell "UDP is what is
    // blocked" apart from "the whole path is blocked", and those two have
    // very different fixes.
    internal sealed class Responder
    {
        private readonly List<int> _wantUdp;
        private readonly List<int> _wantTcp;
        private readonly bool _verbose;
        /// <summary>
        /// Set by Stop on one thread and read by Run and every loop thread, so each must see the
        /// change without a lock.
        /// </summary>
        private volatile bool _stop;
        private readonly IStatus _status;
        private readonly List<int> _boundUdp = new List<int>();
        private readonly List<int> _boundTcp = new List<int>();
        /// <summary>
        /// Keeps each pending HOLD timer referenced until it fires, so it is not collected before
        /// its WAKE goes out. The callback removes it again.
        /// </summary>
        private readonly HashSet<Timer> _wakers = new HashSet<Timer>();
        // How to close each socket Run opened, so Stop can give the ports back.
        private readonly List<Action> _closers = new List<Action>();

        // The largest reply MTUR sends: the UDP body of a 1500-byte IPv4 frame, the most the
        // probe asks for. Larger ones would let a small forged request flood someone else.
        private const int MaxMtuReply = 1472;

        public Responder(List<int> udpPorts, List<int> tcpPorts, bool verbose)
            : this(udpPorts, tcpPorts, verbose, null)
        {
        }

        public Responder(List<int> udpPorts, List<int> tcpPorts, bool verbose, IStatus status)
        {
            _wantUdp = udpPorts;
            _wantTcp = tcpPorts;
            _verbose = verbose;
            _status = status ?? new NullStatus();
        }

        // What this machine actually answers on. The client is told this,
        // so a port that failed to bind here is never mistaken for a fault
        // on the network.
        public List<int> BoundUdp { get { return _boundUdp; } }
        public List<int> BoundTcp { get { return _boundTcp; } }

        /// <summary>
        /// True only once at least one UDP port is bound, and false again after Stop.
        /// </summary>
        public bool IsListening { get { return _boundUdp.Count > 0 && !_stop; } }

        // Closing the sockets ends each loop's blocked Receive or Accept, and a HOLD still
        // waiting finds its socket closed and sends nothing.
        public void Stop()
        {
            // Set before the sockets close, so a loop woken by the close sees it and exits instead
            // of retrying.
            _stop = true;
            // Run adds closers from its own thread while Stop may be called from another, so both
            // sides take the same lock.
            lock (_closers) { foreach (Action close in _closers) close(); }
        }

        private void Say(string s)
        {
            _status.Detail(s);
        }

        public void Run()
        {
            _status.Phase("Starting the responder");

            List<Thread> threads = new List<Thread>();

            // A port that fails to bind is skipped and left out of BoundUdp. It never ends the
            // run.
            foreach (int port in _wantUdp) {
                UdpClient client;
                try {
                    client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                }
                catch (SocketException ex) {
                    _status.Warn("udp/" + port + " could not be bound: " + ShortSocketError(ex));
                    continue;
                }
                _boundUdp.Add(port);
                // Registered before the thread starts, so Stop can always close a socket whose
                // loop is running.
                lock (_closers) { _closers.Add(client.Close); }
                Thread t = new Thread(() => UdpLoop(client, port));
                // Background threads do not keep the process alive once the caller is done.
                t.IsBackground = true;
                t.Start();
                threads.Add(t);
                Say("udp/" + port + " listening");
            }

            foreach (int port in _wantTcp) {
                TcpListener listener;
                try {
                    listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                }
                catch (SocketException ex) {
                    _status.Warn("tcp/" + port + " could not be bound: " + ShortSocketError(ex));
                    continue;
                }
                _boundTcp.Add(port);
                lock (_closers) { _closers.Add(listener.Stop); }
                Thread thr = new Thread(() => TcpLoop(listener, port));
                thr.IsBackground = true;
                thr.Start();
                threads.Add(thr);
                Say("tcp/" + port + " listening");
            }

            // TCP alone is not enough, because every measurement except the TCP reachability reply
            // goes over UDP.
            if (_boundUdp.Count == 0) {
                _status.Fail("No UDP port could be bound, so there is nothing to answer with.");
                _status.Detail("Another program is probably already using these ports, or the");
                _status.Detail("firewall is refusing the bind. Try a different port.");
                // Exit code 2 marks a run that answered nothing. Run returns here instead of
                // waiting for Stop.
                Environment.ExitCode = 2;
                return;
            }

            Say("A port shown as not bound is this machine's doing, not the network's.");
            Say("The probe is told which ports are live, and will not call those blocked.");
            _status.Phase("Listening");

            // Run blocks until Stop. Polling every 500 ms means Stop is noticed within about half
            // a second.
            while (!_stop) { Thread.Sleep(500); }
        }

        private static string ShortSocketError(SocketException ex)
        {
            if (ex.SocketErrorCode == SocketError.AccessDenied) { return "access denied"; }
            if (ex.SocketErrorCode == SocketError.AddressAlreadyInUse) { return "already in use"; }
            return ex.SocketErrorCode.ToString();
        }

        private string PortList(List<int> ports)
        {
            // An empty list still takes up one word in the space-separated INFOOK body, so the
            // fields after it keep their places.
            if (ports.Count == 0) { return "-"; }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < ports.Count; i++) {
                if (i > 0) { sb.Append(','); }
                sb.Append(ports[i].ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private void UdpLoop(UdpClient client, int port)
        {
            // Overwritten by each Receive with the sender of that datagram.
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);

            while (!_stop) {
                byte[] data;
                // A failed receive drops only that datagram. Closing the client raises
                // ObjectDisposedException, which ends the loop.
                try { data = client.Receive(ref from); }
                catch (SocketException) { continue; }
                catch (ObjectDisposedException) { break; }

                string verb; string[] args;
                // Anything that is not ours gets no reply at all.
                if (!Wire.Parse(data, data.Length, out verb, out args)) { continue; }

                // A person behind NAT appears as the router's address and
                // port. Reporting that back is the whole point of MAP.
                string seen = from.Address.ToString() + ":"
                            + from.Port.ToString(CultureInfo.InvariantCulture);

                if (_verbose) {
                    Say("udp/" + port + " <- " + seen + " " + verb
                        + " (" + data.Length + " bytes)");
                }

                // A failed send drops only this reply, not the loop.
                try { Handle(client, from, verb, args, seen, data.Length); }
                catch (SocketException) { }
            }
        }

        private void Handle(UdpClient client, IPEndPoint from,
                            string verb, string[] args, string seen, int recvSize)
        {
            // The body is the version, the UDP ports, the TCP ports and the sender, e.g. "1.1
            // 5000,5001 - host:port".
            if (verb == Wire.Info) {
                string body = Wire.Version + " " + PortList(_boundUdp) + " "
                            + PortList(_boundTcp) + " " + seen;
                Send(client, from, Wire.InfoOk, body, 0);
                return;
            }

            if (verb == Wire.Map) {
                // "-" keeps the MAPPED body at two words when no token was sent.
                string token = args.Length > 0 ? args[0] : "-";
                Send(client, from, Wire.Mapped, token + " " + seen, 0);
                return;
            }

            if (verb == Wire.Echo) {
                string count = args.Length > 0 ? args[0] : "0";
                string total = args.Length > 1 ? args[1] : "0";
                // Padded to the size received, so the echo carries back exactly as many bytes as
                // came in.
                Send(client, from, Wire.EchoOk, count + " " + total + " " + seen, recvSize);
                return;
            }

            if (verb == Wire.Mtu) {
                // The size actually received is the number that matters: the
                // probe uses it to prove how big a packet genuinely survived
                // the trip, independent of what the sender claimed.
                string count = args.Length > 0 ? args[0] : "0";
                Send(client, from, Wire.MtuOk, count + " "
                     + recvSize.ToString(CultureInfo.InvariantCulture) + " " + seen, 0);
                return;
            }

            if (verb == Wire.MtuR) {
                // This is the half of the path-MTU test that the client's own
                // outgoing packets cannot prove.
                //
                // The reply is padded to exactly the size asked for, which is
                // what makes this a measurement at all.
                string count = args.Length > 0 ? args[0] : "0";
                // A size that is missing or unreadable becomes 0. SendBig then builds an unpadded
                // reply.
                int size = args.Length > 1 ? ParseInt(args[1], 0) : 0;

                // Oversized requests get no reply at all. A size of zero or below is sent
                // unpadded.
                if (size > MaxMtuReply) { return; }

                SendBig(client, from, Wire.MtuROk, count + " "
                        + size.ToString(CultureInfo.InvariantCulture), size);
                return;
            }

            if (verb == Wire.Hold) {
                // The delayed WAKE only gets back if the NAT mapping for the
                // sender's port survived the wait, which is what the idle
                // test measures.
                int seconds = args.Length > 0 ? ParseInt(args[0], 0) : 0;
                string token = args.Length > 1 ? args[1] : "-";

                // Out-of-range holds are ignored. Nothing may tie up a thread
                // on this machine for as long as the sender likes.
                if (seconds <= 0 || seconds > 1800) { return; }

                // Sent at once, so the client can tell a refused hold from a mapping that died
                // during the wait.
                Send(client, from, Wire.HoldOk,
                     seconds.ToString(CultureInfo.InvariantCulture) + " " + token, 0);

                // A separate endpoint, so the later send does not depend on the object the receive
                // loop keeps handing to Receive.
                IPEndPoint target = new IPEndPoint(from.Address, from.Port);
                // seconds is at most 1800, so waitMs is at most 1,800,000 and cannot overflow.
                int waitMs = seconds * 1000;

                // A timer rather than a sleeping thread, so waiting holds
                // cost no thread each.
                Timer waker = null;
                // Created disabled, added to the set, and only then started. That way the callback
                // can never remove it before it is added, and waker is always assigned when the
                // callback reads it.
                waker = new Timer(_ => {
                    try { Send(client, target, Wire.Wake, token, 0); }
                    catch (SocketException) { }
                    catch (ObjectDisposedException) { }
                    finally {
                        lock (_wakers) { _wakers.Remove(waker); }
                        // One-shot timer: after this, nothing refers to it.
                        waker.Dispose();
                    }
                }, null, Timeout.Infinite, Timeout.Infinite);
                lock (_wakers) { _wakers.Add(waker); }
                waker.Change(waitMs, Timeout.Infinite);
                return;
            }
        }

        private static void Send(UdpClient client, IPEndPoint to,
                                 string verb, string args, int size)
        {
            byte[] d = Wire.Build(verb, args, size);
            client.Send(d, d.Length, to);
        }

        // A reply that is supposed to be far too large to fit has to be told
        // not to fragment. Without that, IP fragments it and the client's
        // tally comes back whole and proves nothing.
        private static void SendBig(UdpClient client, IPEndPoint to,
                                    string verb, string args, int size)
        {
            // The client is shared with every other reply on this port, so the previous setting is
            // put back afterwards.
            bool prev = client.DontFragment;
            try {
                client.DontFragment = true;
                byte[] d = Wire.Build(verb, args, size);
                client.Send(d, d.Length, to);
            }
            catch (SocketException) { /* the client times out and says how big it got */ }
            finally {
                try { client.DontFragment = prev; } catch (SocketException) { }
            }
        }

        private void TcpLoop(TcpListener listener, int port)
        {
            while (!_stop) {
                TcpClient c;
                // After Stop the blocked Accept fails and the _stop check ends the loop. Accept on
                // an already stopped listener lands in the InvalidOperationException branch.
                try { c = listener.AcceptTcpClient(); }
                catch (SocketException) { continue; }
                catch (InvalidOperationException) { break; }

                try {
                    // A missing or non-IP endpoint is reported as "?".
                    IPEndPoint ep = c.Client.RemoteEndPoint as IPEndPoint;
                    string seen = ep == null ? "?"
                        : ep.Address.ToString() + ":" + ep.Port.ToString(CultureInfo.InvariantCulture);

                    // One line, "TPVTC1 TCPOK host:port", and then the connection is closed.
                    // Nothing is read from the client.
                    byte[] data = Encoding.ASCII.GetBytes(
                        Wire.Magic + " " + Wire.TcpOk + " " + seen + "\n");
                    c.GetStream().Write(data, 0, data.Length);

                    if (_verbose) { Say("tcp/" + port + " <- " + seen); }
                }
                catch (IOException) { }
                catch (SocketException) { }
                finally {
                    // Every accepted connection is closed, whether or not the write worked.
                    try { c.Close(); } catch (SocketException) { }
                }
            }
        }

        /// <summary>
        /// Invariant culture, so a leading sign and surrounding whitespace are accepted. Overflow
        /// or junk returns fallback.
        /// </summary>
        public static int ParseInt(string s, int fallback)
        {
            int v;
            if (Int32.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) {
                return v;
            }
            return fallback;
        }
    }
}
