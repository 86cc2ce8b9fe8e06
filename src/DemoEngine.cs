/*
 * Simulates the sewing machine and the embroidery frame for demo mode. DemoSendAndGetReply answers
 * each command header at once from the fields below, and DemoSendExpFragment queues stitch blocks.
 * DriveDemoEngine, called with the elapsed time, sews those blocks stitch by stitch while the
 * frame is started and the main drive runs. Messages the units would send unasked (fragment
 * requests, colour finished, the stop after eight stitches) are queued and fetched with
 * GetNextRequest. A fragment's colour and packet come from the ocnSendExpFragment header that
 * precedes DemoSendExpFragment, so that header must arrive first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using static EcOnPc.OptimaCommands;

namespace EcOnPc
{
    /// <summary>
    /// The sewing machine and the embroidery frame of the demo mode: answers the commands
    /// of OM1CommCtrl from its own state and sews the EXP fragments it is sent.
    /// </summary>
    public class DemoEngine
    {
        /// <summary>
        /// Receiver id of every reply; ReceiverBuffer also treats 0x2a as the PC.
        /// </summary>
        private const byte kPc = 0x2a;
        // section change, start/stop button, missing thread, 8 stitches
        private const ulong kStopReasons = 0x3c00;

        // the EXP stitches of one ocnSendExpFragment
        private class DemoFragment
        {
            /// <summary>
            /// Only the valid elements of the transfer buffer, copied, so later writes to the
            /// buffer don't change queued stitches.
            /// </summary>
            public ExpFragment[] Stitches;
            /// <summary>
            /// Colour and packet number are taken from the data bytes of the last
            /// ocnSendExpFragment header.
            /// </summary>
            public uint Color;
            public byte Paket;
        }

        private bool m_Demo;
        /// <summary>
        /// State word returned for commands addressed to the sewing machine; DemoNMStatus replaces
        /// it.
        /// </summary>
        private ulong m_NMState = 0x0002;
        /// <summary>
        /// State word of the frame: ocnSRMCalibrate adds the calibration flag, DemoESStatus
        /// replaces it, and ESReport hides its stop-reason bits.
        /// </summary>
        private ulong m_ESState = 0x800f;
        /// <summary>
        /// Only checked for the flag that disables the stop after eight stitches.
        /// </summary>
        private ulong m_PCState;
        /// <summary>
        /// Frame position in 1/10 mm; moves and stitches replace it with a new Coordinate.
        /// </summary>
        private Coordinate m_XYPos = new Coordinate(0, 0);
        /// <summary>
        /// Written by both ocnSetAbsolutPosition and ocnSetSRMKorrValues and only echoed back; they
        /// never change the position.
        /// </summary>
        private byte m_KorrX;
        private byte m_KorrY;
        /// <summary>
        /// Stitch count within the current colour; it restarts at 0 whenever the colour changes.
        /// </summary>
        private uint m_StitchIndex;
        private uint m_ColorIndex;
        /// <summary>
        /// Stitches sewn since the last ocnResetSRM.
        /// </summary>
        private int m_ProgressCounter;

        /// <summary>
        /// Version bytes: those of the sewing machine for its id, those of the frame for any other
        /// receiver.
        /// </summary>
        private byte[] m_VersionNM = { 3, 5 };
        private byte[] m_VersionSRM = { 2, 14 };

        private Queue<DemoFragment> m_Fragments = new Queue<DemoFragment>();
        /// <summary>
        /// Fragment being sewn; null before the first one, after ocnResetSRM and after a colour
        /// ended on a full fragment.
        /// </summary>
        private DemoFragment m_Fragment;
        /// <summary>
        /// Index of the next stitch in m_Fragment.
        /// </summary>
        private int m_FragmentPos;
        /// <summary>
        /// Kept from the last ocnSendExpFragment header until DemoSendExpFragment attaches them to
        /// the stitches.
        /// </summary>
        private byte m_NextColor;
        private byte m_NextPaket;
        /// <summary>
        /// Set by ocnStartSRM and cleared by ocnStopSRM and ocnResetSRM; no stitch is sewn while it
        /// is false.
        /// </summary>
        private bool m_Started;
        /// <summary>
        /// Set by ocnStartMainDrive; cleared by the stop and reset commands, by FinishColor and by
        /// the stop after eight stitches.
        /// </summary>
        private bool m_DriveOn;
        /// <summary>
        /// Stays true from a queued ocnExpFragmentRequest until the next fragment arrives, so a
        /// stall queues one request only.
        /// </summary>
        private bool m_Requested;
        /// <summary>
        /// Counted from the last ocnStartMainDrive; the stop after eight stitches tests for exactly
        /// 8.
        /// </summary>
        private int m_StitchesSinceStart;
        /// <summary>
        /// Elapsed time not yet spent on stitches, in the unit of intervalMs.
        /// </summary>
        private double m_StitchTime;
        /// <summary>
        /// Headers the engine sends without being asked, in order.
        /// </summary>
        private Queue<OptimaCmdHeader> m_Requests = new Queue<OptimaCmdHeader>();

        public bool Demo
        {
            get { return m_Demo; }
            set { m_Demo = value; }
        }
        public int ProgressCounter
        {
            get { return m_ProgressCounter; }
        }
        public ulong DemoESStatus
        {
            set { m_ESState = value; }
        }
        public ulong DemoNMStatus
        {
            set { m_NMState = value; }
        }
        public ulong DemoPCStatus
        {
            set { m_PCState = value; }
        }
        public Coordinate XYPosAbsolute
        {
            get { return new Coordinate(m_XYPos); }
        }
        public uint StitchIndex
        {
            get { return m_StitchIndex; }
        }
        public uint ColorIndex
        {
            get { return m_ColorIndex; }
        }

        // the stop reasons are reported only with ocnResetMainDrive
        private ulong ESReport
        {
            get { return m_ESState & ~kStopReasons; }
        }

        /// <summary>
        /// The checksum is computed last, so it covers the other five fields and passes
        /// ReceiverBuffer.VerifyChecksum.
        /// </summary>
        private static OptimaCmdHeader Reply(byte sender, TOptimaCmdId cmd, byte dataByte1, byte dataByte2)
        {
            OptimaCmdHeader hdr = new OptimaCmdHeader();
            hdr.ReceiverId = kPc;
            hdr.CmdId = (byte)cmd;
            hdr.SenderId = sender;
            hdr.DataByte1 = dataByte1;
            hdr.DataByte2 = dataByte2;
            hdr.CmdChecksum = OM1CommCtrl.CalcChecksum(hdr);
            return hdr;
        }
        /// <summary>
        /// The low byte goes into DataByte1 and the high byte into DataByte2, and bits above 16 are
        /// dropped: 0x1234 gives 0x34, 0x12.
        /// </summary>
        private static OptimaCmdHeader StateReply(byte sender, TOptimaCmdId cmd, ulong state)
        {
            return Reply(sender, cmd, (byte)state, (byte)(state >> 8));
        }
        /// <summary>
        /// The sender is always the frame, whatever unit was addressed, and the value travels high
        /// byte first.
        /// </summary>
        private OptimaCmdHeader PositionYReply(TOptimaCmdId cmd)
        {
            // SetDeviceState gives back ((v - 10000) + 1) / 2
            int v = 2 * m_XYPos.Y + 9999;
            // For Y = 100, v = 10199 = 0x27D7, sent as 0x27, 0xD7; ((10199 - 10000) + 1) / 2 gives
            // 100 back.
            return Reply((byte)TOptimaM1ComMember.ocmSRMA200, cmd, (byte)(v >> 8), (byte)v);
        }

        /// <summary>
        /// State and version are picked by receiver: the sewing machine's id gets its own, and
        /// every other id gets the frame's. Each handled command is answered synchronously from the
        /// engine's fields, while ocnSendExpFragment and unknown ids fall through to the header
        /// with no answer.
        /// </summary>
        public OptimaCmdHeader DemoSendAndGetReply(OptimaCmdHeader hdr)
        {
            byte unit = hdr.ReceiverId;
            ulong state = (unit == (byte)TOptimaM1ComMember.ocmOptimaM1) ? m_NMState : ESReport;
            byte[] version = (unit == (byte)TOptimaM1ComMember.ocmOptimaM1) ? m_VersionNM : m_VersionSRM;
            switch ((TOptimaCmdId)hdr.CmdId)
            {
                case TOptimaCmdId.ocnGetDeviceState:
                case TOptimaCmdId.ocnSRMVerifyHoop:
                    // ocnSRMVerifyHoop is answered exactly like a device state request.
                    return StateReply(unit, TOptimaCmdId.ocnSendDeviceState, state);
                case TOptimaCmdId.ocnSRMCalibrate:
                    // The flag stays set until DemoESStatus replaces the whole word.
                    m_ESState |= CALIBRATION_MASK;
                    return StateReply(unit, TOptimaCmdId.ocnSendDeviceState, ESReport);
                case TOptimaCmdId.ocnGetVersion:
                    return Reply(unit, TOptimaCmdId.ocnSendVersion, version[0], version[1]);
                case TOptimaCmdId.ocnSetNMtoOM1Mode:
                    return StateReply(unit, TOptimaCmdId.ocnAckNMtoOM1Mode, state);
                case TOptimaCmdId.ocnClrNMtoOM1Mode:
                    return StateReply(unit, TOptimaCmdId.ocnAckClrNMtoOM1Mode, state);
                case TOptimaCmdId.ocnNMTransmitOff:
                    return StateReply(unit, TOptimaCmdId.ocnAckNMTransmitOff, state);
                case TOptimaCmdId.ocnNMTransmitOn:
                    return StateReply(unit, TOptimaCmdId.ocnAckNMTransmitOn, state);
                case TOptimaCmdId.ocnResetNM:
                    return StateReply(unit, TOptimaCmdId.ocnAckResetNM, state);
                case TOptimaCmdId.ocnSetSRMtoOM1Mode:
                    return StateReply(unit, TOptimaCmdId.ocnAckSRMtoOM1Mode, state);
                case TOptimaCmdId.ocnClrSRMtoOM1Mode:
                    return StateReply(unit, TOptimaCmdId.ocnAckClrSRMtoOM1Mode, state);
                case TOptimaCmdId.ocnStartSRM:
                    m_Started = true;
                    return StateReply(unit, TOptimaCmdId.ocnAckStartSRM, state);
                case TOptimaCmdId.ocnStopSRM:
                    m_Started = false;
                    m_DriveOn = false;
                    // Stopping the frame is answered with ocnResetMainDrive and the current state.
                    return StateReply(unit, TOptimaCmdId.ocnResetMainDrive, state);
                case TOptimaCmdId.ocnResetSRM:
                    m_Started = false;
                    m_DriveOn = false;
                    // Drops queued and current stitches; m_FragmentPos needs no reset because a
                    // null m_Fragment forces the next dequeue, which sets it to 0.
                    m_Fragments.Clear();
                    m_Fragment = null;
                    m_ProgressCounter = 0;
                    return StateReply(unit, TOptimaCmdId.ocnAckResetSRM, state);
                case TOptimaCmdId.ocnStartMainDrive:
                    m_DriveOn = true;
                    // Restarts the count for the stop after eight stitches and discards leftover
                    // time, so time from before the start is not sewn.
                    m_StitchesSinceStart = 0;
                    m_StitchTime = 0;
                    // The command id itself is echoed as the acknowledgement.
                    return StateReply(unit, TOptimaCmdId.ocnStartMainDrive, state);
                case TOptimaCmdId.ocnResetMainDrive:
                    // stopped with the start/stop button
                    m_DriveOn = false;
                    return StateReply(unit, TOptimaCmdId.ocnResetMainDrive, state | SRM_EXCEPTION_STOP_ABOUT_SSU_MASK);
                case TOptimaCmdId.ocnSetSRMColor:
                    // Only DataByte1 carries the colour; the reply echoes it with a zero second
                    // byte.
                    m_ColorIndex = hdr.DataByte1;
                    return Reply(unit, TOptimaCmdId.ocnAckSetSRMColor, (byte)m_ColorIndex, 0);
                case TOptimaCmdId.ocnGetSRMColor:
                    return Reply(unit, TOptimaCmdId.ocnSendSRMColor, (byte)m_ColorIndex, 0);
                case TOptimaCmdId.ocnSetSRMStitchNb:
                    // High byte first: 0x01, 0x2C gives 300.
                    m_StitchIndex = (uint)(hdr.DataByte1 * 256 + hdr.DataByte2);
                    return Reply(unit, TOptimaCmdId.ocnAckSetSRMStitchNb, (byte)(m_StitchIndex >> 8), (byte)m_StitchIndex);
                case TOptimaCmdId.ocnGetSRMStitch:
                    return Reply(unit, TOptimaCmdId.ocnSendSRMStitch, (byte)(m_StitchIndex >> 8), (byte)m_StitchIndex);
                case TOptimaCmdId.ocnMoveSRMHoopX:
                    // The Int16 cast makes values from 0x8000 upwards negative: 0xFF38 gives -200.
                    m_XYPos = new Coordinate((Int16)(hdr.DataByte1 * 256 + hdr.DataByte2), m_XYPos.Y);
                    return StateReply(unit, TOptimaCmdId.ocnAcqMoveSRMHoop, state);
                case TOptimaCmdId.ocnMoveSRMHoopY:
                    m_XYPos = new Coordinate(m_XYPos.X, (Int16)(hdr.DataByte1 * 256 + hdr.DataByte2));
                    return PositionYReply(TOptimaCmdId.ocnPositionYReached);
                case TOptimaCmdId.ocnMoveSRMHoop:
                    // Relative move; each data byte is signed, so 0xF6 moves by -10.
                    m_XYPos = m_XYPos + new Coordinate((sbyte)hdr.DataByte1, (sbyte)hdr.DataByte2);
                    return PositionYReply(TOptimaCmdId.ocnPositionYReached);
                case TOptimaCmdId.ocnGetHoopPosition:
                    // Only the Y position is reported.
                    return PositionYReply(TOptimaCmdId.ocnSendHoopPositionY);
                case TOptimaCmdId.ocnSetAbsolutPosition:
                    m_KorrX = hdr.DataByte1;
                    m_KorrY = hdr.DataByte2;
                    return Reply(unit, TOptimaCmdId.ocnAckSetAbsolutPosition, m_KorrX, m_KorrY);
                case TOptimaCmdId.ocnSetSRMKorrValues:
                    m_KorrX = hdr.DataByte1;
                    m_KorrY = hdr.DataByte2;
                    return Reply(unit, TOptimaCmdId.ocnAckSetSRMKorrValues, m_KorrX, m_KorrY);
                case TOptimaCmdId.ocnGetSRMKorrValues:
                    return Reply(unit, TOptimaCmdId.ocnSendSRMKorrValues, m_KorrX, m_KorrY);
                case TOptimaCmdId.ocnSendExpFragment:
                    // Only the colour and packet are remembered here; the stitches arrive through
                    // DemoSendExpFragment, and this header gets no answer.
                    m_NextColor = hdr.DataByte1;
                    m_NextPaket = hdr.DataByte2;
                    break;
                default:
                    break;
            }
            // no answer: a header that fails the checksum
            OptimaCmdHeader none = new OptimaCmdHeader();
            none.CmdChecksum = 0xff;
            return none;
        }

        /// <summary>
        /// Queues a copy of the first validElements stitches, tagged with the colour and packet
        /// from the last ocnSendExpFragment header, and clears m_Requested so a later stall may
        /// request again. Returns the transfer size in bytes: validElements times the marshalled
        /// size of ExpFragment plus one ExpFragmentChecksum.
        /// </summary>
        public int DemoSendExpFragment(ref ExpFragmentBuffer buffer, int validElements)
        {
            DemoFragment fragment = new DemoFragment();
            fragment.Stitches = new ExpFragment[validElements];
            Array.Copy(buffer.expFragment, fragment.Stitches, validElements);
            fragment.Color = m_NextColor;
            fragment.Paket = m_NextPaket;
            m_Fragments.Enqueue(fragment);
            m_Requested = false;
            return validElements * Marshal.SizeOf(typeof(ExpFragment)) + Marshal.SizeOf(typeof(ExpFragmentChecksum));
        }

        /// <summary>
        /// sews the stitches that the interval gives time for, while the frame is started and the main drive runs
        /// </summary>
        public void DriveDemoEngine(double intervalMs)
        {
            // While stopped, no time accumulates, so a pause is not made up with a burst of
            // stitches afterwards.
            if (!m_Started || !m_DriveOn)
            {
                return;
            }
            m_StitchTime += intervalMs;
            // One stitch costs ExpDesign.kTStitch * 1000 of the interval's unit; with 100 per
            // stitch, an interval of 250 sews two stitches and keeps 50. m_DriveOn is tested on
            // each pass so that FinishColor or the stop after eight stitches ends the loop.
            while (m_DriveOn && m_StitchTime >= ExpDesign.kTStitch * 1000)
            {
                if (m_Fragment == null || m_FragmentPos == m_Fragment.Stitches.Length)
                {
                    if (m_Fragments.Count == 0)
                    {
                        // The request names the current colour and the packet after the last one
                        // (0 if none was sewn yet); the byte wraps from 255 to 0.
                        if (!m_Requested)
                        {
                            byte paket = (byte)(m_Fragment == null ? 0 : m_Fragment.Paket + 1);
                            m_Requests.Enqueue(Reply((byte)TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnExpFragmentRequest,
                                                     (byte)m_ColorIndex, paket));
                            m_Requested = true;
                        }
                        // Time spent waiting for data is dropped, so the next fragment starts at
                        // the normal rate.
                        m_StitchTime = 0;
                        return;
                    }
                    // A full fragment followed by one of another colour ends its colour here,
                    // since the check after a short fragment never fires for it; the next fragment
                    // stays queued until the drive restarts.
                    if (m_Fragment != null && m_FragmentPos == OM1_FRAGMENT_SIZE && m_Fragments.Peek().Color != m_Fragment.Color)
                    {
                        // the full fragment was the colour's last one
                        FinishColor();
                        m_Fragment = null;
                        return;
                    }
                    m_Fragment = m_Fragments.Dequeue();
                    m_FragmentPos = 0;
                    // The fragment's colour overrides the current one and restarts the stitch
                    // count.
                    if (m_Fragment.Color != m_ColorIndex)
                    {
                        m_ColorIndex = m_Fragment.Color;
                        m_StitchIndex = 0;
                    }
                }
                // Pays for the stitch before it is sewn.
                m_StitchTime -= ExpDesign.kTStitch * 1000;
                ExpFragment stitch = m_Fragment.Stitches[m_FragmentPos++];
                // The EXP deltas are signed bytes in 1/10 mm.
                m_XYPos = m_XYPos + new Coordinate((sbyte)stitch.deltaX, (sbyte)stitch.deltaY);
                m_ProgressCounter++;
                m_StitchesSinceStart++;
                if ((stitch.code & 0x01) != 0)
                {
                    // colour change
                    m_ColorIndex++;
                    // The stitch that changes colour is counted as stitch 0 of the next colour
                    // index.
                    m_StitchIndex = 0;
                }
                else
                {
                    m_StitchIndex++;
                }
                // A fragment shorter than OM1_FRAGMENT_SIZE is the last of its colour, so the
                // colour ends on its last stitch.
                if (m_FragmentPos == m_Fragment.Stitches.Length && m_FragmentPos < OM1_FRAGMENT_SIZE)
                {
                    FinishColor();
                }
                else if ((m_ESState & SRM_EXCEPTION_STOP_AFTER_8_STITCHES_MASK) != 0 && (m_PCState & STOP_AFTER_8_STITCHES_DISABLED_MASK) == 0
                         && m_StitchesSinceStart == 8)
                {
                    // Stops after the eighth stitch since ocnStartMainDrive when the frame's flag
                    // is set and the PC has not disabled it; the stop is reported with the
                    // stop-reason bit that ESReport otherwise hides.
                    m_DriveOn = false;
                    m_Requests.Enqueue(StateReply((byte)TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnResetMainDrive,
                                                  ESReport | SRM_EXCEPTION_STOP_AFTER_8_STITCHES_MASK));
                }
            }
        }

        /// <summary>
        /// Stops the drive and queues ocnEmbroideryFinished; sewing resumes only after another
        /// ocnStartMainDrive.
        /// </summary>
        private void FinishColor()
        {
            m_DriveOn = false;
            m_Requests.Enqueue(StateReply((byte)TOptimaM1ComMember.ocmSRMA200, TOptimaCmdId.ocnEmbroideryFinished, ESReport));
        }

        /// <summary>
        /// Hands out queued headers in order; when none is waiting it returns false and leaves hdr
        /// unchanged.
        /// </summary>
        public bool GetNextRequest(ref OptimaCmdHeader hdr)
        {
            if (m_Requests.Count == 0)
            {
                return false;
            }
            hdr = m_Requests.Dequeue();
            return true;
        }
    }
}
