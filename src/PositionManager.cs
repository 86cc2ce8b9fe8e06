/*
 * Drives the section changes of a mega hoop through static state shared by the whole program,
 * signalling each step by throwing HoopSectionChangeException for callers to catch. While
 * embroidering, PrepareNextMegaHoopSectionChangeWhileEmbroidering looks ahead through the stitches
 * to pick the next section and the point of change. EvaluateMegaHoopSectionChange starts a change,
 * and ProcessMegaHoopSectionChange rereads the hoop code, calibrating after several reads, until
 * the attached hoop matches; it then moves the hoop. The constructor must run first, since it
 * stores the MainScreen that the static methods use.
 */
namespace EcOnPc
{
using System;

public class PositionManager
{
	/// <summary>
	/// Change cycle: idle, then running when a change is requested, then proceed once the hoop has
	/// moved. It becomes embroidering after ProceedAfterMegaHoopSectionChange is read, and idle
	/// again after EmbroideringAfterHoopSectionChange is read or a change is cancelled.
	/// </summary>
	private enum PositionManagerStatus
	{
		pmsIdle = 0,
		pmsHoopSectionChangeRunning = 1,
		pmsProceedAfterMegaHoopSectionChange = 2,
		pmsEmbroideringAfterHoopSectionChange = 3
	}
	private static uint mStartColorIndex;
	private static uint mStartStitchIndex;
		
	private static PositionManagerStatus positionManagerStatus = PositionManagerStatus.pmsIdle;
	/// <summary>
	/// Last stitch offset found at the section border. It is subtracted from mTargetCoordinate to
	/// get the point the hoop moves to, and cleared after each move.
	/// </summary>
	private static Coordinate mOffsetAfterHoopSectionChange = new Coordinate();
	private static Coordinate mTargetCoordinate = new Coordinate();
	private static Coordinate designOffsetFromHoopCenter;
	private static MainScreen mMainScreen;
	private const int loadCounterMax = 4;
	private static int loadCurrentHoopCodeCounter = 0;
	/// <summary>
	/// Holds the hoop code after each successful read within one change. Slots 1 to
	/// loadCounterMax-1 are filled as the counter rises.
	/// </summary>
	private static OptimaCommands.THoopCode[] hoopCodeHistory = new OptimaCommands.THoopCode[loadCounterMax];
	
	private static Coordinate positionBeforeRelocation;
	private static OptimaCommands.THoopCode hoopCodeBeforeRelocation;
	/// <summary>
	/// hcUndef means no section is forced; a mega hoop section code here overrides the section
	/// computed from the coordinate.
	/// </summary>
	private static OptimaCommands.THoopCode nextHoopCode;
	
	
	public static uint StartColorIndex
	{
		get { return mStartColorIndex; }
	}
	
	public static uint StartStitchIndex
	{
		get { return mStartStitchIndex; }
	}
	
	public static Coordinate DesignOffsetFromHoopCenter
	{
		get { return designOffsetFromHoopCenter; }
		set { designOffsetFromHoopCenter = value; }
	}
	
	public static bool MegaHoopSectionChangeIsRunning
	{
		get { return positionManagerStatus == PositionManagerStatus.pmsHoopSectionChangeRunning; }
	}
	
	public static bool MegaHoopSectionChangeIsIdle
	{
		get { return positionManagerStatus == PositionManagerStatus.pmsIdle; }
	}
	
	/// <summary>
	/// Reading this in the proceed state returns true and moves the status on to embroidering, so
	/// it answers true only once per change.
	/// </summary>
	public static bool ProceedAfterMegaHoopSectionChange
	{
		get {
			if (positionManagerStatus == PositionManagerStatus.pmsProceedAfterMegaHoopSectionChange)
			{
				positionManagerStatus = PositionManagerStatus.pmsEmbroideringAfterHoopSectionChange;
				return true;
			}
			return false;
		}
	}
	
