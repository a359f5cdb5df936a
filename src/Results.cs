using System;
using System.Collections.Generic;

namespace ElneRen.TunnelCheck
{
    // One result per port, and UDP/TCP are never mixed. A port that works
    // through one proves nothing about the other.
    internal sealed class PortResult
    {
        public int Port;
        public string Protocol;
        public bool BoundAtFarEnd;
        public bool Reached;
        public string Note;
    }

    // Everything one run learned, in one place, ready to print.
    //
    // Every value has a "not measured" state.
    internal sealed class Findings
    {
        public DateTime StartedUtc;
        public bool HandshakeOk;

        /// <summary>
        /// Empty rather than null, so printing needs no null checks.
        /// </summary>
        public string Target = "";
        public string TargetAddress = "";
        public string FarEndVersion = "";

        public string LocalAddress = "";
        public int LocalPort;
        public string MappedA = "";
        public string MappedB = "";
        public bool MappingTested;
        public bool PortPreserved;
        public bool BehindCgnat;
        public bool NoNat;
        public string NatVerdict = "not tested";
        public string NatDetail = "";

        public List<PortResult> Ports = new List<PortResult>();

        public bool MtuTested;
        /// <summary>
        /// -1 means not measured. Both are UDP payload bytes, not frame sizes.
        /// </summary>
        public int ForwardPayload = -1;
        public int ReversePayload = -1;
        public string MtuNote = "";

        // The smaller of the two directions, with the 28 bytes of IP and
        // UDP headers added back to the payload.
        public int PathMtu
        {
            get
            {
                // Example: forward 1472 becomes 1500 and reverse 1372 becomes 1400, so the result
                // is 1400. When neither direction was measured the result is -1.
                int f = ForwardPayload < 0 ? -1 : ForwardPayload + 28;
                int r = ReversePayload < 0 ? -1 : ReversePayload + 28;
                if (f < 0) { return r; }
                if (r < 0) { return f; }
                return f < r ? f : r;
            }
        }

        public int Sent;
        public int Received;
        public double LossPercent;
        public double RttMinMs;
        public double RttAvgMs;
        public double RttMaxMs;
        public double JitterMs;
        public int OutOfOrder;
        public int Duplicates;
        public bool QualityTested;
        public int QualityPayload;

        public bool IdleTested;
        public int IdleSurvivedSeconds = -1;   // -1 = not measured
        public int IdleFailedAtSeconds = -1;   // -1 = survived the whole hold
    }
}
