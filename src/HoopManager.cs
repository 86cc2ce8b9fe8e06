/*
 * Builds one list of hoops at start-up, tracks which of them the machine reports as attached, and
 * answers hoop queries and status requests as XML text. The constructor walks the hoop code range,
 * creating a MegaHoop for codes that map to a mega hoop section and a plain Hoop otherwise. It
 * keeps each hoop whose information loads, then appends the free-arm hoop. SetAttachedHoop records
 * the free-arm switch, and most lookups pass codes through HoopFreeArm.CheckForFreeArmCode with
 * that flag, so the same code can resolve to another hoop while the free arm is on.
 */
using System.IO;


namespace EcOnPc {
public class HoopManager
{
	private HoopCollection mHoopList;
	private HoopFreeArm mHoopFreeArm;
	private bool mFreeArm = false;
	private Hoop mAttachedHoop = null;
	private bool mHoopChanged = false;
	private bool mHoopAttached = false;

	public bool FreeArm
	{
		get { return mFreeArm; }
	}
	
	/// <summary>
	/// When nothing has been attached, this lazily falls back to the small hoop. The fallback does
	/// not set mHoopAttached, so NoHoopAtAll still reports true.
	/// </summary>
	public Hoop AttachedHoop
	{
		get {
			if (mAttachedHoop == null)
			{
				// use a default hoop
				mAttachedHoop = mHoopList.GetHoop(OptimaCommands.THoopCode.hcSmallHoop);
			}
			return mAttachedHoop;
		}
	}
	
	/// <summary>
	/// Read-and-clear flag: only the first read after a change returns true.
	/// </summary>
	public bool HoopChanged
	{
		get {
			bool hoopChanged = mHoopChanged;
			mHoopChanged = false;
			return hoopChanged;
		}
	}
	
	public bool NoHoopAtAll
	{
		get { return !mHoopAttached; }
	}

	public HoopManager()
	{
		string directoryPath = MainScreen.WorkingFolder.FullName;
		// load all hoops defined in OptimaCommands.THoopCode
		mHoopList = new HoopCollection();
		// Visits every integer from hcNoHoop up to but not including hcUndef, including values
		// with no enum name. A hoop joins the list only when LoadHoopInformation returns true.
		for (OptimaCommands.THoopCode hoopCode = OptimaCommands.THoopCode.hcNoHoop; hoopCode < OptimaCommands.THoopCode.hcUndef; hoopCode++)
		{
			Hoop hoop = null;
			if (MegaHoop.GetMegaHoopSection(hoopCode) == MegaHoop.Section.sNoSection)
			{
				hoop = new Hoop(hoopCode);
			}
			else
			{
				hoop = new MegaHoop(hoopCode);
			}
			if (hoop.LoadHoopInformation())
			{
				mHoopList.Add(hoop);
			}
		}
		// The free-arm hoop is added whether or not its information loaded.
		mHoopFreeArm = new HoopFreeArm();
		mHoopFreeArm.LoadHoopInformation();
		mHoopList.Add(mHoopFreeArm);
	}
	
	/// <summary>
	/// hcNoHoop returns early and leaves the previous hoop and mHoopAttached unchanged, although
	/// the free-arm flag has already been updated. Nothing here sets mHoopAttached back to false.
	/// </summary>
	public void SetAttachedHoop(OptimaCommands.THoopCode code, OptimaCommands.TFreiarmCode freiarm)
	{
		// freiarm
		mFreeArm = false;
		if (freiarm == OptimaCommands.TFreiarmCode.mcFreiarm)
		{
			mFreeArm = true;
			code = HoopFreeArm.CheckForFreeArmCode(mFreeArm, code);
		}
		
		// no code
		if (code == OptimaCommands.THoopCode.hcNoHoop)
		{
			return;
		}
		mHoopAttached = true;
			
		if (mAttachedHoop == null)
		{
			mAttachedHoop = mHoopList.GetHoop(code);
			mHoopChanged = true;
		}
		else if (mAttachedHoop.HoopCode != code && mHoopList.GetHoop(code) != null)
		{
			OptimaCommands.THoopCode oldHoopCode = mAttachedHoop.HoopCode;
			Coordinate backupPosition = mAttachedHoop.BackupPosition;
			// Carries the hoop's physical displacement into the new hoop's frame. Example: old
			// Center (0,0), CurrentPosition (100,50) and ChangePosition (500,0) give
			// centerPosition (-400,50). A new hoop with ChangePosition (500,0) and Center (0,800)
			// then gets CurrentPosition (100,-750).
			Coordinate centerPosition = mAttachedHoop.Center + mAttachedHoop.CurrentPosition - mAttachedHoop.ChangePosition;
			mAttachedHoop = mHoopList.GetHoop(code);
			mAttachedHoop.CurrentPosition = mAttachedHoop.ChangePosition + centerPosition - mAttachedHoop.Center;
			// Only a switch that involves a non-mega hoop raises the changed flag; moving between
			// two mega hoop sections does not.
			if (MegaHoop.GetMegaHoopSection(code) == MegaHoop.Section.sNoSection
				|| MegaHoop.GetMegaHoopSection(oldHoopCode) == MegaHoop.Section.sNoSection)
			{
				mHoopChanged = true;
			}
			// A mega hoop section inherits the BackupPosition of the hoop it replaces.
			if (MegaHoop.GetMegaHoopSection(code) != MegaHoop.Section.sNoSection)
			{
				mAttachedHoop.BackupPosition = backupPosition;
			}
		}
	}
	
