using System;
using System.Text;

namespace ElneRen.TunnelCheck
{
    // The conversation TunnelCheck has with itself, running one process here
    // and one process there.
    //
    // Everything is plain ASCII and stays that way.
    //
    // Replies are built by concatenation rather than with string.Format.
    internal static class Wire
    {
        /// <summary>
        /// The first word of every datagram and of the TCP reply. Parse rejects anything else.
        /// </summary>
        public const string Magic = "TPVTC1";
        public const string Version = "1.1";

        public const string Info   = "INFO";    // what are you, and what will you reply on?
        public const string Map    = "MAP";     // what do you think my address and port are?
        public const string Echo   = "ECHO";    // count total
        public const string Mtu    = "MTU";     // count
        public const string MtuR   = "MTUR";    // count size  (reply back at that size)
        public const string Hold   = "HOLD";    // wait Ns then answer, so NAT mapping can be tested
        public const string InfoOk = "INFOOK";
        public const string Mapped = "MAPPED";  // the address I see you as
        public const string EchoOk = "ECHOOK";  // count total address:port
        public const string MtuOk  = "MTUOK";   // count size-received address:port
        public const string MtuROk = "MTUROK";  // count size
        public const string HoldOk = "HOLDOK";  // seconds token
        public const string Wake   = "WAKE";    // the delayed answer
        public const string TcpOk  = "TCPOK";   // address:port

        // Marks where the words end and the padding begins.
        public const char PadMark = '|';

        /// <summary>
        /// Args must not contain the pad mark, or Parse cuts the words short at it.
        /// </summary>
        public static byte[] Build(string verb, string args, int totalSize)
        {
            string head = Magic + " " + verb;
            if (!String.IsNullOrEmpty(args)) { head = head + " " + args; }

            // A size of zero or below means no padding at all.
            if (totalSize <= 0) { return Encoding.ASCII.GetBytes(head); }

            StringBuilder sb = new StringBuilder(head);
            sb.Append(PadMark);
            while (sb.Length < totalSize) { sb.Append('.'); }

            string s = sb.ToString();
            // Example: "TPVTC1 MTUROK 3 40" is 18 characters. The mark makes 19, and 21 dots bring
            // it to 40. A head already longer than totalSize is cut to that length, words
            // included.
            if (s.Length > totalSize) { s = s.Substring(0, totalSize); }
            return Encoding.ASCII.GetBytes(s);
        }

        // True when the datagram is ours at all. Stray traffic, and
        // whatever else happens to reach a port, all lands in here.
        public static bool Parse(byte[] data, int length, out string verb, out string[] args)
        {
            verb = null;
            args = null;
            // Too short to hold the magic.
            if (data == null || length < Magic.Length) { return false; }

            // Non-ASCII bytes decode as '?', so binary junk cannot match the magic.
            string s = Encoding.ASCII.GetString(data, 0, length);

            // Everything from the pad mark on is padding, never words.
            int cut = s.IndexOf(PadMark);
            if (cut >= 0) { s = s.Substring(0, cut); }

            // Runs of spaces give no empty words.
            string[] w = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length < 2 || w[0] != Magic) { return false; }

            verb = w[1];
            // Empty rather than null when the verb has no arguments.
            args = new string[w.Length - 2];
            for (int i = 2; i < w.Length; i++) { args[i - 2] = w[i]; }
            return true;
        }
    }
}
