namespace EcOnPc {
using System;
using System.Windows.Forms;


/// <summary>
/// Values and layouts here are used as raw numbers and bytes, so renumbering an entry changes what
/// is sent or decoded.
/// </summary>
public class OptimaCommands
{
	public enum TTransporterState: int
	{
		tsDown = 0, // Transporter is switched off
		tsUp = 1    // Transporter is switched on
	}

	public enum TFootState : int
	{
		fsDown = 0,   // Foot is down  (no reaction by Optima)
		fsUp = 1      // Foot is up -> PC must wait
	}

	public enum TNeedlePosition : int
	{
		npImStoff = 0,  // needle is in the material, PC must wait
		npFrei = 1      // needle is free
	}

	public enum TMode : int
	{
		modeNaehen = 0,    // Sew machine mode
		modeSticken = 1    // Embroidery machine mode
	}

	public enum TSsuState : int
	{
		ssReleased = 0,	// Start/Stop Button is released (only in ModeSticken) 
		ssPressed = 1	// Start/Stop Button is pressed
	}
	public enum T8StitchStop : int
	{
		ss8StitchStopDisabled = 0,	// Normal Run ( Stop After 8 Stitches is disabled )
		ss8StitchStop = 1,		// Stop After 8 Stitches is enabled
		ssUndef = 2
	}
	// 8-Stitch Problem
	// changes here must be copied to Sew3_0.pas 
	public enum TPcExceptionType : int
	{
		exFeedDogDown = 0,		// Feed Dog is switched down                             -> Notify PC              only in mode 8StitchEnabled
		exFeedDogUp = 1,		// Feed Dog is switched up                               -> Notify PC
		exPressureFootDown = 2,	// Non-sewing foot is down                               -> Only Notify PC
		exPressureFootUp = 3,	// Non-sewing foot is up                                 -> Start/Stop-Button must be pressed
		exPressureFootInWrongPosition = 4,	// Non-sewing foot is down during Stop       -> Only Notify PC
		exNeedleDown = 5,		// Needle is in the material                             -> Notify PC              only in mode ModSticken
		exNeedleUp = 6,			// Needle is out of material                             -> Notify PC              only in mode ModSticken
		exEmbroideryProgress = 7,// Embroidery is started                                 -> Notify PC              only in mode ModSticken
		exUpperthreadOK = 8,	// Upper thread is present                               -> Notify PC
		exUpperthreadLost = 9,	// Upper thread is missing                               -> Notify PC
		exFreeArmFlagChanged = 10,// state of the freiarm switch has changed
		exMotorOK = 11,		// Mainmotor is correctly connected                      -> Notify PC
		exMotorBad = 12,		// Mainmotor is not yet/anymore connected                -> Notify PC
		exStopAfter8Stitches = 13,// Stop After 8 Stitches                                 -> Notify PC              only in mode 8StitchEnabled
		exSSContinue = 14,		// Embroidery may go on                                  -> Stop Message is released
		exSSPause = 15,		// Embroidery must be stopped                            -> Notify PC
		exSSPauseAutoContinue = 16,	// latest Start-Value is reached                     -> Notify optima that null-repeat  value can be entered
		exSSButtonPressed = 17,	// stop button is pressed when no error/exceptions are present
		exSSSectionChange = 18,	// Stop because of a move to a new mega hoop section     -> Notify PC   
		exComFailed = 19      // Com-Error                                             Software-Exception
	}

	public enum TThreadAnimation : int
	{
		taStateOff = 0,   // no animation
		taStateUpper = 1, // Uppper Thread sewing
		taStateLower = 2, // lower Thread sewing
		taStateBoth = 3,  // Upper and lower Thread sewing
		taNoCode = 4      // do not change thread animation
	}


	/// <summary>
	/// HoopManager loops from hcNoHoop up to, but not including, hcUndef, so hcUndef must stay the
	/// largest value. All real codes fit in the four bits of HOOP_MASK; hcUndef (16) does not.
	/// </summary>
	public enum THoopCode : int
	{
		hcNoHoop = 0,
		hcMiddleHoop = 5,
		hcMegaHoopLower = 7,
		hcMegaHoopMiddle = 9,
		hcMegaHoopUpper = 11,
		hcSmallHoop = 13,
		hcLargeHoop = 15,
		hcUndef = 16
	}



	public enum TUpperThreadState : int
	{
		utsOK = 0,        // UpperThread OK
		utsMissing = 1    // UpperThread missing
	}

	public enum TEmbroideryRunning : int
	{
		erStand = 0,	// embroidery is not running, edit mode
		erRun = 1     // embroidery is running
	}

	public enum TMoveCode : int
	{
		mcMove = 0,   // other move is started // Remark: mcMiddle is not an animation step.
		mcFinished = 1 // Move finished
	}

	public enum TStartStop : int
	{
		ssStart = 0,   // Start (Enter) embroidery
		ssStop = 1     // Stop embroidery
	}
	
