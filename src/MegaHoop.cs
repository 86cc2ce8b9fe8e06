/*
 * Models a hoop with three vertical sections that a design can be moved between. The constructor
 * reads section boundary Y values from the hoop file into four limits made relative to the hoop's
 * Center and VerticalOffset; EvaluateMegaHoopCode, IsPointInsideSection and IsPointReachable
 * compare a point's Y against those limits. Static helpers map between hoop codes and Section
 * numbers, and section differences are turned into fixed vertical offsets.
 */
using System.Xml;
using static EcOnPc.OptimaCommands;

namespace EcOnPc
{
	public class MegaHoop : Hoop
	{
		private int limitBlueLower;
		private int limitGreen;
		private int limitRed;
		private int limitBlueUpper;

		public MegaHoop(THoopCode code)
			:base(code)
		{
			LoadHoopInformation();
			// Runs after LoadHoopInformation; the limits it reads subtract Center.Y and
			// VerticalOffset.Y.
			LoadMegaHoopExtras();
		}

		private void LoadMegaHoopExtras()
		{
			// Each limit is the y of the first matching outline point; when no point matches, the
			// field keeps its default 0.
			GotDotNet.XPath.XPathReader xPath = new GotDotNet.XPath.XPathReader( HoopFileName , "/hoop/sections/properties[@section='1']/outline/point");
			if(xPath.ReadUntilMatch())
			{
				string property = xPath.GetAttribute("y");
				limitGreen = XmlConvert.ToInt32(property) - Center.Y - VerticalOffset.Y;
			}

			xPath = new GotDotNet.XPath.XPathReader(HoopFileName , "/hoop/sections/properties[@section='2']/outline/point");
			if(xPath.ReadUntilMatch())
			{
				string property = xPath.GetAttribute("y");
				limitBlueLower = XmlConvert.ToInt32(property) - Center.Y - VerticalOffset.Y;
			}

			//second point of section two lies in section three
			xPath.ReadUntilMatch();
			if(xPath.ReadUntilMatch())
			{
				string property = xPath.GetAttribute("y");
				limitBlueUpper= XmlConvert.ToInt32(property) - Center.Y - VerticalOffset.Y;
			}

			xPath = new GotDotNet.XPath.XPathReader(HoopFileName , "/hoop/sections/properties[@section='3']/outline/point");
			if(xPath.ReadUntilMatch())
			{
				string property = xPath.GetAttribute("y");
				limitRed = XmlConvert.ToInt32(property) - Center.Y - VerticalOffset.Y;
			}

		}

		public enum Section
		{
			sNoSection=0,
			sUpper=1,
			sMiddle=2,
			sLower=3
		}

		public static Section GetMegaHoopSection(THoopCode code)
		{
			if(code==THoopCode.hcMegaHoopLower)
				return Section.sLower;
			if(code==THoopCode.hcMegaHoopMiddle)
				return Section.sMiddle;
			if(code==THoopCode.hcMegaHoopUpper)
				return Section.sUpper;
			return Section.sNoSection;

		}

		public Coordinate GetOffsetAfterHoopSectionChange(THoopCode hoopCode)
		{
			int stitchLength = 762;	//3 inch == 762 in units
			// Section numbers are subtracted to count steps, e.g. moving from middle (2) to upper
			// (1) gives 1 and an offset of 0,762, and from upper to lower gives -2 and 0,-1524.
			// Codes that are not mega-hoop sections count as section 0.
			int multiplicator=GetMegaHoopSection(HoopCode) - GetMegaHoopSection(hoopCode) ;
			return new Coordinate(0,multiplicator * stitchLength) ;

		}

		public static THoopCode GetMegaHoopCode(Section section)
		{
			if (section==Section.sLower)
				return THoopCode.hcMegaHoopLower;
			if (section==Section.sMiddle)
				return THoopCode.hcMegaHoopMiddle;
			if (section==Section.sUpper)
				return THoopCode.hcMegaHoopUpper;
			return THoopCode.hcNoHoop;
		}

		/// <summary>
		/// Returns the section a point falls in, judged from the current section; for codes that
		/// are not mega-hoop sections, the current code is returned unchanged.
		/// </summary>
		public THoopCode EvaluateMegaHoopCode(Coordinate coordinate)
		{
			//only in head for up-down
			switch (this.HoopCode)
			{
				case THoopCode.hcMegaHoopUpper:
					if (coordinate.Y < limitBlueLower)
						return THoopCode.hcMegaHoopLower;

					if (coordinate.Y < limitGreen)
						return THoopCode.hcMegaHoopMiddle;
					break;

				case THoopCode.hcMegaHoopMiddle:
					if (coordinate.Y < limitBlueLower)
						return THoopCode.hcMegaHoopLower;
					if (coordinate.Y > limitBlueUpper)
						return THoopCode.hcMegaHoopUpper;
					break;

				case THoopCode.hcMegaHoopLower:
					if (coordinate.Y > limitBlueUpper)
						return THoopCode.hcMegaHoopUpper;
					if (coordinate.Y > limitRed)
						return THoopCode.hcMegaHoopMiddle;
					break;

				default:
					return HoopCode;
			}
			return HoopCode;

		}

		public bool IsPointInsideSection(Section megahoopSectionNumber,Coordinate nextPosition)
		{
			//only in head for up-down
			switch (GetMegaHoopCode(megahoopSectionNumber))
			{
				case THoopCode.hcMegaHoopUpper:
					if (nextPosition.Y < limitGreen)
						return false;
					break;

				case THoopCode.hcMegaHoopMiddle:
					if (nextPosition.Y < limitBlueLower)
						return false;
					if (nextPosition.Y > limitBlueUpper)
						return false;
					break;

				case THoopCode.hcMegaHoopLower:
					if (nextPosition.Y > limitRed)
						return false;
					break;

				// sNoSection maps to hcNoHoop and lands here, so no point is ever inside it.
				default:
					return false;
			}
			return true;

		}

		private int GetManualOffset(Section section,Section nextSection)
		{
			// 800 units per section step, e.g. upper to lower gives 800*(1-3) = -1600.
			return (800* ((int)section-(int)nextSection));
		}
		public bool IsPointReachable(Coordinate position)
		{
			if (this.HoopCode==EvaluateMegaHoopCode(position))
				return true;
			return false;
		}
	}
}
