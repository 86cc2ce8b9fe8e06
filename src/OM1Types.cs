/*
 * Enumerations of the OM1 protocol: the ids of the bus members, the command ids as single bytes,
 * and the status values for connection, firmware download and the VCP driver.
 */
namespace EcOnPc
{
    /// <summary>
    /// The units on the OM1 bus; the PC itself is 0x2a.
    /// </summary>
    public enum TOptimaM1ComMember : byte
    {
        /// <summary>
        /// ReceiverBuffer accepts 0x28 to 0x2a as the first byte of a header; 0x2a, the PC, has no
        /// member here.
        /// </summary>
        ocmSRMA200 = 0x28,  // embroidery frame
        ocmOptimaM1 = 0x29  // sewing machine
    }

    /// <summary>
    /// Command ids of the OM1 protocol (0 means: no echo expected).
    /// </summary>
    public enum TOptimaCmdId : byte
    {
        /// <summary>
        /// An answer id is mostly its request plus one, e.g. ocnGetVersion 0x03 and ocnSendVersion
        /// 0x04; ocnSetSRMKorrValues 0x31 is answered by 0x33 because ocnExpLengthRequest takes
        /// 0x32.
        /// </summary>
        ocnGetDeviceState = 0x01,
        ocnSendDeviceState = 0x02,
        ocnGetVersion = 0x03,
        ocnSendVersion = 0x04,
        ocnSetNMtoOM1Mode = 0x05,
        ocnAckNMtoOM1Mode = 0x06,
        ocnClrNMtoOM1Mode = 0x07,
        ocnAckClrNMtoOM1Mode = 0x08,
        ocnNMTransmitOff = 0x09,
        ocnAckNMTransmitOff = 0x0a,
        ocnNMTransmitOn = 0x0b,
        ocnAckNMTransmitOn = 0x0c,
        ocnResetNM = 0x0d,
        ocnAckResetNM = 0x0e,
        ocnStopNM = 0x0f,
        ocnNMException = 0x10,
        ocnSetSRMtoOM1Mode = 0x11,
        ocnAckSRMtoOM1Mode = 0x12,
        ocnClrSRMtoOM1Mode = 0x13,
        ocnAckClrSRMtoOM1Mode = 0x14,
        ocnStartSRM = 0x15,
        ocnAckStartSRM = 0x16,
        ocnStopSRM = 0x17,
        ocnAckStopSRM = 0x18,
        ocnResetSRM = 0x19,
        ocnAckResetSRM = 0x1a,
        ocnSRMCalibrate = 0x1b,
        ocnSRMVerifyHoop = 0x1c,
        ocnSRMException = 0x1d,
        ocnSetSRMColor = 0x1e,
        ocnAckSetSRMColor = 0x1f,
        ocnGetSRMColor = 0x20,
        ocnSendSRMColor = 0x21,
        ocnSetSRMStitchNb = 0x22,
        ocnAckSetSRMStitchNb = 0x23,
        ocnGetSRMStitch = 0x24,
        ocnSendSRMStitch = 0x25,
        ocnMoveSRMHoop = 0x26,
        ocnMoveSRMHoopX = 0x27,
        ocnMoveSRMHoopY = 0x28,
        ocnAcqMoveSRMHoop = 0x29,
        ocnPositionXReached = 0x2a,
        ocnPositionYReached = 0x2b,
        ocnGetHoopPosition = 0x2c,
        ocnSendHoopPositionX = 0x2d,
        ocnSendHoopPositionY = 0x2e,
        ocnSetAbsolutPosition = 0x2f,
        ocnAckSetAbsolutPosition = 0x30,
        ocnSetSRMKorrValues = 0x31,
        /// <summary>
        /// Sent by the frame to the PC with the stitch progress in its data bytes, high byte first.
        /// </summary>
        ocnExpLengthRequest = 0x32,
        ocnAckSetSRMKorrValues = 0x33,
        ocnGetSRMKorrValues = 0x34,
        ocnSendSRMKorrValues = 0x35,
        ocnSendExpColorInfo = 0x36,
        ocnSendExpLength = 0x37,
        ocnSendExpFragment = 0x38,
        ocnEmbroideryFinished = 0x39,
        /// <summary>
        /// DemoEngine answers ocnStartMainDrive with the same id.
        /// </summary>
        ocnStartMainDrive = 0x49,
        ocnResetMainDrive = 0x4a,
        ocnSetMainDriveBrake = 0x4c,
        ocnReleaseMainDriveBrake = 0x4d,
        /// <summary>
        /// Sent unasked by the frame for the next stitch fragment; its data bytes are the colour
        /// and the packet number.
        /// </summary>
        ocnExpFragmentRequest = 0x6b,
        ocnPcException = 0x73
    }

    public enum TPcExceptionParameter
    {
        props_0 = 0,
        props_1 = 1,
        props_2 = 2,
        props_3 = 3
    }

    public enum TConnectionStatus
    {
        NotConnected,
        /// <summary>
        /// Set after a successful firmware download.
        /// </summary>
        FirmDownDone
    }

    public enum TFirmDownStatus
    {
        fdNoError = 0,
        fdRunning,
        fdFinished,
        fdFailed,
        fdNotConnected
    }

    public enum TVcpStatus
    {
        vsNotInstalled,
        vsNoVcp,
        /// <summary>
        /// Only this status leads to a real connection; the others run the demo machine.
        /// </summary>
        vsVcp
    }
}
