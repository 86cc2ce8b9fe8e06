/*
 * Linear receive buffer. PutByte appends at m_Tail, EvaluateBufferStatus classifies the bytes at
 * m_Head, and the caller then advances m_Head with ReleaseGarbage or GetSixPack. Space is
 * reclaimed only when the tail reaches the end, by moving the unread bytes to the start.
 * GetSixPack also keeps the frame's progress counter, which GetProgressCounter reads and clears
 * under a lock so that another thread can poll it.
 */
using System;

using static EcOnPc.OptimaCommands;

namespace EcOnPc
{
    /// <summary>
    /// Collects the bytes that the serial port delivers and cuts them into the six-byte
    /// command headers of the OM1 bus.
    /// </summary>
    public class ReceiverBuffer
    {
        public enum TBufferStatus { bsClear, bsGarbage, bsSixPackReady, bsFull, bsUndef }

        private const int kHeaderLen = 6;
        private const int kBufferSize = 16384;

        private byte[] m_Buffer = new byte[kBufferSize];
        private int m_Head;
        private int m_Tail;
        private int m_GarbageLen;
        private bool m_EmSmIsTalking;
        private int m_ProgressCounter;
        private bool m_ProgressCounterValid;
        private Logger m_LogInput;

        public ReceiverBuffer()
        {
            m_LogInput = new Logger("LogInput");
            m_LogInput.EnableLog = false;
        }

        public Logger LogInput
        {
            get { return m_LogInput; }
        }

        public int UnprocessedLen
        {
            get { return m_Tail - m_Head; }
        }

        /// <summary>
        /// the sewing machine or the embroidery frame has sent a valid header
        /// </summary>
        public bool EmSmIsTalking
        {
            get { return m_EmSmIsTalking; }
        }

        public TBufferStatus PutByte(byte b)
        {
            // Compacts only when the end is reached: head 16000 and tail 16384 move 384 bytes to
            // the start, leaving the tail at 384. With all 16384 bytes unread, the new byte is
            // dropped.
            if (m_Tail == kBufferSize)
            {
                if (m_Head == 0)
                {
                    return TBufferStatus.bsFull;
                }
                Buffer.BlockCopy(m_Buffer, m_Head, m_Buffer, 0, m_Tail - m_Head);
                m_Tail -= m_Head;
                m_Head = 0;
            }
            m_Buffer[m_Tail++] = b;
            // Success always returns bsUndef; the state comes from EvaluateBufferStatus.
            return TBufferStatus.bsUndef;
        }

        private static bool IsBusMember(byte id)
        {
            // Accepts 0x28 to 0x2a: the frame, the sewing machine and the PC.
            return id >= (byte)TOptimaM1ComMember.ocmSRMA200 && id <= 0x2a;
        }

        public TBufferStatus EvaluateBufferStatus()
        {
            // a header starts with the id of a bus member
            m_GarbageLen = 0;
            // Counts the leading bytes that cannot start a header, for ReleaseGarbage to drop.
            while (m_Head + m_GarbageLen < m_Tail && !IsBusMember(m_Buffer[m_Head + m_GarbageLen]))
            {
                m_GarbageLen++;
            }
            if (m_GarbageLen > 0)
            {
                return TBufferStatus.bsGarbage;
            }
            // Fewer than six bytes: wait for more.
            if (UnprocessedLen < kHeaderLen)
            {
                return TBufferStatus.bsClear;
            }
            OptimaCmdHeader hdr = PeekHeader();
            // The sender must also be a bus member and the checksum must match; otherwise only the
            // first byte is dropped, so a header starting one byte later is still found.
            if (IsBusMember(hdr.SenderId) && VerifyChecksum(ref hdr))
            {
                return TBufferStatus.bsSixPackReady;
            }
            m_GarbageLen = 1;
            return TBufferStatus.bsGarbage;
        }

        public void ReleaseGarbage()
        {
            // Acts only on a count from EvaluateBufferStatus returning bsGarbage; with a count of
            // 0 nothing is dropped.
            byte[] garbage = new byte[m_GarbageLen];
            Buffer.BlockCopy(m_Buffer, m_Head, garbage, 0, m_GarbageLen);
            m_LogInput.WriteGarbage(garbage, m_GarbageLen);
            m_Head += m_GarbageLen;
            m_GarbageLen = 0;
        }

        /// <summary>
        /// Byte order on the bus: receiver, command, sender, data 1, data 2, checksum. Six unread
        /// bytes must be present, which bsSixPackReady ensures.
        /// </summary>
        private OptimaCmdHeader PeekHeader()
        {
            OptimaCmdHeader hdr;
            hdr.ReceiverId = m_Buffer[m_Head];
            hdr.CmdId = m_Buffer[m_Head + 1];
            hdr.SenderId = m_Buffer[m_Head + 2];
            hdr.DataByte1 = m_Buffer[m_Head + 3];
            hdr.DataByte2 = m_Buffer[m_Head + 4];
            hdr.CmdChecksum = m_Buffer[m_Head + 5];
            return hdr;
        }

        public OptimaCmdHeader GetSixPack()
        {
            OptimaCmdHeader hdr = PeekHeader();
            m_Head += kHeaderLen;
            // Any sender other than the PC sets the flag, and nothing here clears it.
            if (hdr.SenderId != 0x2a)
            {
                m_EmSmIsTalking = true;
            }
            // the frame reports its progress (stitches, high byte first) with ocnExpLengthRequest to the PC
            if (hdr.SenderId == (byte)TOptimaM1ComMember.ocmSRMA200 && hdr.ReceiverId == 0x2a
                && hdr.CmdId == (byte)TOptimaCmdId.ocnExpLengthRequest)
            {
                lock (this)
                {
                    // High byte first: 0x01, 0x2C gives 300.
                    m_ProgressCounter = hdr.DataByte1 * 256 + hdr.DataByte2;
                    m_ProgressCounterValid = true;
                }
            }
            return hdr;
        }

        /// <summary>
        /// Each value is handed out once; until a new report arrives, calls return false and leave
        /// counter unchanged.
        /// </summary>
        public bool GetProgressCounter(ref int counter)
        {
            lock (this)
            {
                if (!m_ProgressCounterValid)
                {
                    return false;
                }
                m_ProgressCounterValid = false;
                counter = m_ProgressCounter;
                return true;
            }
        }

        public static bool VerifyChecksum(ref OptimaCmdHeader hdr)
        {
            // Uses the same CalcChecksum that builds outgoing headers, over the header's other
            // five fields.
            return hdr.CmdChecksum == OM1CommCtrl.CalcChecksum(hdr);
        }
    }
}
