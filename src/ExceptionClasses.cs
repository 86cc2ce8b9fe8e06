/*
 * Defines application exceptions that the program throws as signals, not only as errors.
 * HoopSectionChangeException comes in two forms: one names the hoop code that a section change
 * must move to, and the other reports that a change has finished and whether the hoop really
 * moved. The other three carry only a message.
 */
namespace EcOnPc
{
using System;

//---------- HoopSectionChangeException ----------------
[Serializable()]
public class HoopSectionChangeException:System.ApplicationException
{
	/// <summary>
	/// Static, so one value is shared by all instances; nothing in this class reads or changes it.
	/// </summary>
	private static bool resetMainDriveForHoopSectionChange = false;
	private bool realHoopMoveDone = false;
	private bool hoopSectionChangeDone = false;
	
	public static bool ResetMainDriveForHoopSectionChange
	{
		get { return resetMainDriveForHoopSectionChange; }
		set { resetMainDriveForHoopSectionChange = value; }
	}

	public bool RealHoopMoveDone
	{
		get { return realHoopMoveDone; }
	}
	
	public bool HoopSectionChangeDone
	{
		get { return hoopSectionChangeDone; }
	}
	
	private OptimaCommands.THoopCode hoopCode = OptimaCommands.THoopCode.hcUndef;
	
	public OptimaCommands.THoopCode HoopCode
	{
		get { return hoopCode; }
	}
	
	public HoopSectionChangeException(OptimaCommands.THoopCode hoopCode)
		:base("Hoop Section Must Changed")
	{
		this.hoopCode = hoopCode;
	}

	/// <summary>
	/// This is the finished form, and HoopCode stays hcUndef; the first constructor leaves both
	/// flags false.
	/// </summary>
	public HoopSectionChangeException(bool realHoopMoveDone)
		:base("Hoop Section Change Done")
	{
		hoopSectionChangeDone = true;
		this.realHoopMoveDone = realHoopMoveDone;
	}
	
}

[Serializable()]
public class FirmwareDownloadException:System.ApplicationException
{
	public FirmwareDownloadException(String message)
		:base(message)
	{}

}

[Serializable()]
public class ExitAfterRegisterException:System.ApplicationException
{
	public ExitAfterRegisterException(String message)
		:base(message)
	{}

}

[Serializable()]
public class EmptyAccessException:System.ApplicationException
{
	public EmptyAccessException(String message)
		:base(message)
	{}

}



}
