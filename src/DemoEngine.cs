using System;

namespace EcOnPc
{
    // SKELETON - to be written
    public class DemoEngine
    {
        public bool Demo { get; set; }
        public int ProgressCounter { get { throw new NotImplementedException(); } }
        public ulong DemoESStatus { set { } }
        public ulong DemoNMStatus { set { } }
        public ulong DemoPCStatus { set { } }
        public Coordinate XYPosAbsolute { get { throw new NotImplementedException(); } }
        public uint StitchIndex { get { throw new NotImplementedException(); } }
        public uint ColorIndex { get { throw new NotImplementedException(); } }
        public void DriveDemoEngine(double intervalMs) { }
        public bool GetNextRequest(ref OptimaCommands.OptimaCmdHeader hdr) { return false; }
        public OptimaCommands.OptimaCmdHeader DemoSendAndGetReply(OptimaCommands.OptimaCmdHeader hdr) { throw new NotImplementedException(); }
        public int DemoSendExpFragment(ref OptimaCommands.ExpFragmentBuffer buffer, int validElements) { throw new NotImplementedException(); }
    }
}
