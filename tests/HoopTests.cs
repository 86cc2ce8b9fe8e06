/*
 * Checks hoops and positions against the hoop files in the working folder. It covers the catalogue
 * that HoopManager loads and the hoop it holds as attached, and the XML for status, position,
 * information and outline. It checks whether points and designs fit a hoop, and the bookkeeping
 * between frame and hoop coordinates. It tests the sections of the mega hoop, how PositionManager
 * marks a section change inside a design, and the speed curve that sets stitch speed. Designs are
 * built in memory from runs of equal stitches, so their sizes follow from the runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;
using static EcOnPc.OptimaCommands;

namespace EcOnPc.Tests
{
	// PositionManager keeps static state: every test that relies on it lives in this class
	[Collection("PositionManager")]
	public class HoopTests
	{
		// runs of stitches: count, dx, dy (0.1 mm)
		private static ExpDesign Design(params int[] runs)
		{
			List<byte> exp = new List<byte>();
			for (int i = 0; i < runs.Length; i += 3)
			{
				for (int n = 0; n < runs[i]; n++)
				{
					// Each stitch is two bytes, its X and Y delta. The sbyte cast turns a negative
					// delta such as -100 into its two's complement byte 156. No command bytes are
					// written, so every entry carries code 0, as the last mega hoop assertions
					// expect.
					exp.Add((byte)(sbyte)runs[i + 1]);
					exp.Add((byte)(sbyte)runs[i + 2]);
				}
			}
			// With an empty colour list and empty design information, only the stitches count.
			return new ExpDesign(exp.ToArray(), new ExpColorCollection(), new DesignInformation());
		}

		private static XmlElement Root(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc.DocumentElement;
		}

		private static Coordinate Co(int x, int y)
		{
			return new Coordinate(x, y);
		}

		[Fact]
		public void HoopManager_LoadsTheCatalogueAndAnswersByCode()
		{
			HoopManager manager = new HoopManager();
			Assert.True(manager.NoHoopAtAll);
			// A new manager has no hoop attached, yet it names the small hoop without free arm as
			// attached.
			Assert.Equal("SmallHoopNoFreeArm", manager.AttachedHoop.HoopName);
			// Sizes are in 0.1 mm: the small hoop is 60 x 40 mm.
			Assert.Equal(Co(600, 400), manager.GetHoop(THoopCode.hcSmallHoop).Size);
			Assert.Equal(Co(1000, 1300), manager.GetHoop("5").Size);
			Assert.Equal(Co(1000, 2400), manager.GetHoop(THoopCode.hcLargeHoop).Size);
			Hoop mega = manager.GetHoop("11");
			Assert.IsType<MegaHoop>(mega);
			Assert.Equal("MegaHoopUpper", mega.HoopName);
			Assert.Equal(Co(500, 2000), mega.Center);
			Assert.Equal(Co(0, 972), mega.CurrentPosition);
			Assert.Equal(Co(400, -2000), mega.LowerRightCorner);

			string info = manager.CreateHoopInformationInXml("5");
			Assert.Equal("MiddleHoop", Root(info).SelectSingleNode("HoopType/@name").Value);
			Assert.Equal("860", Root(info).SelectSingleNode("changeposition/@y").Value);
			// Code 3 has no hoop file. The error text is compared exactly, spacing included.
			Assert.Equal("<GetHoopInformation value= \"ERROR, file open failed3\" />", manager.CreateHoopInformationInXml("3"));

			// the outline: a jump from the centre to the first point, then the steps around it
			XmlElement outline = Root(manager.CreateHoopOutlineInXml("5"));
			Assert.Equal("5", outline.SelectSingleNode("hoopCode/@value").Value);
			Assert.Equal("MiddleHoop", outline.SelectSingleNode("hoopName/@value").Value);
			Assert.Equal("-500,-650", outline.SelectSingleNode("coord/p/@j").Value);
			// The jump -500,-650 runs from the centre to a corner, half the 1000 x 1300 size. The
			// four sides then add up to 0,0 and close the outline.
			Assert.Equal("0,1300,1000,0,0,-1300,-1000,0", outline.SelectSingleNode("coord/p/@t").Value);
			Assert.Equal("<GetHoopOutline value=     \"ERROR, file open failed3\" />", manager.CreateHoopOutlineInXml("3"));
		}

		[Fact]
		public void SetAttachedHoop_FollowsCodeAndFreeArmAndKeepsTheFramePosition()
		{
			HoopManager manager = new HoopManager();
			manager.SetAttachedHoop(THoopCode.hcNoHoop, TFreiarmCode.mcNormal);
			Assert.True(manager.NoHoopAtAll);
			// Setting no hoop on a manager that has none reports no change.
			Assert.False(manager.HoopChanged);

			manager.SetAttachedHoop(THoopCode.hcMegaHoopMiddle, TFreiarmCode.mcNormal);
			Assert.False(manager.NoHoopAtAll);
			Assert.True(manager.HoopChanged);
			// Reading HoopChanged clears it: it is true once, then false.
			Assert.False(manager.HoopChanged);
			manager.AttachedHoop.SetHoopPos(0, 1000, false);
			manager.AttachedHoop.BackupPosition = Co(5, 6);

			// another section of the same hoop: 762 further, the backup position goes along
			Hoop middle = manager.AttachedHoop;
			// Another section of the same mega hoop does not count as a change. The position moves
			// by 762, from 0,1000 to 0,1762, and the backup goes along.
			manager.SetAttachedHoop(THoopCode.hcMegaHoopUpper, TFreiarmCode.mcNormal);
			Assert.False(manager.HoopChanged);
			Assert.Equal("MegaHoopUpper", manager.AttachedHoop.HoopName);
			Assert.Equal(Co(0, 1762), manager.AttachedHoop.CurrentPosition);
			Assert.Equal(Co(0, 1000) + ((MegaHoop)middle).GetOffsetAfterHoopSectionChange(THoopCode.hcMegaHoopUpper), manager.AttachedHoop.CurrentPosition);
			Assert.Equal(Co(5, 6), manager.AttachedHoop.BackupPosition);

			manager.SetAttachedHoop(THoopCode.hcLargeHoop, TFreiarmCode.mcNormal);
			Assert.True(manager.HoopChanged);
			// A different hoop counts as a change. The frame position 0,1000 is kept, and the
			// backup is reset to 0,0.
			Assert.Equal(Co(0, 1000), manager.AttachedHoop.CurrentPosition);
			Assert.Equal(Co(0, 0), manager.AttachedHoop.BackupPosition);

			manager.SetAttachedHoop(THoopCode.hcSmallHoop, TFreiarmCode.mcFreiarm);
			Assert.True(manager.HoopChanged);
			Assert.Equal("SmallHoopFreeArm", manager.AttachedHoop.HoopName);
			// With the free arm, the attached hoop is SmallHoopFreeArm, yet its reported code is
			// the plain small hoop. Lookups by hcSmallHoop or by "13" give the free arm variant.
			Assert.Equal(THoopCode.hcSmallHoop, manager.GetHoopCodeOfAttachedHoop());
			Assert.Equal("SmallHoopFreeArm", manager.GetHoop(THoopCode.hcSmallHoop).HoopName);
			Assert.Equal("SmallHoopFreeArm", Root(manager.CreateHoopInformationInXml("13")).SelectSingleNode("HoopType/@name").Value);

			// the free arm is taken off
			manager.SetAttachedHoop(THoopCode.hcSmallHoop, TFreiarmCode.mcNormal);
			// Once the free arm is taken off, both lookups give the variant without free arm
			// again.
			Assert.Equal("SmallHoopNoFreeArm", manager.GetHoop(THoopCode.hcSmallHoop).HoopName);
			Assert.Equal("SmallHoopNoFreeArm", Root(manager.CreateHoopInformationInXml("13")).SelectSingleNode("HoopType/@name").Value);

			// a code that no hoop file describes leaves the hoop attached
			manager.SetAttachedHoop((THoopCode)3, TFreiarmCode.mcNormal);
			// An unknown code leaves the previously attached hoop in place.
			Assert.Equal("SmallHoopNoFreeArm", manager.AttachedHoop.HoopName);
		}

		[Fact]
		public void HoopStatusAndPositionXml_FlagTheFootByTheExpectedState()
		{
			XmlElement status = Root(HoopManager.CreateHoopStatusInXml(THoopCode.hcLargeHoop, Co(12, -34), true,
				TTransporterState.tsDown, TNeedlePosition.npFrei, TFootState.fsDown, ExpectedFootState.efsDown));
			Assert.Equal("CurrentHoopCode", status.Name);
			Assert.Equal("15", status.GetAttribute("hoopCode"));
			Assert.Equal("hcLargeHoop", status.GetAttribute("name"));
			Assert.Equal("12", status.GetAttribute("xPos"));
			Assert.Equal("-34", status.GetAttribute("yPos"));
			Assert.Equal("True", status.GetAttribute("footInWrongPosition"));
			Assert.Equal("fsDown", status.GetAttribute("PresserFoot"));
			Assert.Equal("npFrei", status.GetAttribute("Needle"));
			Assert.Equal("tsDown", status.GetAttribute("FeedDog"));
			Func<bool, TFootState, ExpectedFootState, string> foot = (changePossible, footState, expected) =>
				Root(HoopManager.CreateHoopStatusInXml(THoopCode.hcLargeHoop, Co(0, 0), changePossible,
					TTransporterState.tsDown, TNeedlePosition.npFrei, footState, expected)).GetAttribute("footInWrongPosition");
			// The flag depends on change possibility, foot state and expected state together. With
			// down expected and down found, it is True when a change is possible (above) and False
			// when it is not.
			Assert.Equal("False", foot(false, TFootState.fsDown, ExpectedFootState.efsDown));
			Assert.Equal("True", foot(false, TFootState.fsUp, ExpectedFootState.efsUp));
			Assert.Equal("False", foot(true, TFootState.fsDown, ExpectedFootState.efsUp));

			// The position XML echoes the code, the hoop name and the coordinates, and reports the
			// move flag as given.
			XmlElement position = Root(HoopManager.CreateHoopPositionInXml(THoopCode.hcMiddleHoop, Co(1, -2), false, EThreadAnimation.etaBoth));
			Assert.Equal("HoopPosition", position.Name);
			Assert.Equal("False", position.GetAttribute("properMove"));
			Assert.Equal("5", position.GetAttribute("hoopCode"));
			Assert.Equal("hcMiddleHoop", position.GetAttribute("name"));
			Assert.Equal("1", position.GetAttribute("xPos"));
			Assert.Equal("-2", position.GetAttribute("yPos"));
		}

		[Fact]
		public void Fit_PointsAndDesignsAgainstTheHoopOutline()
		{
			Hoop large = new Hoop(THoopCode.hcLargeHoop);
			Assert.True(large.LoadHoopInformation());
			Assert.True(large.IsPointInsideEmbroideryArea(Co(0, 0)));
			// The large hoop reaches 500 to either side: -500 is inside and 501 is not. At Y 1100
			// the corners are bevelled, so 390 is inside and 420 is outside on both diagonals.
			Assert.True(large.IsPointInsideEmbroideryArea(Co(-500, 0)));
			Assert.True(large.IsPointInsideEmbroideryArea(Co(390, -1100)));
			Assert.False(large.IsPointInsideEmbroideryArea(Co(420, -1100)));
			Assert.False(large.IsPointInsideEmbroideryArea(Co(-420, 1100)));
			Assert.False(large.IsPointInsideEmbroideryArea(Co(501, 0)));
			// DoesPointFitIntoHoop reaches 1200 in Y, half of the 2400 height.
			Assert.True(PositionManager.DoesPointFitIntoHoop(large, Co(0, 1200)));
			Assert.False(PositionManager.DoesPointFitIntoHoop(large, Co(0, 1201)));

			// a box 40 x 30 mm in the small hoop of 60 x 40 mm
			Hoop small = new Hoop(THoopCode.hcSmallHoop);
			small.LoadHoopInformation();
			// Runs of 4 x 100 and 3 x 100, then back, make a closed 400 x 300 box. In the 600 x
			// 400 hoop it leaves 100 on each side and 50 above and below, so an offset of 100,-50
			// still fits and 150 no longer does.
			ExpDesign box = Design(4, 100, 0, 3, 0, 100, 4, -100, 0, 3, 0, -100);
			Assert.True(PositionManager.DoesDesignFitIntoHoop(box, small, Co(0, 0)));
			Assert.True(PositionManager.DoesDesignFitIntoHoop(box, small, Co(100, -50)));
			Assert.False(PositionManager.DoesDesignFitIntoHoop(box, small, Co(150, 0)));
			Assert.False(PositionManager.DoesDesignFitIntoHoop(box, small, Co(250, 0)));

			// a cross 96 x 236 mm: the corners of its bounds lie beyond the bevels of the large hoop, its stitches do not
			ExpDesign cross = Design(4, 120, 0, 8, -120, 0, 4, 120, 0, 10, 0, 118, 20, 0, -118);
			// The runs take X from 0 to 480, back to -480 and again to 0, then Y up to 1180 and
			// down to -1180, giving 960 x 2360. Moved up by 30, the top reaches 1210, past the
			// 1200 of the large hoop.
			Assert.True(PositionManager.DoesDesignFitIntoHoop(cross, large, Co(0, 0)));
			Assert.False(PositionManager.DoesDesignFitIntoHoop(cross, large, Co(0, 30)));
			Assert.False(PositionManager.DoesDesignFitIntoHoop(cross, small, Co(0, 0)));
		}

		[Fact]
		public void Position_BookKeepingBetweenFrameAndHoop()
		{
			// middle hoop: centre 500,650, change position 500,860
			Hoop hoop = new Hoop(THoopCode.hcMiddleHoop);
			// The absolute call returns 100,-260, which is the given Y less 210, the distance from
			// centre 650 to change position 860. It leaves the position at 100,-50, and the
			// relative call then adds 20,30 to reach 120,-20.
			Assert.Equal(Co(100, -260), hoop.SetHoopPos(100, -50, false));
			Assert.Equal(Co(20, 30), hoop.SetHoopPos(20, 30, true));
			Assert.Equal(Co(120, -20), hoop.CurrentPosition);
			// X mirrors about the centre: 500 - 380 = 120.
			Assert.Equal(Co(120, -20), hoop.TranslateAbsoluteToCenterHoopCoordinate(Co(380, 1295)));

			Assert.True(hoop.SetCurrentPositionAbsolute(Co(381, 1296), true));
			Assert.Equal(Co(119, -21), hoop.CurrentPosition);
			Assert.False(hoop.SetCurrentPositionAbsolute(Co(390, 1295), false));
			Assert.Equal(Co(110, -20), hoop.CurrentPosition);
			// Each absolute step of +1 moves the position by -1,-1. The call with true also stores
			// the backup, which the later call with false leaves at 119,-21.
			Assert.Equal(Co(119, -21), hoop.BackupPosition);

			// the frame 10 off, then 1 off
			Coordinate offset = Co(0, 0);
			// A frame 10 off fails the check and a frame 1 off passes it. The offset gets the
			// difference in both cases, and the position stays at 110,-20.
			Assert.False(hoop.VerifyCurrentPositionAbsolute(Co(400, 1295), offset));
			Assert.Equal(Co(-10, 0), offset);
			Assert.True(hoop.VerifyCurrentPositionAbsolute(Co(390, 1294), offset));
			Assert.Equal(Co(0, 1), offset);
			Assert.Equal(Co(110, -20), hoop.CurrentPosition);
		}

		[Fact]
		public void MegaHoop_SectionsTheFrameReaches()
		{
			// upper section y >= -476, middle -1238..1238, lower y <= 476 (around the centre of the mega hoop)
			MegaHoop upper = new MegaHoop(THoopCode.hcMegaHoopUpper);
			MegaHoop middle = new MegaHoop(THoopCode.hcMegaHoopMiddle);
			MegaHoop lower = new MegaHoop(THoopCode.hcMegaHoopLower);
			// From the upper section, a point below its range maps to the middle or the lower
			// section by how far down it lies.
			Assert.Equal(THoopCode.hcMegaHoopLower, upper.EvaluateMegaHoopCode(Co(0, -1300)));
			Assert.Equal(THoopCode.hcMegaHoopMiddle, upper.EvaluateMegaHoopCode(Co(0, -477)));
			Assert.Equal(THoopCode.hcMegaHoopUpper, upper.EvaluateMegaHoopCode(Co(0, -476)));
			Assert.Equal(THoopCode.hcMegaHoopLower, middle.EvaluateMegaHoopCode(Co(0, -1239)));
			Assert.Equal(THoopCode.hcMegaHoopUpper, middle.EvaluateMegaHoopCode(Co(0, 1239)));
			Assert.Equal(THoopCode.hcMegaHoopMiddle, middle.EvaluateMegaHoopCode(Co(0, 1238)));
			Assert.Equal(THoopCode.hcMegaHoopUpper, lower.EvaluateMegaHoopCode(Co(0, 1300)));
			Assert.Equal(THoopCode.hcMegaHoopMiddle, lower.EvaluateMegaHoopCode(Co(0, 477)));
			Assert.Equal(THoopCode.hcMegaHoopLower, lower.EvaluateMegaHoopCode(Co(0, 476)));

			Assert.True(upper.IsPointInsideSection(MegaHoop.Section.sUpper, Co(0, -476)));
			Assert.False(upper.IsPointInsideSection(MegaHoop.Section.sUpper, Co(0, -477)));
			Assert.True(upper.IsPointInsideSection(MegaHoop.Section.sMiddle, Co(0, -1238)));
			Assert.False(upper.IsPointInsideSection(MegaHoop.Section.sMiddle, Co(0, 1239)));
			Assert.True(upper.IsPointInsideSection(MegaHoop.Section.sLower, Co(0, 476)));
			Assert.False(upper.IsPointInsideSection(MegaHoop.Section.sLower, Co(0, 477)));
			Assert.False(upper.IsPointInsideSection(MegaHoop.Section.sNoSection, Co(0, 0)));
			Assert.True(lower.IsPointReachable(Co(0, 476)));
			Assert.False(lower.IsPointReachable(Co(0, 477)));

			Assert.Equal(Co(0, -1524), upper.GetOffsetAfterHoopSectionChange(THoopCode.hcMegaHoopLower));
			Assert.Equal(Co(0, 762), lower.GetOffsetAfterHoopSectionChange(THoopCode.hcMegaHoopMiddle));
			// Inside the hoop, a section move goes by 762 per section, the difference of the
			// change positions. PositionManager's section offset uses 800 per section, and 0
			// whenever a hoop other than the mega hoop is involved.
			Assert.Equal(lower.ChangePosition - upper.ChangePosition, upper.GetOffsetAfterHoopSectionChange(THoopCode.hcMegaHoopLower));

			Assert.Equal(-1600, PositionManager.GetHoopSectionOffset(THoopCode.hcMegaHoopUpper, THoopCode.hcMegaHoopLower));
			Assert.Equal(800, PositionManager.GetHoopSectionOffset(THoopCode.hcMegaHoopLower, THoopCode.hcMegaHoopMiddle));
			Assert.Equal(0, PositionManager.GetHoopSectionOffset(THoopCode.hcLargeHoop, THoopCode.hcMegaHoopMiddle));
			Assert.Equal(0, PositionManager.GetHoopSectionOffset(THoopCode.hcMegaHoopMiddle, THoopCode.hcLargeHoop));

			// middle section at 0,210: 800 up or down stays in the hoop; from 0,1300 up does not
			Assert.True(PositionManager.IsManualOffsetInsideMegaHoopArea(middle, THoopCode.hcMegaHoopUpper));
			middle.SetHoopPos(0, 1300, false);
			Assert.False(PositionManager.IsManualOffsetInsideMegaHoopArea(middle, THoopCode.hcMegaHoopUpper));
			Assert.True(PositionManager.IsManualOffsetInsideMegaHoopArea(middle, THoopCode.hcMegaHoopLower));
			// With no hoop at all, the check answers false.
			Assert.False(PositionManager.IsManualOffsetInsideMegaHoopArea(null, THoopCode.hcMegaHoopLower));
		}

		[Fact]
		public void MegaHoop_SectionChangeWhileEmbroidering()
		{
			// Clears the static section change state that earlier PositionManager calls may have
			// left.
			PositionManager.InitMegaHoopSectionChange();
			MegaHoop lower = new MegaHoop(THoopCode.hcMegaHoopLower);

			// 30 stitches of 10 mm upwards from y = -1500: the stitch 19 ends at 500, beyond the lower section;
			// the upper section takes all that follows, the middle one stops at 1238
			PositionManager.DesignOffsetFromHoopCenter = Co(0, 0);
			ExpDesign design = Design(30, 0, 100);
			Assert.Equal(THoopCode.hcMegaHoopUpper, PositionManager.PrepareNextMegaHoopSectionChangeWhileEmbroidering(design, lower));
			OptimaCommands.ExpFragment[] stitches = design.ExpColorLayerList[0].ColorLayer;
			Assert.Equal(ExpColorLayer.kCmdHoopSectionChange, stitches[20].code);
			// Only entry 20 gets the section change bit; its neighbours keep code 0.
			Assert.Equal(0, stitches[19].code | stitches[21].code);

			string attributes = PositionManager.GetMegaHoopChangeAttributes(lower, THoopCode.hcMegaHoopUpper, 0, 20,
				TTransporterState.tsDown, TNeedlePosition.npFrei, TFootState.fsDown, false);
			// The attributes give the current and the next section with their positions, and the
			// colour and stitch index of the mark. The last argument turns footInWrongPosition
			// from True to False.
			Assert.Equal("section = \"3\" hoopCode = \"7\" xPos = \"0\" yPos = \"-552\" footInWrongPosition = \"True\" "
				+ "PresserFoot = \"fsDown\" Needle = \"npFrei\" FeedDog = \"tsDown\" nextSection = \"1\" nextHoopCode = \"11\" "
				+ "nextxPos = \"0\" nextyPos = \"400\" colorIndex = \"0\" stitchIndex = \"20\" ", attributes);
			Assert.Contains("footInWrongPosition = \"False\"", PositionManager.GetMegaHoopChangeAttributes(lower, THoopCode.hcMegaHoopUpper, 0, 20,
				TTransporterState.tsDown, TNeedlePosition.npFrei, TFootState.fsDown, true));
			Hoop large = new Hoop(THoopCode.hcLargeHoop);
			// For a hoop other than the mega hoop, no attributes are written.
			Assert.Equal("", PositionManager.GetMegaHoopChangeAttributes(large, THoopCode.hcMegaHoopUpper, 0, 20,
				TTransporterState.tsDown, TNeedlePosition.npFrei, TFootState.fsDown, false));

			// the prepared section wins over the point's own section
			HoopSectionChangeException change = Assert.Throws<HoopSectionChangeException>(() => PositionManager.EvaluateMegaHoopSectionChange(lower, Co(0, 0)));
			// Although 0,0 lies inside the lower section, the upper section prepared above is the
			// one thrown, and the change then counts as running.
			Assert.Equal(THoopCode.hcMegaHoopUpper, change.HoopCode);
			Assert.True(PositionManager.MegaHoopSectionChangeIsRunning);

			PositionManager.InitMegaHoopSectionChange();
			PositionManager.EvaluateMegaHoopSectionChange(lower, Co(0, 476));
			PositionManager.EvaluateMegaHoopSectionChange(large, Co(0, 5000));
			Assert.True(PositionManager.MegaHoopSectionChangeIsIdle);
			change = Assert.Throws<HoopSectionChangeException>(() => PositionManager.EvaluateMegaHoopSectionChange(lower, Co(0, 600)));
			// After a reset, a point inside the lower section and any point on a non-mega hoop
			// raise nothing. Y 600, beyond 476, throws for the middle section.
			Assert.Equal(THoopCode.hcMegaHoopMiddle, change.HoopCode);

			// both sections take the last two stitches: the middle one is chosen
			PositionManager.DesignOffsetFromHoopCenter = Co(0, -700);
			design = Design(30, 0, 100);
			Assert.Equal(THoopCode.hcMegaHoopMiddle, PositionManager.PrepareNextMegaHoopSectionChangeWhileEmbroidering(design, lower));
			// Moved down by 700, the design gets its mark on entry 27 instead.
			Assert.Equal(ExpColorLayer.kCmdHoopSectionChange, design.ExpColorLayerList[0].ColorLayer[27].code);

			// the design ends in the section: nothing to change, nothing marked
			PositionManager.DesignOffsetFromHoopCenter = Co(0, -1000);
			design = Design(30, 0, 100);
			Assert.Equal(THoopCode.hcMegaHoopLower, PositionManager.PrepareNextMegaHoopSectionChangeWhileEmbroidering(design, lower));
			Assert.DoesNotContain(design.ExpColorLayerList[0].ColorLayer, s => s.code != 0);
			// When there is nothing to change, the lower hoop's own code comes back and no entry
			// is marked. The large hoop answers with its own code.
			Assert.Equal(THoopCode.hcLargeHoop, PositionManager.PrepareNextMegaHoopSectionChangeWhileEmbroidering(design, large));
			// Resets again so that the next test finds the section change idle.
			PositionManager.InitMegaHoopSectionChange();
		}

		[Fact]
		public void SpeedCurve_ShippedCurveSlowsLongStitchesAndJumps()
		{
			SpeedCurve curve = new SpeedCurve(MainScreen.WorkingFolder.FullName);
			Assert.Equal(25, curve.GetSpeed(10, 10, 0));
			// Before the curve is loaded, the speed is 25 and the interval is 50.
			Assert.Equal(50, curve.GetIntervall(10, 10));
			Assert.True(curve.LoadSpeedCurveInformation());

			// x 10 -> 670, y 50 -> 326 per minute; the speed is sent in steps of 4
			Assert.Equal(82, curve.GetSpeed(10, 50, 0));
			Assert.Equal(184, curve.GetIntervall(10, 50));
			// the frame's bytes: 216 is -40, 226 is -30, 128 is -128
			Assert.Equal(102, curve.GetSpeed(0, 216, 0));
			Assert.Equal(163, curve.GetSpeed(226, 0, 0));
			// Negative deltas slow the speed by their size: -40 gives 102, -30 gives 163 and -128
			// gives 38.
			Assert.Equal(38, curve.GetSpeed(128, 0, 0));
			Assert.Equal(468, curve.GetIntervall(127, 127));

			// After a jump, three more stitches keep the slow 25 and the fourth gets 168. The
			// count runs across calls on one curve, so these calls must stay in this order.
			Assert.Equal(25, curve.GetSpeed(10, 10, ExpDesign.kCmdJMP_JUMP));
			Assert.Equal(25, curve.GetSpeed(10, 10, 0));
			Assert.Equal(25, curve.GetSpeed(10, 10, 0));
			Assert.Equal(25, curve.GetSpeed(10, 10, 0));
			Assert.Equal(168, curve.GetSpeed(10, 10, 0));
		}

		[Fact]
		public void SpeedCurve_OwnCurveKeepsTheDefaultsAndRejectsAValueThatIsNoNumber()
		{
			string folder = Path.Combine(Path.GetTempPath(), "HoopTests" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			try
			{
				// A curve with a single point: stitch length 5 at x 400 and y 500.
				File.WriteAllText(folder + "/SpeedStchLenCurve_CB.xml", "<speedcurve><pt stchlen=\"5\" x=\"400\" y=\"500\"/></speedcurve>");
				SpeedCurve curve = new SpeedCurve(folder);
				Assert.True(curve.LoadSpeedCurveInformation());
				Assert.Equal(100, curve.GetSpeed(5, 5, 0));
				Assert.Equal(32, curve.GetSpeed(5, 20, 0));
				// Speeds follow this curve, while a length of 3, below its only point, gets 168.
				Assert.Equal(168, curve.GetSpeed(3, 3, 0));

				string bad = Directory.CreateDirectory(folder + "/bad").FullName;
				File.WriteAllText(bad + "/SpeedStchLenCurve_CB.xml", "<speedcurve><pt stchlen=\"5\" x=\"fast\" y=\"500\"/></speedcurve>");
				// x="fast" is no number, so loading the curve fails.
				Assert.False(new SpeedCurve(bad).LoadSpeedCurveInformation());
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