	/// <summary>
	/// Reading ProceedAfterMegaHoopSectionChange first can advance a proceed status to
	/// embroidering, so a single read from proceed also returns true and ends at idle. The first
	/// read's own result is discarded.
	/// </summary>
	public static bool EmbroideringAfterHoopSectionChange
	{
		get {
			// init retVal
			bool retVal = ProceedAfterMegaHoopSectionChange;
			// override status
			retVal = false;
			if (positionManagerStatus == PositionManagerStatus.pmsEmbroideringAfterHoopSectionChange)
			{
				positionManagerStatus = PositionManagerStatus.pmsIdle;
				retVal = true;
			}
			return retVal;
		}
	}
	
	/// <summary>
	/// Gives 800 per section step, signed by enum order, and 0 when either code is not a section.
	/// Example: if the current section's enum value is one above the next one's, the result is 800.
	/// </summary>
	public static int GetHoopSectionOffset(OptimaCommands.THoopCode currentCode, 
		OptimaCommands.THoopCode nextCode)
	{
		MegaHoop.Section currentSection = MegaHoop.GetMegaHoopSection(currentCode);
		if (currentSection == MegaHoop.Section.sNoSection)
		{
			return 0;
		}
		MegaHoop.Section nextSection = MegaHoop.GetMegaHoopSection(nextCode);
		if (nextSection == MegaHoop.Section.sNoSection)
		{
			return 0;
		}
		
		return 800 * (currentSection - nextSection);
	}
	
	public static Coordinate PositionBeforeRelocation
	{
		get { return positionBeforeRelocation; }
		set { positionBeforeRelocation = value; }
	}
	
	public static OptimaCommands.THoopCode HoopCodeBeforeRelocation
	{
		get { return hoopCodeBeforeRelocation; }
		set { hoopCodeBeforeRelocation = value; }
	}

	/// <summary>
	/// Steps nextHoopCode one section on in the cycle lower, middle, upper, lower. Any other value,
	/// including hcUndef after InitMegaHoopSectionChange, gives the middle section.
	/// </summary>
	public static OptimaCommands.THoopCode GetValidMegaHoopCode()
	{
		switch (nextHoopCode)
		{
			case OptimaCommands.THoopCode.hcMegaHoopLower:
				return OptimaCommands.THoopCode.hcMegaHoopMiddle;
			case OptimaCommands.THoopCode.hcMegaHoopMiddle:
				return OptimaCommands.THoopCode.hcMegaHoopUpper;
			case OptimaCommands.THoopCode.hcMegaHoopUpper:
				return OptimaCommands.THoopCode.hcMegaHoopLower;
		}
		return OptimaCommands.THoopCode.hcMegaHoopMiddle;
	}
	
	public PositionManager(MainScreen mainScreen)
	{
		mMainScreen = mainScreen;
	}
	
	public static void SetStartStitch(uint colorIndex, uint stitchIndex)
	{
		mStartColorIndex = colorIndex;
		mStartStitchIndex = stitchIndex;
	}

	/// <summary>
	/// Non-mega hoops never trigger a change. If the wanted section differs from the attached hoop,
	/// the target is stored and the status is set to running before the exception carrying the new
	/// code is thrown.
	/// </summary>
	public static void EvaluateMegaHoopSectionChange(Hoop currentHoop, Coordinate coordinate)
	{
		MegaHoop currentMegaHoop = currentHoop as MegaHoop;
		if (currentMegaHoop != null)
		{
			OptimaCommands.THoopCode validHoopCode = currentMegaHoop.EvaluateMegaHoopCode(coordinate);
			if (MegaHoop.GetMegaHoopSection(nextHoopCode) != MegaHoop.Section.sNoSection)
			{
				// set nextHoopCode that we forced with manual hoop relocation
				validHoopCode = nextHoopCode;
			}
			if (currentHoop.HoopCode != validHoopCode)
			{
				mTargetCoordinate.SetCoordinate(coordinate);
				positionManagerStatus = PositionManagerStatus.pmsHoopSectionChangeRunning;
				throw new HoopSectionChangeException(validHoopCode);
			}
			
		}
	}
	