	public enum TCalibrationState : int
	{
		// do not Change Values : Is the same acro PC Boot and PC --
		// See also OptimaBmp.Hpp
		pcUncal = 0,
		pcYCal = 1,
		pcXCal = 2,
		pcCalibrated = 3
	}

	public enum TSingleColor : int
	{
		scMultiColor = 0,
		scSingleColor = 1
	}

	public enum TErrorState : int
	{
		esOK = 0,
		esFailed = 1
	}

	public enum TFreiarmCode : int
	{
		mcNormal = 0, // no Freiarm
		mcFreiarm = 1 // Freiarm
	}

	public enum TNoThreadSewing :int
	{
		ntsNo = 0,		// NoThreadSewing is disabled
		ntsAllowed = 1,	// NoThreadSewing is enabled
		ntsUndef = 2	// Not Supported in the Optima
	}
	public struct OptimaCmdHeader
	{
		public byte ReceiverId;
		public byte CmdId;
		public byte SenderId;
		public byte DataByte1;
		public byte DataByte2;
		public byte CmdChecksum;
	}

	public struct OptimaSpeedHeader
	{
		public byte SpeedId;
		public byte Speed;
		public byte CmdChecksum;
	}

	/// <summary>
	/// Single-bit masks, tested with a bitwise AND. The values 16 to 128 appear again in the hoop
	/// group below, so a mask only has meaning against the status value of its own group.
	/// </summary>
	public const ulong TRANSPORTER_MASK = 1;
	public const ulong FOOT_MASK = 2;
	public const ulong EMBROIDERY_RUNNING_MASK = 8;
	public const ulong UPPERTHREAD_MASK = 16;
	public const ulong MOTOR_MASK = 32;
	public const ulong SSU_MASK = 64;
	public const ulong MODE_MASK = 128;

	/// <summary>
	/// Seven-bit field in bits 9 to 15. Masking and then dividing by NM_EXCEPTION_DIV (2^9) shifts
	/// it down to 0 to 127. Example: 0x1A00 gives 13.
	/// </summary>
	public const ulong NM_EXCEPTION_MASK = 65024;
	public const ulong NM_EXCEPTION_DIV = 512;

	public const ulong HOOP_MASK = 15;
	public const ulong XSENSOR_MASK = 16;
	public const ulong YSENSOR_MASK = 32;
	public const ulong MOVING_MASK = 64;
	public const ulong FREIARM_MASK = 128;



	public const int hoopChangePositionY_Aurora = 0x429;	// aurora hoop change Position		
	public const int hoopChangePositionX = 500;		// Mittelstellung
	public const int parkPositionXabsolute = 0;
	public const int parkPositionYabsolute = 2550;
	public const ulong CALIBRATION_MASK = 256;

	public const ulong SRM_EXCEPTION_STOP_ABOUT_SECTION_CHANGE = 1024;
	public const ulong SRM_EXCEPTION_STOP_ABOUT_SSU_MASK = 2048;
	public const ulong SRM_EXCEPTION_STOP_ABOUT_MISSING_THREAD_MASK = 4096;
	public const ulong SRM_EXCEPTION_STOP_AFTER_8_STITCHES_MASK = 8192;
	public const ulong SRM_EXCEPTION_SSU_BUTTON_ACTIV_MASK = 16384;
	
	public const ulong EFC_MASK = 32768;

	/// <summary>
	/// These reuse the values 1, 2, 4 and 64 from the groups above, so they must be applied to
	/// their own status value.
	/// </summary>
	public const ulong NO_THREAD_SEWING_DISABLED_MASK = 1;
	public const ulong STOP_AFTER_8_STITCHES_DISABLED_MASK = 2;
	public const ulong SINGLE_COLOR_MASK = 4;
	public const ulong START_STOP_MASK = 64;

	public struct ExpFragment
	{
		public byte deltaX;
		public byte deltaY;
		public byte RPM;
		public byte code;
	}

	/// <summary>
	/// Every ExpFragmentBuffer allocates all 2000 entries up front. At four bytes per fragment that
	/// is 8000 bytes of stitch data, plus four checksum bytes.
	/// </summary>
	public const int OM1_FRAGMENT_SIZE = 2000;

	public struct ExpFragmentChecksum
	{
		public byte ChecksumHest;
		public byte ChecksumH;
		public byte ChecksumL;
		public byte ChecksumLest;
	}

	public class ExpFragmentBuffer
	{
		public ExpFragment[] expFragment = new OptimaCommands.ExpFragment[OM1_FRAGMENT_SIZE];
		public ExpFragmentChecksum expFragmentChecksum;
	}

	// This struct is used by the DLL to send stitches to Optima
	public struct ExpPcFragment
	{
		/// <summary>
		/// Fields are int-sized, unlike the byte fields of ExpFragment, which hold only 0 to 255.
		/// </summary>
		public int deltaX;
		public int deltaY;
		public int code;
		public int idxToSource;
		public int index;
	}
}


}