	public string CreateHoopInformationInXml(string codeString)
	{
		// XmlConvert.ToInt32 throws on text that is not an integer, and the cast accepts any
		// integer, named or not.
		OptimaCommands.THoopCode code = (OptimaCommands.THoopCode) System.Xml.XmlConvert.ToInt32(codeString);
		code = HoopFreeArm.CheckForFreeArmCode(mFreeArm, code);
		string strResult = "<GetHoopInformation value= \"ERROR, file open failed" + code.ToString() + "\" />";
		Hoop hoop = mHoopList.GetHoop(code);
		if (hoop != null)
		{
			strResult = hoop.CreateHoopInformationInXml();
		}
		return strResult;
	}
	
	public string CreateHoopOutlineInXml(string codeString)
	{
		OptimaCommands.THoopCode code = (OptimaCommands.THoopCode) System.Xml.XmlConvert.ToInt32(codeString);
		// Unlike the information request, this lookup does not apply the free-arm mapping.
		string strResult = "<GetHoopOutline value=     \"ERROR, file open failed" + code.ToString() + "\" />";
		Hoop hoop = mHoopList.GetHoop(code);
		if (hoop != null)
		{
			strResult = hoop.CreateHoopOutlineInXml();
		}
		return strResult;
	}

	public Hoop GetHoop(string hoopCode)
	{
		OptimaCommands.THoopCode code = (OptimaCommands.THoopCode) System.Xml.XmlConvert.ToInt32(hoopCode);
		return GetHoop(code);
	}
	
	public Hoop GetHoop(OptimaCommands.THoopCode code)
	{
		code = HoopFreeArm.CheckForFreeArmCode(mFreeArm, code);
		return mHoopList.GetHoop(code);
	}
	
	public OptimaCommands.THoopCode GetHoopCodeOfAttachedHoop()
	{
		return HoopFreeArm.ReduceFreeArmCode(AttachedHoop.HoopCode);
	}
	
	public static string CreateHoopStatusInXml(OptimaCommands.THoopCode hoopCode, 
		Coordinate pos, bool hoopChangePossible,
		OptimaCommands.TTransporterState feedDogStatus, 
		OptimaCommands.TNeedlePosition needlePos,
		OptimaCommands.TFootState footStatus,
		ExpectedFootState expectedFootState)
	{
		StringWriter stringWriter = new StringWriter();
		// XML output setup
		System.Xml.XmlTextWriter xmlWriter = new System.Xml.XmlTextWriter(stringWriter);
		xmlWriter.Formatting = System.Xml.Formatting.Indented;

		// start with HoopPosition
		xmlWriter.WriteStartElement("CurrentHoopCode");
		// When efsDown is expected, the foot counts as wrong only if a hoop change is possible and
		// the foot is down. For any other expected state, it counts as wrong when the foot is up.
		bool footInWrongPosition = false;
		if (expectedFootState == ExpectedFootState.efsDown)
		{
			if (hoopChangePossible == true && footStatus == OptimaCommands.TFootState.fsDown)
			{
				footInWrongPosition = true;
			}
		}
		else
		{
			if (footStatus == OptimaCommands.TFootState.fsUp)
			{
				footInWrongPosition = true;
			}
		}
		
		int code = (int) hoopCode;
		xmlWriter.WriteAttributeString("hoopCode", code.ToString());
		xmlWriter.WriteAttributeString("name", hoopCode.ToString());
		xmlWriter.WriteAttributeString("xPos", pos.X.ToString());
		xmlWriter.WriteAttributeString("yPos", pos.Y.ToString());
		xmlWriter.WriteAttributeString("footInWrongPosition", footInWrongPosition.ToString());
		xmlWriter.WriteAttributeString("PresserFoot", footStatus.ToString());
		xmlWriter.WriteAttributeString("Needle", needlePos.ToString());
		xmlWriter.WriteAttributeString("FeedDog", feedDogStatus.ToString());
		
		xmlWriter.WriteEndElement();
		// The result is a single element with no XML declaration, because no document start is
		// written; the text is read before the writer is closed.
		string result = stringWriter.ToString();
		xmlWriter.Close();
		return result;
	}
	
	public static string CreateHoopPositionInXml(OptimaCommands.THoopCode hoopCode, 
		Coordinate pos, 
		bool properMove,
		EThreadAnimation threadAnimation)
	{
		StringWriter stringWriter = new StringWriter();
		// XML output setup
		System.Xml.XmlTextWriter xmlWriter = new System.Xml.XmlTextWriter(stringWriter);
		xmlWriter.Formatting = System.Xml.Formatting.Indented;

		// start with HoopPosition
		xmlWriter.WriteStartElement("HoopPosition");
		int code = (int) hoopCode;
		xmlWriter.WriteAttributeString("properMove", properMove.ToString());
		xmlWriter.WriteAttributeString("hoopCode", code.ToString());
		xmlWriter.WriteAttributeString("name", hoopCode.ToString());
		xmlWriter.WriteAttributeString("xPos", pos.X.ToString());
		xmlWriter.WriteAttributeString("yPos", pos.Y.ToString());
		xmlWriter.WriteAttributeString("ThreadAnimation", threadAnimation.ToString());
		xmlWriter.WriteEndElement();
		string result = stringWriter.ToString();
		xmlWriter.Close();
		return result;
	}
}
}