	/// <summary>
	/// Never returns normally; nextHoopCode and the target must be set before this is called.
	/// </summary>
	public static void StartNextMegaHoopSectionChange()
	{
		positionManagerStatus = PositionManagerStatus.pmsHoopSectionChangeRunning;
		throw new HoopSectionChangeException(nextHoopCode);
	}
	
	/// <summary>
	/// In the mega hoop branch this does not return, because StartNextMegaHoopSectionChange throws.
	/// A direct move happens only when the earlier hoop was not a mega section or is still
	/// attached.
	/// </summary>
	public static bool SetHoopBackFromRelocation(OptimaCommands.THoopCode currentHoopCode)
	{
		bool retVal = false;
		if (MegaHoop.GetMegaHoopSection(HoopCodeBeforeRelocation) == MegaHoop.Section.sNoSection
			|| currentHoopCode == HoopCodeBeforeRelocation)
		{
			retVal = mMainScreen.SetHoopPosition(PositionBeforeRelocation.X, PositionBeforeRelocation.Y, false);
		}
		else
		{
			nextHoopCode = HoopCodeBeforeRelocation;
			mTargetCoordinate.SetCoordinate(PositionBeforeRelocation);
			StartNextMegaHoopSectionChange();
		}
		return retVal;
	}
	
	public static void EvaluateMegaHoopSectionChange()
	{
		if (MegaHoopSectionChangeIsRunning == false)
		{
			return;
		}
		EvaluateMegaHoopSectionChange(mMainScreen.HoopManager.AttachedHoop, mTargetCoordinate);
	}
	
	/// <summary>
	/// Clears the read counter, status, target, offset and forced section before a new change
	/// cycle.
	/// </summary>
	public static void InitMegaHoopSectionChange()
	{
		loadCurrentHoopCodeCounter  = 0;
		positionManagerStatus = PositionManagerStatus.pmsIdle;
		mTargetCoordinate.SetCoordinate(0, 0);
		mOffsetAfterHoopSectionChange.SetCoordinate(0, 0);
		nextHoopCode = OptimaCommands.THoopCode.hcUndef;
	}
	
	/// <summary>
	/// Every call made while a change is running ends by throwing HoopSectionChangeException.
	/// Cancelling only returns the status to idle and reports no real move.
	/// </summary>
	public static void ProcessMegaHoopSectionChange(bool cancelProcess)
	{
		if (MegaHoopSectionChangeIsRunning == false)
		{
			return;
		}
		bool realMoveDone = false;
		if (cancelProcess)
		{
			positionManagerStatus = PositionManagerStatus.pmsIdle;
		}
		else
		{
			// The counter rises only on a successful read. After three such reads, the next call
			// calibrates the machine, restarts the counter and logs the codes seen as an error.
			if (loadCurrentHoopCodeCounter < (loadCounterMax-1))
			{
				if (mMainScreen.LoadCurrentHoopCode())
				{
					loadCurrentHoopCodeCounter++;
					hoopCodeHistory[loadCurrentHoopCodeCounter] = mMainScreen.HoopManager.AttachedHoop.HoopCode;
				}
			}
			else
			{
				mMainScreen.PerformCalibration();
				hoopCodeHistory[loadCurrentHoopCodeCounter] = mMainScreen.HoopManager.AttachedHoop.HoopCode;
				loadCurrentHoopCodeCounter = 0;
				string text = "PerformCalibration: " + hoopCodeHistory[0].ToString() + " "
					+ hoopCodeHistory[1].ToString() + " "
					+ hoopCodeHistory[2].ToString();
					
				mMainScreen.m_Logger.WriteError(text, (int) mMainScreen.HoopManager.AttachedHoop.HoopCode);
			}
			
			if (nextHoopCode == mMainScreen.HoopManager.AttachedHoop.HoopCode)
			{
				loadCurrentHoopCodeCounter = 0;
			}
			// Throws again, leaving the status running, while the attached hoop still differs from
			// the wanted section; the move below happens only once they match.
			EvaluateMegaHoopSectionChange(mMainScreen.HoopManager.AttachedHoop, mTargetCoordinate);
			// Target minus the last offset is the last stitch end still inside the old section.
			Coordinate goal = mTargetCoordinate - mOffsetAfterHoopSectionChange;
			mOffsetAfterHoopSectionChange.SetCoordinate(0, 0);
			nextHoopCode = OptimaCommands.THoopCode.hcUndef;
			realMoveDone = mMainScreen.SetHoopPosition(goal.X, goal.Y, false);
			positionManagerStatus = PositionManagerStatus.pmsProceedAfterMegaHoopSectionChange;
		}
		throw new HoopSectionChangeException(realMoveDone);
	}
	
