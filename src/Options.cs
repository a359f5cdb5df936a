/*
 * Holds the settings for one run as public mutable fields, each with a starting default: target
 * and mode, timeouts and packet sizes, the idle test, an output file, and the ports to probe.
 */
using System.Collections.Generic;

namespace ElneRen.TunnelCheck
{
    sealed class Options
    {
        public string Mode  = "";
        public string Host  = "";
        public int    Port  = 51820;

        public int TimeoutMs   = 1500;
        public int MaxPayload  = 1472;   // the UDP body that makes a 1500-byte IPv4 frame
        public int QualityPackets = 100;
        public int Interval    = 20;

        public bool Idle;
        public int  IdleMaxSeconds = 180;
        public bool Verbose;

        public string OutFile = "";

        /// <summary>
        /// Static readonly arrays, so the references are fixed but their elements can still be
        /// changed; PortMatrix and TcpMatrix start empty.
        /// </summary>
        public static readonly int[] DefaultUdp = { 51820, 51821, 500, 4500, 1194 };
        public static readonly int[] DefaultTcp = { 443, 80 };

        public List<int> PortMatrix = new List<int>();
        public List<int> TcpMatrix  = new List<int>();
    }
}
