/*
 * Tests the answer mode through the window and over loopback sockets. Listen puts the window into
 * answer mode and starts it on a typed port list. The tests then send requests with the FarEnd
 * helpers or connect by TCP, and read the Activity log. The last test drives a Responder without
 * the window, to see which requests go unanswered.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace ElneRen.TunnelCheck.Tests
{
    public class AnswerTests
    {
        static void Listen(MainForm form, string ports)
        {
            Ui.Click(form, "Answer for the far end");
            Ui.Type(form, "UDP ports to listen on", ports);
            Ui.Click(form, "Start listening");
            // Start returns before the listeners report, so the log is polled until the Listening
            // line shows. Ui.Until keeps the window's messages flowing meanwhile.
            Ui.Until(() => Ui.Log(form, "Activity").Contains("Listening"));
        }

        /// <summary>
        /// A refused connect surfaces here as a SocketException, which the stop test relies on.
        /// </summary>
        static string ReadTcp(int port)
        {
            using (var c = new TcpClient("127.0.0.1", port))
            using (var r = new StreamReader(c.GetStream()))
                return r.ReadLine();
        }

        [Fact]
        public void StartListeningBindsThePortsAndAnswersEveryRequest()
        {
            // Holding port 80 first makes the window's bind fail there, so the in-use message can
            // be checked and INFOOK lists only 443.
            var held = new TcpListener(IPAddress.Any, 80);
            held.Start();
            try
            {
                Ui.Run(form =>
                {
                    // Typing one port gives two UDP listeners, that port and the next, as the log
                    // lines below show.
                    Listen(form, "47110");
                    string log = Ui.Log(form, "Activity");
                    Assert.Contains("udp/47110 listening", log);
                    Assert.Contains("udp/47111 listening", log);
                    Assert.Contains("tcp/443 listening", log);
                    Assert.Contains("tcp/80 could not be bound: already in use", log);

                    using (var c = new UdpClient(0))
                    {
                        string local = "127.0.0.1:" + ((IPEndPoint)c.Client.LocalEndPoint).Port;
                        // INFOOK carries the version, the bound UDP ports, the bound TCP ports and
                        // the address the request came from. local is the client's own endpoint,
                        // so that address can be matched exactly.
                        Assert.Equal("INFOOK 1.1 47110,47111 443 " + local, FarEnd.Words(FarEnd.Ask(c, 47110, "INFO", "")));
                        Assert.Equal("MAPPED b " + local, FarEnd.Words(FarEnd.Ask(c, 47111, "MAP", "b")));
                        // ECHO padded to 600 bytes comes back at that size. MTU padded to 900 is
                        // answered with the size that arrived, and MTUR asks for a 1400-byte
                        // reply.
                        byte[] echo = FarEnd.Ask(c, 47110, "ECHO", "7 99", 600);
                        Assert.Equal(600, echo.Length);
                        Assert.Equal("ECHOOK 7 99 " + local, FarEnd.Words(echo));
                        Assert.Equal("MTUOK 0 900 " + local, FarEnd.Words(FarEnd.Ask(c, 47110, "MTU", "0", 900)));
                        byte[] big = FarEnd.Ask(c, 47110, "MTUR", "1 1400");
                        Assert.Equal(1400, big.Length);
                        Assert.Equal("MTUROK 1 1400", FarEnd.Words(big));
                        // HOLD is acknowledged at once and WAKE with the same tag follows later,
                        // so the receive waits up to 3000 ms.
                        Assert.Equal("HOLDOK 1 h", FarEnd.Words(FarEnd.Ask(c, 47110, "HOLD", "1 h")));
                        Assert.Equal("WAKE h", FarEnd.Words(FarEnd.Receive(c, 3000)));
                    }
                    Assert.StartsWith("TPVTC1 TCPOK 127.0.0.1:", ReadTcp(443));

                    // The TCP log line can trail the connect, so it is awaited before the verbs
                    // are checked.
                    Ui.Until(() => Ui.Log(form, "Activity").Contains("tcp/443 <- 127.0.0.1"));
                    log = Ui.Log(form, "Activity");
                    foreach (string verb in new[] { "INFO", "MAP", "ECHO", "MTU", "MTUR", "HOLD" })
                        Assert.Contains(" " + verb + " (", log);
                });
            }
            finally { held.Stop(); }
        }

        [Fact]
        public void StopListeningGivesThePortsBack()
        {
            Ui.Run(form =>
            {
                Listen(form, "47120");
                Ui.Click(form, "Stop listening");
                Assert.Contains("Stopped.", Ui.Log(form, "Activity"));
                // Listening again on the same ports without a bind failure shows that Stop
                // released the sockets.
                Listen(form, "47120");
                Assert.DoesNotContain("could not be bound", Ui.Log(form, "Activity"));
                using (var c = new UdpClient(0))
                {
                    Assert.StartsWith("INFOOK 1.1 47120,47121 443,80", FarEnd.Words(FarEnd.Ask(c, 47120, "INFO", "")));
                    Assert.StartsWith("HOLDOK", FarEnd.Words(FarEnd.Ask(c, 47120, "HOLD", "1 h")));

                    // A HOLD is left pending when listening stops, and the null receive shows its
                    // WAKE is never sent.
                    Ui.Click(form, "Stop listening");
                    Assert.Null(FarEnd.Receive(c, 2500));   // the waiting HOLD sends nothing
                    Assert.Null(FarEnd.Ask(c, 47120, "INFO", ""));
                    Assert.Null(FarEnd.Ask(c, 47121, "INFO", ""));
                }
                // Refused TCP connects show both TCP listeners closed too.
                Assert.Throws<SocketException>(() => ReadTcp(443));
                Assert.Throws<SocketException>(() => ReadTcp(80));
            });
        }

        [Fact]
        public void AListWithNoUsablePortStartsNothing()
        {
            Ui.Run(form =>
            {
                Ui.Click(form, "Answer for the far end");
                // 0 and 70000 lie outside the port range and x is not a number, so no entry is
                // usable.
                Ui.Type(form, "UDP ports to listen on", "0, x, 70000");
                Ui.Click(form, "Start listening");
                Assert.Contains("No usable port in that list.", Ui.Log(form, "Activity"));
                Assert.NotNull(Ui.Find<Button>(form, "Start listening"));
                Assert.Equal("Not listening.", Ui.Find<Label>(form, "Not listening.").Text);
            });
        }

        [Fact]
        public void CopyFirewallCommandUsesTheFirstUsablePort()
        {
            Ui.Run(form =>
            {
                Ui.Click(form, "Answer for the far end");
                // x is skipped and 47130 comes before 500, so the rule names 47130 only.
                Ui.Type(form, "UDP ports to listen on", "x, 47130, 500");
                Ui.Click(form, "Copy firewall command");
                Assert.Equal("netsh advfirewall firewall add rule name=\"TunnelCheck\" dir=in action=allow protocol=UDP localport=47130",
                             Clipboard.GetText());
                Assert.Contains("Firewall command copied.", Ui.Log(form, "Activity"));
            });
        }

        [Fact]
        public void AddressesListedAndTheSelectedOneCopied()
        {
            // The expected list holds the IPv4 unicast addresses of up, non-loopback interfaces,
            // in enumeration order, and the window's list must match it exactly.
            string[] mine = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString()).ToArray();
            Assert.NotEmpty(mine);
            Ui.Run(form =>
            {
                Ui.Click(form, "Answer for the far end");
                ListBox list = Ui.All(form).OfType<ListBox>().Single();
                Assert.Equal(mine, list.Items.Cast<object>().Select(o => o.ToString()));
                // Seeding the clipboard makes the check below fail if the copy does nothing.
                Clipboard.SetText("before");
                list.SelectedIndex = list.Items.Count - 1;
                Ui.Click(form, "Copy the selected address");
                Assert.Equal(mine.Last(), Clipboard.GetText());
            });
        }

        [Fact]
        public void OutOfRangeRequestsGetNoAnswer()
        {
            // Started without the window, so single requests can be checked with a short 300 ms
            // timeout.
            Responder far = FarEnd.Start(new[] { 47190 }, new int[0]);
            try
            {
                using (var c = new UdpClient(0))
                {
                    // HOLD 0 and 1801, MTUR asking for 1473 bytes and an unknown verb all go
                    // unanswered, while HOLD 1800 is answered, marking the top of the accepted
                    // hold.
                    Assert.Null(FarEnd.Ask(c, 47190, "HOLD", "0 h", 0, 300));
                    Assert.Null(FarEnd.Ask(c, 47190, "HOLD", "1801 h", 0, 300));
                    Assert.Null(FarEnd.Ask(c, 47190, "MTUR", "1 1473", 0, 300));
                    Assert.Null(FarEnd.Ask(c, 47190, "NOSUCH", "", 0, 300));
                    Assert.Equal("HOLDOK 1800 h", FarEnd.Words(FarEnd.Ask(c, 47190, "HOLD", "1800 h")));
                }
            }
            finally { far.Stop(); }
        }
    }
}