	/// <summary>
	/// For a non-mega hoop, returns the current code unchanged. Otherwise it replays the stitches
	/// twice from the current one, tries the table entries one and then two steps on, and keeps the
	/// section that takes the most stitches after the border.
	/// </summary>
	public static OptimaCommands.THoopCode PrepareNextMegaHoopSectionChangeWhileEmbroidering(ExpDesign expDesign, Hoop currentHoop)
	{
		MegaHoop megaHoop = currentHoop as MegaHoop;
		if (megaHoop == null)
		{
			return currentHoop.HoopCode;
		}

		int designColorIndex = 0;
		int entryInColorIndex = 1;
		nextHoopCode = currentHoop.HoopCode;

		// Indexed by the current section's enum value plus zaehler. After sLower it repeats sUpper
		// and sMiddle, so stepping on wraps around the cycle.
		MegaHoop.Section[] nextSection = 
		{
			MegaHoop.Section.sNoSection, 
			MegaHoop.Section.sUpper,
			MegaHoop.Section.sMiddle,
			MegaHoop.Section.sLower,
			MegaHoop.Section.sUpper,
			MegaHoop.Section.sMiddle
		};
		bool outsideDesign = true;
		int counter = 0;
		for (int zaehler = 1; zaehler <= 2 ; zaehler++)
		{
			MegaHoop.Section tmpSection = MegaHoop.GetMegaHoopSection(currentHoop.HoopCode);

			Coordinate stitchEnd = new Coordinate(designOffsetFromHoopCenter);
			expDesign.CalculatePositionOfCurrentStitch(stitchEnd, false);
			int localColorIndex = 0;
			int localEntryInColorIndex = 0;
			Coordinate offset = new Coordinate(0, 0);
			// Walks stitch offsets until a stitch end leaves the current section. If the design
			// runs out first, outsideDesign is cleared and no change is planned.
			while (megaHoop.IsPointInsideSection(tmpSection, stitchEnd) == true &&
				outsideDesign == true)
			{
				if (expDesign.GetNextStitchOffset(ref localColorIndex, ref localEntryInColorIndex, offset) == false)
				{
					outsideDesign = false;
					break;
				}
				stitchEnd.Add(offset);
			}
			
			if (outsideDesign == false)
			{
				break;
			}
			
			designColorIndex = localColorIndex;
			entryInColorIndex = localEntryInColorIndex;

			// The first stitch end outside the section becomes the target, and its offset is kept
			// so the move can stop one stitch earlier.
			mTargetCoordinate.SetCoordinate(stitchEnd);
			mOffsetAfterHoopSectionChange.SetCoordinate(offset);
			
			tmpSection = nextSection[(int) tmpSection + zaehler];
			int stitchCounterOfNewSection = 0;
			while (megaHoop.IsPointInsideSection(tmpSection, stitchEnd) == true)
			{
				if (expDesign.GetNextStitchOffset(ref localColorIndex, ref localEntryInColorIndex, offset) == false)
				{
					break;
				}
				stitchCounterOfNewSection++;
				stitchEnd.Add(offset);
			}
			
			// Example: 12 stitches in the first candidate and 12 in the second keep the first
			// unless the second is the middle section. A candidate with 0 stitches is chosen only
			// if it is the middle section.
			if (stitchCounterOfNewSection > counter)
			{
				counter = stitchCounterOfNewSection;
				nextHoopCode = MegaHoop.GetMegaHoopCode(tmpSection);
			}
			else
			{
				if (stitchCounterOfNewSection == counter)
				{
					if (tmpSection == MegaHoop.Section.sMiddle)
					{
						nextHoopCode = MegaHoop.GetMegaHoopCode(tmpSection);
					}
				}
			}
			
		}

		// The border stitch is marked in its colour layer only when the section actually changes.
		if (nextHoopCode != currentHoop.HoopCode)
		{
			expDesign.ExpColorLayerList[designColorIndex].SetCodeForHoopSectionChange(entryInColorIndex);
		}
		return nextHoopCode;
	}
	
