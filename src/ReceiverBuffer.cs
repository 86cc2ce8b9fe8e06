using System;

namespace EcOnPc
{
    // SKELETON - to be written
    public class ReceiverBuffer
    {
        public enum TBufferStatus { bsClear, bsGarbage, bsSixPackReady, bsFull, bsUndef }
        public Logger LogInput { get { throw new NotImplementedException(); } }
        public int UnprocessedLen { get { throw new NotImplementedException(); } }
        public bool EmSmIsTalking { get { throw new NotImplementedException(); } }
        public TBufferStatus PutByte(byte b) { throw new NotImplementedException(); }
        public TBufferStatus EvaluateBufferStatus() { throw new NotImplementedException(); }
        public void ReleaseGarbage() { throw new NotImplementedException(); }
        public OptimaCommands.OptimaCmdHeader GetSixPack() { throw new NotImplementedException(); }
        public bool GetProgressCounter(ref int counter) { return false; }
        public static bool VerifyChecksum(ref OptimaCommands.OptimaCmdHeader hdr) { throw new NotImplementedException(); }
    }
}