	/// <summary>
	/// Builds attribute text, not a whole element, for the attached section and the planned next
	/// one. For a hoop that is not a MegaHoop the cast gives null, the access throws, and an empty
	/// string is returned.
	/// </summary>
	public static string GetMegaHoopChangeAttributes(Hoop currentHoop, 
		OptimaCommands.THoopCode nextCode,
		uint colorIndex,
		uint stitchIndex,
		OptimaCommands.TTransporterState feedDogStatus, 
		OptimaCommands.TNeedlePosition needlePos,
		OptimaCommands.TFootState footStatus,
		bool continueWithEmbroidering)
	{
		MegaHoop megaHoop = currentHoop as MegaHoop;
		bool footInWrongPosition = false;
		// A lowered foot counts as wrong by default. When embroidering continues the rule flips,
		// so only a raised foot is wrong.
		if (footStatus == OptimaCommands.TFootState.fsDown)
		{
			footInWrongPosition = true;
		}
		if (continueWithEmbroidering)
		{
			if (footStatus == OptimaCommands.TFootState.fsUp)
			{
				footInWrongPosition = true;
			}
			else
			{
				footInWrongPosition = false;
			}
		}

		string xmlText;
		Coordinate absoluteCoordinateForNextAreaChange = mTargetCoordinate - mOffsetAfterHoopSectionChange;
		try
		{
			uint code =  (uint) megaHoop.HoopCode;
			uint section =  (uint) MegaHoop.GetMegaHoopSection(megaHoop.HoopCode);
			xmlText = "section = \"" + section.ToString() + "\" ";
			xmlText += "hoopCode = \"" + code.ToString() + "\" ";
			xmlText += "xPos = \"" + megaHoop.CurrentPosition.X.ToString() + "\" ";
			xmlText += "yPos = \"" + megaHoop.CurrentPosition.Y.ToString() + "\" ";
			xmlText += "footInWrongPosition = \"" + footInWrongPosition.ToString() + "\" ";
			xmlText += "PresserFoot = \"" + footStatus.ToString() + "\" ";
			xmlText += "Needle = \"" + needlePos.ToString() + "\" ";
			xmlText += "FeedDog = \"" + feedDogStatus.ToString() + "\" ";

			code =  (uint) nextCode;
			section =  (uint) MegaHoop.GetMegaHoopSection(nextCode);
			xmlText += "nextSection = \"" + section.ToString() + "\" ";
			xmlText += "nextHoopCode = \"" + code.ToString() + "\" ";
			xmlText += "nextxPos = \"" + absoluteCoordinateForNextAreaChange.X.ToString() + "\" ";
			xmlText += "nextyPos = \"" + absoluteCoordinateForNextAreaChange.Y.ToString() + "\" ";
			xmlText += "colorIndex = \"" + colorIndex.ToString() + "\" ";
			xmlText += "stitchIndex = \"" + stitchIndex.ToString() + "\" ";
		}
		catch (Exception)
		{
			xmlText = "";
		}
		
		
		return xmlText;
	}
	
	/// <summary>
	/// Checks whether the current position, shifted vertically by GetHoopSectionOffset, lies in the
	/// embroidery area. A null hoop throws inside the try and yields false.
	/// </summary>
	public static bool IsManualOffsetInsideMegaHoopArea(MegaHoop currentHoop, OptimaCommands.THoopCode nextCode)
	{
		int section = 0;
		if (currentHoop == null)
		{
			section = 4;
		}
		switch (nextCode)
		{
			case OptimaCommands.THoopCode.hcMegaHoopLower:
				break;
			case OptimaCommands.THoopCode.hcMegaHoopMiddle:
				break;
			case OptimaCommands.THoopCode.hcMegaHoopUpper:
				break;
			default:
				section = 777;
				break;
		}
		
		
		try
		{
			Coordinate deltaOffset = new Coordinate(0, GetHoopSectionOffset(currentHoop.HoopCode, nextCode));
			Coordinate centerOfNewSection = new Coordinate(
				currentHoop.CurrentPosition + 
				deltaOffset);
			return currentHoop.IsPointInsideEmbroideryArea(centerOfNewSection);
		}
		catch (Exception)
		{
			return false;
		}
	}
	
	public static bool DoesPointFitIntoHoop(Hoop hoop, Coordinate pos)
	{
		return hoop.IsPointInsideEmbroideryArea(pos);
	}
	
	/// <summary>
	/// Places the design outline at the given position with zoom 1, changing the outline object
	/// itself. It then rejects by size, accepts when all four bounding corners fit, and otherwise
	/// requires every outline point to fit.
	/// </summary>
	public static bool DoesDesignFitIntoHoop(ExpDesign expDesign, Hoop hoop, Coordinate position)
	{
		expDesign.DesignOutline.Zoom = 1f;
		expDesign.DesignOutline.Center =
			new System.Drawing.PointF((float)position.X, (float) position.Y);
		System.Drawing.RectangleF boundRect = expDesign.DesignOutline.BoundRectangle;
		// Example: a width of 100 at X 60 against a hoop size X of 150 gives 160 > 150, so the
		// design is rejected.
		if ((Math.Abs(boundRect.Width) + Math.Abs(position.X)) > Math.Abs(hoop.Size.X))
		{
			return false;
		}
		if ((Math.Abs(boundRect.Height) + Math.Abs(position.Y)) > Math.Abs(hoop.Size.Y))
		{
			return false;
		}

		Coordinate topLeft = new Coordinate(boundRect.Left, boundRect.Top);
		bool hoopContainsPoint = hoop.IsPointInsideEmbroideryArea(topLeft);
		Coordinate topRight = new Coordinate(boundRect.Right, boundRect.Top);
		if (hoopContainsPoint == true)
		{
			hoopContainsPoint = hoop.IsPointInsideEmbroideryArea(topRight);
		}
		Coordinate bottomLeft = new Coordinate(boundRect.Left, boundRect.Bottom);
		if (hoopContainsPoint == true)
		{
			hoopContainsPoint = hoop.IsPointInsideEmbroideryArea(bottomLeft);
		}
		Coordinate bottomRight = new Coordinate(boundRect.Right, boundRect.Bottom);
		if (hoopContainsPoint == true)
		{
			hoopContainsPoint = hoop.IsPointInsideEmbroideryArea(bottomRight);
		}

		if (hoopContainsPoint == true)
		{
			return hoopContainsPoint;
		}
		
		// Reached only when a corner lies outside; an empty outline leaves the result false.
		Coordinate[] coordinateArray;
		expDesign.DesignOutline.GetOutlineArray(out coordinateArray);
		for (int i = 0; i < coordinateArray.Length; i++)
		{
			hoopContainsPoint = hoop.IsPointInsideEmbroideryArea(coordinateArray[i]);
			if (hoopContainsPoint == false)
			{
				break;
			}
		}
		return hoopContainsPoint;
	}
}
}
