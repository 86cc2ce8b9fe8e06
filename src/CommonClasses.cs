/*
 * Holds the hoop geometry, resume state and device discovery for the embroidery machine
 * application, plus two typed collections. Hoop loads a hoop's size, change position and outline
 * from an XML file in the working folder's hoop subfolder. From the outline it builds one
 * LinearisedConstraint per edge, then checks design points against them and converts between
 * machine and hoop-center coordinates. EmbroideryLocation writes and reads a design signature,
 * offsets and progress under a current-user registry key so interrupted embroidery can resume.
 * FirmDown searches the local-machine registry for a virtual COM port whose device ID matches one
 * of three prefixes, and only then opens the native download library.
 */
namespace EcOnPc
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using GotDotNet.XPath;
	using Microsoft.Win32;

	/// <summary>
	/// Hoop coordinates mostly live in a frame relative to the hoop center, obtained by subtracting
	/// mCenter (and for the outline also mVerticalOffset); most members need LoadHoopInformation to
	/// have succeeded first.
	/// </summary>
	public class Hoop
	{
		public string HoopFileName
		{
			get { return mHoopFileName; }
		}
		public string HoopName
		{
			get { return mHoopName; }
		}
		public OptimaCommands.THoopCode HoopCode
		{
			get { return mHoopCode; }
		}
		public Coordinate Size
		{
			get { return mSize; }
		}
		public Coordinate VerticalOffset
		{
			get { return mVerticalOffset; }
		}
		public Coordinate LowerRightCorner
		{
			get { return lowerRightCorner; }
		}
		public Coordinate Center
		{
			get { return mCenter; }
		}
		public Coordinate ChangePosition
		{
			get { return mChangePosition; }
		}
		public Coordinate[] Outline
		{
			get { return mOutline; }
		}
		public Coordinate BackupPosition
		{
			get { return mBackupPosition; }
			set { mBackupPosition = value; }
		}
		public Coordinate CurrentPosition
		{
			get { return mCurrentPosition; }
			set { mCurrentPosition = value; }
		}

		/// <summary>
		/// Starts as a relative folder name; both constructors prepend the working folder before
		/// any file lookup.
		/// </summary>
		private string mHoopFolder = "/hoop";
		private string mHoopFileName;

		private string mHoopName;
		private OptimaCommands.THoopCode mHoopCode;

		private Coordinate mSize;
		private Coordinate mVerticalOffset;
		private Coordinate lowerRightCorner;

		private Coordinate mCenter;
		private Coordinate mChangePosition;
		/// <summary>
		/// Machine-absolute change position; the translation methods measure absolute coordinates
		/// against it.
		/// </summary>
		private Coordinate mChangePositionAbsolute = new Coordinate(OptimaCommands.hoopChangePositionX, OptimaCommands.hoopChangePositionY_Aurora);
		private Coordinate mBackupPosition = new Coordinate(0, 0);

		private Coordinate[] mOutline;
		private Coordinate mCurrentPosition;

		// constraints
		private LinearisedConstraint[] mOutlineConstraints;

		/// <summary>
		/// Fixed-point scale: constraint coefficients and distances are stored as longs scaled by
		/// 1000, so about three decimal places survive the float-to-long cast.
		/// </summary>
		private const int Multiplier = 1000;

		public Hoop(OptimaCommands.THoopCode code)
		{
			mHoopCode = code;
			// Must run before FindHoopFileName, which searches mHoopFolder.
			mHoopFolder = MainScreen.WorkingFolder.FullName + mHoopFolder;
			mHoopFileName = FindHoopFileName();
		}

		public Hoop(OptimaCommands.THoopCode code, string hoopName)
		{
			mHoopCode = code;
			mHoopFolder = MainScreen.WorkingFolder.FullName + mHoopFolder;
			// A given hoop name skips the name derivation in FindHoopFileName.
			mHoopName = hoopName;
			mHoopFileName = FindHoopFileName();
		}

		/// <summary>
		/// Same value LoadHoopInformation assigns after reading the file, and the same value
		/// SetCurrentPositionAbsolute yields when the absolute point equals
		/// mChangePositionAbsolute.
		/// </summary>
		public void InitCurrentPosition()
		{
			mCurrentPosition = mChangePosition - mCenter;
		}
		/// <summary>
		/// Moves in absolute coordinates map with opposite sign: an absolute point 3 units right of
		/// mChangePositionAbsolute gives mChangePosition - mCenter - (3,0). Returns false when the
		/// resulting jump from the previous current position exceeds 2 units on either axis, but
		/// the position is updated either way.
		/// </summary>
		public bool SetCurrentPositionAbsolute(Coordinate coAbsolute, bool setBackupPosition)
		{
			bool ok = true;
			Coordinate offset = new Coordinate(0, 0);
			// Same formula as TranslateAbsoluteToCenterHoopCoordinate.
			Coordinate updPosition = mChangePosition - mCenter - (coAbsolute - mChangePositionAbsolute);
			if (!updPosition.Equals(mCurrentPosition))
			{
				offset = updPosition - mCurrentPosition;
				// adjust the current center-proposition
				mCurrentPosition = updPosition;
			}
			if (setBackupPosition)
			{
				mBackupPosition = mCurrentPosition;
			}
			// offset stays (0,0) when the position did not change, so an unchanged position always
			// returns true.
			if (System.Math.Abs(offset.X) > 2 || System.Math.Abs(offset.Y) > 2)
			{
				ok = false;
			}
			return ok;
		}
		/// <summary>
		/// Same check as SetCurrentPositionAbsolute without changing mCurrentPosition; the
		/// difference is written into the caller's offset object, whose existing value is tested
		/// when the positions already agree.
		/// </summary>
		public bool VerifyCurrentPositionAbsolute(Coordinate absoluteCoordinate, Coordinate offset)
		{
			bool ok = true;
			Coordinate wouldBePosition = mChangePosition - mCenter - (absoluteCoordinate - mChangePositionAbsolute);
			if (!wouldBePosition.Equals(mCurrentPosition))
			{
				offset.SetCoordinate(wouldBePosition - mCurrentPosition);
			}
			if (System.Math.Abs(offset.X) > 2 || System.Math.Abs(offset.Y) > 2)
			{
				ok = false;
			}
			return ok;
		}
		public Coordinate TranslateAbsoluteToCenterHoopCoordinate(Coordinate coAbsolute)
		{
			Coordinate coCenter = mChangePosition - mCenter - (coAbsolute - mChangePositionAbsolute);
			return coCenter;
		}

		/// <summary>
		/// Loads once: a non-null outline means earlier success, and later calls return true
		/// without rereading. Returns false for an undefined hoop code, no matching file, or a
		/// HoopType that does not start with mHoopName.
		/// </summary>
		public bool LoadHoopInformation()
		{
			if (mOutline != null)
			{
				return true;
			}
			if (mHoopCode == OptimaCommands.THoopCode.hcUndef || mHoopCode == default(OptimaCommands.THoopCode))
			{
				return false;
			}
			if (mHoopFileName.Length == 0)
			{
				return false;
			}
			XmlWrapper hoopDocument = new XmlWrapper(mHoopFileName);
			string hoopType = hoopDocument.ExtractItem("HoopType");
			if (hoopType.StartsWith(mHoopName))
			{
				try
				{
					// X comes from the size item and Y from the h attribute; the change position
					// is read the same way with its y attribute.
					mSize = new Coordinate(XmlConvert.ToInt32(hoopDocument.ExtractItem("size")), XmlConvert.ToInt32(hoopDocument.GetAttribute("h")));
					// The center is half the size, e.g. size (1000, 800) gives center (500, 400).
					mCenter = new Coordinate(mSize / 2);
					mVerticalOffset = new Coordinate(0, XmlConvert.ToInt32(hoopDocument.ExtractItem("verticaloffset")));
					mChangePosition = new Coordinate(XmlConvert.ToInt32(hoopDocument.ExtractItem("changeposition")), XmlConvert.ToInt32(hoopDocument.GetAttribute("y")));
				}
				finally
				{
					// The wrapper is closed even when a value fails to convert, and that exception
					// then leaves the method.
					hoopDocument.Close();
				}
				mCurrentPosition = new Coordinate(mChangePosition - mCenter);

				// Points are collected in a fixed buffer of 256, then copied into an array of the
				// exact count read.
				int nbOfOutlinePoints = 256;
				Coordinate[] outline = new Coordinate[nbOfOutlinePoints];
				int outlineIndex = 0;
				try
				{
					XPathReader xpr = new XPathReader(mHoopFileName, "/hoop/outline/point"); 
					while (xpr.ReadUntilMatch())
					{
						xpr.GetAttribute(0);
						outline[outlineIndex] = new Coordinate(XmlConvert.ToInt32(xpr.GetAttribute("x")), XmlConvert.ToInt32(xpr.GetAttribute("y")));
						outlineIndex++;
					}
				}
				catch (FormatException fe)
				{
					string err = "failed to read XML file " + mHoopFileName + fe.ToString();
					MessageBox.Show(err);
					return false;
				}
				mOutline = new Coordinate[outlineIndex];
				for (outlineIndex = 0; outlineIndex < mOutline.Length; outlineIndex++)
				{
					mOutline[outlineIndex] = outline[outlineIndex];
				}
				// Constraints are built from the freshly copied outline, so they always match
				// mOutline.
				GenerateOutlineConstraints();

				// The lower right corner is a fixed value per hoop code, not read from the file.
				switch (HoopCode)
				{
					case OptimaCommands.THoopCode.hcSmallHoop:
						lowerRightCorner = new Coordinate(300, -200);
						break;
					case OptimaCommands.THoopCode.hcMiddleHoop:
						lowerRightCorner = new Coordinate(500, -650);
						break;
					case OptimaCommands.THoopCode.hcLargeHoop:
						lowerRightCorner = new Coordinate(300, -1200);
						break;
					default:
						lowerRightCorner = new Coordinate(400, -2000);
						break;
				}
				return true;
			}
			hoopDocument.Close();
			return false;
		}

		/// <summary>
		/// Loads the hoop first so mCurrentPosition is set. In relative mode the given point is
		/// added to the current position and also returned as the offset; in absolute mode the
		/// point replaces the position and the returned offset is point minus old position.
		/// </summary>
		public Coordinate SetHoopPos(int xPos, int yPos, bool relative)
		{
			this.LoadHoopInformation();
			Coordinate positionPoint = new Coordinate(xPos, yPos);
			Coordinate offset = new Coordinate(positionPoint - mCurrentPosition);
			if (relative)
			{
				// add the offset to the current position
				offset = positionPoint;
				mCurrentPosition += positionPoint;
			}
			else
			{
				// change the current position
				mCurrentPosition = positionPoint;
			}
			return offset;
		}

		/// <summary>
		/// Without a given name, the name comes from the hoop code enum name with its first two
		/// characters removed, e.g. hcLargeHoop gives LargeHoop, and hcSmallHoop becomes
		/// SmallHoopNoFreeArm. Returns the first *.xml file whose name starts with that name, or an
		/// empty string, which LoadHoopInformation and CreateHoopInformationInXml treat as no file.
		/// </summary>
		public string FindHoopFileName()
		{
			if (mHoopName == null)
			{
				mHoopName = mHoopCode.ToString();
				if (mHoopName.Length > 2)
				{
					mHoopName = mHoopName.Substring(2);
				}
				if (mHoopName == "SmallHoop")
				{
					mHoopName = mHoopName + "NoFreeArm";
				}
			}
			DirectoryInfo folderInfo = new DirectoryInfo(mHoopFolder);
			foreach (FileInfo fileInfo in folderInfo.GetFiles("*.xml"))
			{
				if (fileInfo.Name.StartsWith(mHoopName))
				{
					return fileInfo.FullName;
				}
			}
			return "";
		}

		private Coordinate RelCenterX(Coordinate k)
		{
			return k - mCenter;
		}

		/// <summary>
		/// Writes the hoop code and name, then the first outline point relative to the center and
		/// vertical offset in attribute j. Attribute t holds the step from each point to the next,
		/// wrapping from last to first: for (0,0),(10,0),(10,10) the steps are
		/// (10,0),(0,10),(-10,-10), which always sum to zero.
		/// </summary>
		public string CreateHoopOutlineInXml()
		{
			string hoopOutlineInXml = "";
			StringWriter stringWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.WriteStartElement("HoopOutline");
			{
				xmlWriter.WriteStartElement("hoopCode");
				xmlWriter.WriteAttributeString("value", ((int)mHoopCode).ToString());
				xmlWriter.WriteEndElement();
				xmlWriter.WriteStartElement("hoopName");
				xmlWriter.WriteAttributeString("value", mHoopName);
				xmlWriter.WriteEndElement();
				xmlWriter.WriteStartElement("coord");
				{
					// Same shift as GetOutlineRelativeToCenter and the constraint generation, so a
					// reader can rebuild all points from j and t.
					Coordinate delta = new Coordinate(mOutline[0] - mCenter - mVerticalOffset);
					string hOutline = delta.ToString();
					xmlWriter.WriteStartElement("p");
					xmlWriter.WriteAttributeString("j", hOutline);
					xmlWriter.WriteEndElement();

					hOutline = "";
					bool first = true;
					for (int outlineIndex = 0; outlineIndex < mOutline.Length; outlineIndex++)
					{
						// The modulo closes the polygon by adding the edge from the last point
						// back to the first.
						delta = mOutline[(outlineIndex + 1) % mOutline.Length] - mOutline[outlineIndex];
						if (!first)
						{
							hOutline = hOutline + ",";
						}
						first = false;
						hOutline = hOutline + delta.ToString();
					}
					xmlWriter.WriteStartElement("p");
					xmlWriter.WriteAttributeString("t", hOutline);
					xmlWriter.WriteEndElement();
					xmlWriter.WriteEndElement();
				}
				xmlWriter.WriteEndElement();
			}
			hoopOutlineInXml = stringWriter.ToString();
			xmlWriter.Close();
			return hoopOutlineInXml;
		}

		/// <summary>
		/// Uses the same center-and-vertical-offset shift as the constraints, so these points are
		/// in the frame IsPointInsideEmbroideryArea expects.
		/// </summary>
		public void GetOutlineRelativeToCenter(out Coordinate[] outlineCoordinates)
		{
			outlineCoordinates = new Coordinate[mOutline.Length];
			for (int coordinateIndex = 0; coordinateIndex < mOutline.Length; coordinateIndex++)
			{
				outlineCoordinates[coordinateIndex] = mOutline[coordinateIndex] - mCenter - mVerticalOffset;
			}

		}

		/// <summary>
		/// Returns the hoop file as raw XML text, or an empty string when there is no file or it
		/// cannot be read.
		/// </summary>
		public string CreateHoopInformationInXml()
		{
			string hoopInformationInXml = "";
			if (mHoopFileName.Length > 0)
			{
				XmlDocument xmlSourceForHoopInformation = new XmlDocument();
				// A null resolver keeps the load from fetching external DTDs or entities;
				// preserving whitespace keeps the file text as written.
				xmlSourceForHoopInformation.XmlResolver = null;
				xmlSourceForHoopInformation.PreserveWhitespace = true;
				try
				{
					xmlSourceForHoopInformation.Load(mHoopFileName);
					hoopInformationInXml = xmlSourceForHoopInformation.InnerXml;
				}
				catch (IOException)
				{
					hoopInformationInXml = "";
				}
			}
			return hoopInformationInXml;
		}

		public bool IsPointInsideEmbroideryArea(Coordinate designPoint)
		{
			// we have to check if the point designPoint lays within the polygon defined by the outline array.
			bool withinArea = true;
			// The point must be in the center-relative, vertically shifted frame the constraints
			// were built in; widening to long keeps the scaled products from overflowing int.
			long lx = designPoint.X;
			long ly = designPoint.Y;
			// The area is the intersection of one half-plane per edge; the loop stops at the first
			// constraint that fails.
			for (int constraintIndex = 0; constraintIndex < mOutline.Length && withinArea != false; constraintIndex++)
			{
				withinArea = mOutlineConstraints[constraintIndex].IsSatisfied(lx, ly);
			}
			if (withinArea == true)
			{
				return true;
			}
			return false;
		}
		#region calculate constraints        
		public void GenerateOutlineConstraints()
		{
			// here we calculate each constraint for each arc
			int constraintCounter = mOutline.Length;

			// One constraint per edge, edge i running from point i to point i+1 with wraparound.
			mOutlineConstraints = new LinearisedConstraint[constraintCounter];
			for (int constraintIndex = 0; constraintIndex < mOutline.Length; constraintIndex++)
			{
				Coordinate a = new Coordinate(mOutline[constraintIndex]);
				Coordinate b = new Coordinate(mOutline[(constraintIndex + 1) % constraintCounter]);
				// to simplify the calculation, we transform the center of the hoop.
				a = a - mCenter - mVerticalOffset;
				b = b - mCenter - mVerticalOffset;
				// Identical neighbouring points only show a message; the edge then falls into the
				// vertical branch and still gets a constraint.
				if (a.Equals(b))
				{
					MessageBox.Show("das ist verboten: 2 Punkte am gleichen ort!");
				}
				// mathematical expression : ax + by <= c
				// the calculation is to discover a, b and c.
				long lxScale, lyScale, lDistance;
				// Vertical edge, e.g. from (-100, 50) to (-100, -50): x scale -1000, y scale 0,
				// distance 100000, so -1000x <= 100000, i.e. x >= -100. The sign choice keeps the
				// center on the allowed side.
				if (a.X == b.X)
				{
					if (a.X < 0)
					{
						lxScale = -1;
					}
					else
					{
						lxScale = 1;
					}
					lxScale = lxScale * Multiplier;
					lyScale = 0;
					lDistance = System.Math.Abs(a.X) * Multiplier;
				}
				else if (a.Y == b.Y)
				{
					if (a.Y < 0)
					{
						lyScale = -1;
					}
					else
					{
						lyScale = 1;
					}
					lyScale = lyScale * Multiplier;
					lxScale = 0;
					lDistance = System.Math.Abs(a.Y) * Multiplier;
				}
				else
				{
					// Sloped edge, e.g. from (0,100) to (100,0): xd 100, yd -100, so (1/xd, -1/yd)
					// = (0.01, 0.01), a normal to the edge. Normalised to about (0.7071, 0.7071)
					// and scaled and truncated to (707, 707).
					float xd = b.X - a.X;
					float yd = b.Y - a.Y;
					// orthogonal
					float xDegree = 1 / xd;
					float yDegree = -1 / yd;

					float degreeLength = (float)System.Math.Sqrt(xDegree * xDegree + yDegree * yDegree);
					lxScale = (long)(xDegree / degreeLength * Multiplier);
					lyScale = (long)(yDegree / degreeLength * Multiplier);
					// The sign test is a cross product of the normal with the edge direction; for
					// the example it is -141.4, so no flip.
					if ((xDegree / degreeLength * yd - yDegree / degreeLength * xd) > 0)
					{
						lxScale = -lxScale;
						lyScale = -lyScale;
					}
					// The distance is the absolute value of the normal's dot product with a,
					// scaled: |0.7071*0 + 0.7071*100|*1000 gives 70710, so the constraint is 707x
					// + 707y <= 70710, i.e. about x + y <= 100. Taking the absolute value makes
					// every distance non-negative, so the center (0,0) always satisfies it.
					lDistance = (long)(System.Math.Abs(((xDegree / degreeLength) * a.X + (yDegree / degreeLength) * a.Y)) * Multiplier);
				}

				InsertLinearisedConstraint(lxScale, lyScale, lDistance, constraintIndex);

			}
		}

		/// <summary>
		/// Writes into the array created by GenerateOutlineConstraints; an index past its end only
		/// shows a message.
		/// </summary>
		public void InsertLinearisedConstraint(long xScale, long yScale, long lDistance, int constraintIndex)
		{
			if (constraintIndex < mOutlineConstraints.Length)
			{
				mOutlineConstraints[constraintIndex] = new LinearisedConstraint(xScale, yScale, lDistance);
			}
			else
			{
				MessageBox.Show("index zu gross für das constraint array");
			}
		}
		#endregion calculate constraints
	}

	/// <summary>
	/// One half-plane, xScale*x + yScale*y &lt;= distance, all three as fixed-point longs.
	/// </summary>
	public class LinearisedConstraint
	{
		private long mxScale;
		private long myScale;
		private long mdistance;
		public LinearisedConstraint()
		{
		}
		public LinearisedConstraint(long xScale, long yScale, long lDistance)
		{
			mxScale = xScale;
			myScale = yScale;
			mdistance = lDistance;
		}
		public bool IsSatisfied(long lx, long ly)
		{
			// Points on the boundary line count as satisfied because the comparison is <=.
			return (((lx * mxScale) + (ly * myScale)) <= mdistance);
		}
	}

	/// <summary>
	/// Extends the CollectionBase class to store strings.
	/// </summary>
	public class StringCollection : System.Collections.CollectionBase
	{
		public StringCollection()
		{
		}
		public string this[int index]
		{
			get { return (string)List[index]; }
			set { List[index] = value; }
		}
		/// <summary>
		/// Each method forwards to the underlying list; the indexer casts, so only strings should
		/// be stored.
		/// </summary>
		public int Add(string str)
		{
			return this.List.Add(str);
		}
		public int IndexOf(string str)
		{
			return this.List.IndexOf(str);
		}
		public void Insert(int index, string str)
		{
			this.List.Insert(index, str);
		}
		public void Remove(string str)
		{
			this.List.Remove(str);
		}
		public bool Contains(string str)
		{
			return this.List.Contains(str);
		}
	}

	#region ProjectLocation

	/// <summary>
	/// This class enables that embroidery processing can be stopped and continued later.
	/// The embroidery data is stored together with the position in the embroidery process.
	/// So embroidery can be continued, even is the PC has been switched off.
	/// </summary>
	public class EmbroideryLocation
	{
		/// <summary>
		/// Registry value names; width and height are written as strings and parsed back in
		/// VerifyGeometricCharacteristic.
		/// </summary>
		private const string kKeyExpSignature = "ExpSignature";
		private const string kKeyExpStitchIndex = "ExpStitchIndex";
		private const string kKeyExpColorIndex = "ExpColorIndex";
		private const string kKeyExpXoffset = "ExpXoffset";
		private const string kKeyExpYoffset = "ExpYoffset";
		private const string kKeyExpHoopCode = "ExpHoopCode";
		private const string kKeyExpWidth = "ExpWidth";
		private const string kKeyExpHeight = "ExpHeight";

		private string mSignature;
		private Coordinate mPosition;
		private uint mColorIndex;
		private uint mStitchIndex;

		private string mRegistryLocation;
		/// <summary>
		/// Writable key kept open by StoreSignatureAndPosition and closed and cleared by
		/// StoreProgress, so each progress store reopens it.
		/// </summary>
		private RegistryKey mRegistryKey;

		public string Signature
		{
			get { return mSignature; }
		}

		public EmbroideryLocation(string registryLocation)
		{
			this.mRegistryLocation = registryLocation;
		}

		/// <summary>
		/// Records which design and hoop placement the saved progress belongs to;
		/// ValidEmbroideryLocation later compares the signature, width and height against the
		/// loaded design.
		/// </summary>
		public void StoreSignatureAndPosition(ExpDesign expDesign, int x, int y, OptimaCommands.THoopCode hoopCode)
		{
			this.mSignature = CreateSignature(expDesign);
			this.mPosition = new Coordinate(x, y);
			if (this.mRegistryKey == null)
			{
				this.mRegistryKey = Registry.CurrentUser.OpenSubKey(this.mRegistryLocation, true);
			}
			this.mRegistryKey.SetValue(kKeyExpSignature, this.mSignature);
			this.mRegistryKey.SetValue(kKeyExpXoffset, x);
			this.mRegistryKey.SetValue(kKeyExpYoffset, y);
			this.mRegistryKey.SetValue(kKeyExpHoopCode, (int)hoopCode);
			this.mRegistryKey.SetValue(kKeyExpWidth, expDesign.DesignInfo.Width.ToString());
			this.mRegistryKey.SetValue(kKeyExpHeight, expDesign.DesignInfo.Height.ToString());
		}

		/// <summary>
		/// Checks if the embroidery data, in the registry, belongs to the current exp-file.
		/// 
		/// </summary>
		/// <param name="expDesign">The exp design object.</param>
		/// <returns>true if registry refers to current exp-file, false otherwise.</returns>
		public bool ValidEmbroideryLocation(ExpDesign expDesign)
		{
			string expSignature = CreateSignature(expDesign);
			RegistryKey registeryCU = Registry.CurrentUser.OpenSubKey(this.mRegistryLocation, false);
			// A missing signature reads as "init", which never equals a CreateSignature result
			// since those always contain a semicolon.
			this.mSignature = (string)registeryCU.GetValue(kKeyExpSignature, "init");
			bool valid = false;
			if (expSignature == this.mSignature)
			{
				valid = true;
				// Both dimensions must be within 0.2 of the stored ones in addition to a matching
				// signature.
				if (!VerifyGeometricCharacteristic(ref registeryCU, kKeyExpHeight, expDesign.DesignInfo.Height))
				{
					valid = false;
				}
				if (!VerifyGeometricCharacteristic(ref registeryCU, kKeyExpWidth, expDesign.DesignInfo.Width))
				{
					valid = false;
				}
			}
			registeryCU.Close();
			return valid;
		}

		public void StoreProgress(uint stitchIndex, uint colorIndex)
		{
			this.mColorIndex = colorIndex;
			this.mStitchIndex = stitchIndex;
			if (this.mRegistryKey == null)
			{
				this.mRegistryKey = Registry.CurrentUser.OpenSubKey(this.mRegistryLocation, true);
			}
			// The unsigned indices are stored as int registry values and cast back to uint in
			// RestoreEmbroideryLocation.
			this.mRegistryKey.SetValue(kKeyExpStitchIndex, (int)stitchIndex);
			this.mRegistryKey.SetValue(kKeyExpColorIndex, (int)colorIndex);
			this.mRegistryKey.Close();
			this.mRegistryKey = null;
		}

		/// <summary>
		/// Fills every ref argument from the registry; missing indices and offsets default to 0,
		/// and a missing hoop code to 15.
		/// </summary>
		public void RestoreEmbroideryLocation(
			ref uint stitchIndex, ref uint colorIndex,
			ref int xOffset, ref int yOffset, ref OptimaCommands.THoopCode hoopCode)
		{
			RegistryKey registeryCU = Registry.CurrentUser.OpenSubKey(this.mRegistryLocation, false);
			int storedValue = (int)registeryCU.GetValue(kKeyExpStitchIndex, 0);
			stitchIndex = (uint)storedValue;
			storedValue = (int)registeryCU.GetValue(kKeyExpColorIndex, 0);
			colorIndex = (uint)storedValue;
			xOffset = (int)registeryCU.GetValue(kKeyExpXoffset, 0);
			yOffset = (int)registeryCU.GetValue(kKeyExpYoffset, 0);
			// THoopCodeNoHoop
			storedValue = (int)registeryCU.GetValue(kKeyExpHoopCode, 15);
			hoopCode = (OptimaCommands.THoopCode)storedValue;
			registeryCU.Close();
		}

		/// <summary>
		/// Reads back the saved progress, moves it forward to the start of the next color layer and
		/// converts the stitch index with GetPcStitchIndex before writing one EmbroideryLocation
		/// element with five attributes.
		/// </summary>
		public string CreateEmbroideryLocationInXml(ExpDesign expDesign)
		{
			uint stitchIndex = 0;
			uint colorIndex = 0;
			int xOffset = 0;
			int yOffset = 0;
			OptimaCommands.THoopCode hoopCode = OptimaCommands.THoopCode.hcNoHoop;
			this.RestoreEmbroideryLocation(
				ref stitchIndex, ref colorIndex,
				ref xOffset, ref yOffset, ref hoopCode);
			// before storing, adjust the position to the next layer
			expDesign.AdjustToNextColorLayer(ref stitchIndex, ref colorIndex);
			// get the tjump index of the next layer and store this instead of the stitch_index
			int pcStitchIndex = expDesign.GetPcStitchIndex((int)stitchIndex, (int)colorIndex);
			StringWriter stringWriter = new StringWriter();
			XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
			xmlWriter.Formatting = Formatting.Indented;
			xmlWriter.WriteStartElement("EmbroideryLocation");
			{
				xmlWriter.WriteAttributeString("stitchIndex", pcStitchIndex.ToString());
				xmlWriter.WriteAttributeString("colorIndex", colorIndex.ToString());
				xmlWriter.WriteAttributeString("xPos", xOffset.ToString());
				xmlWriter.WriteAttributeString("yPos", yOffset.ToString());
				xmlWriter.WriteAttributeString("hoopCode", ((int)hoopCode).ToString());
			}
			xmlWriter.WriteEndElement();
			string embroideryLocationInXml = stringWriter.ToString();
			xmlWriter.Close();
			return embroideryLocationInXml;
		}

		/// <summary>
		/// Generates the signature out of design file name and number of colors.
		/// If the file name contains a vendor tag like [abcdefgh], just the file name is used without the tag.
		/// </summary>
		/// <param name="expDesign">The exp design object.</param>
		/// <returns>The signature</returns>
		public static string CreateSignature(ExpDesign expDesign)
		{
			// Example: "Rose [abc].EXP" with 5 colors has brackets at 5 and 9, giving "Rose" +
			// ".EXP", then "rose.exp;5".
			string fileName = expDesign.DesignInfo.FileName;
			// Check if the file name contains a vendor tag.
			int index0 = fileName.IndexOf('[');
			int index1 = fileName.IndexOf(']');
			if (index0 >= 0 && index1 > 0)
			{
				// If a vendor tag is found, cut it off.
				fileName = fileName.Substring(0, index0).TrimEnd() + fileName.Substring(index1 + 1, fileName.Length - index1 - 1);
			}
			fileName = fileName.ToLower();
			return fileName + ";" + expDesign.DesignInfo.NbOfColors.ToString();
		}

		/// <summary>
		/// Returns true when the stored value is missing or unparsable (after a message), otherwise
		/// true only if it is within 0.2 of current, e.g. stored 100.1 against 100.25 passes, 100.5
		/// fails.
		/// </summary>
		public static bool VerifyGeometricCharacteristic(ref RegistryKey registeryCU, string key, float current)
		{
			float previous = 0.0f;
			try
			{
				string info = (string)registeryCU.GetValue(key);
				if (info == null)
				{
					return true;
				}
				previous = (float)Convert.ToDouble(info);
			}
			catch (System.FormatException fe)
			{
				MessageBox.Show("VerifyGeometricCharacteristic: " + fe.Message);
				return true;
			}
			previous = System.Math.Abs(current - previous);
			if (previous < 0.2)
			{
				return true;
			}
			return false;
		}
	}
	#endregion


	#region FirmDown

	/// <summary>
	/// FirmDown provides the interface to the embroidery machine.
	/// It determines the VCP connection and its COM-Port.
	/// </summary>
	public class FirmDown
	{
		// FirmDown methods enable an application to program the FPGA on the embroidery machine.
		[DllImport("FirmDown.dll", EntryPoint = "FirmDownOpen")]
		static extern private TFirmDownStatus FirmDownOpen(int id);

		/// <summary>
		/// The status-returning wrappers pass straight to the native library and assume an earlier
		/// successful FirmDownOpen.
		/// </summary>
		[DllImport("FirmDown.dll", EntryPoint = "FirmDownDoDownload")]
		internal static extern TFirmDownStatus FirmDownDoDownload([MarshalAs(UnmanagedType.Bool)] bool sync);

		[DllImport("FirmDown.dll", EntryPoint = "FirmDownIsFinished")]
		internal static extern TFirmDownStatus FirmDownIsFinished();

		[DllImport("FirmDown.dll", EntryPoint = "FirmDownProgress")]
		internal static extern ulong FirmDownProgress();

		[DllImport("FirmDown.dll", EntryPoint = "FirmDownError")]
		internal static extern TFirmDownStatus FirmDownError();

		[DllImport("FirmDown.dll", EntryPoint = "FirmDownClose")]
		internal static extern TFirmDownStatus FirmDownClose();

		private const string kKeyFTDIBUS_NT = @"System\CurrentControlSet\Services\FTDIBUS";
		private const string kKeyFTDIBUS_98 = @"Enum\FTDIBUS";
		private const string kKeyDEVICEMAP_NT = @"HARDWARE\DEVICEMAP\SERIALCOMM";
		private const string kKeyDEVICEMAP_98 = @"Enum";

		// key with name VID_0403+PID_6001 has entry PortName=""
		private const string kFriendFTDI = @"VID_0403+PID_6001";		// FTDI is holding the Chip Manufacturer
		/// <summary>
		/// These device ID prefixes are tried in different orders on the two platform paths: FTDI,
		/// Regular, Seldom on NT and Regular, FTDI, Seldom otherwise.
		/// </summary>
		private const string kFriendSeldom = @"VID_0403+PID_EB78";
		private const string kFriendRegular = @"VID_0D63+PID_01AE";

		/// <summary>
		/// Default port name until a matching port is found; on the non-NT path it is overwritten
		/// on every attempt.
		/// </summary>
		private static string comport = "COM32";
		private static TVcpStatus mVcpStatus = TVcpStatus.vsNotInstalled;

		/// <summary>
		/// Set once an NT-family system is detected and never reset within the process.
		/// </summary>
		private static bool mWinNT = false;

		public static string Comport
		{
			get { return comport; }
		}
		public static TVcpStatus VcpStatus
		{
			get { return mVcpStatus; }
		}

		/// <summary>
		/// Determines the VCP interface and the associated COM-Port.
		/// </summary>
		public static void RetrieveVcpInterface()
		{
			// Starts as "no VCP"; any registry exception along the way turns it into "not
			// installed".
			mVcpStatus = TVcpStatus.vsNoVcp;
			if (System.Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				mWinNT = true;
			}
			try
			{
				if (mWinNT)
				{
					RegistryKey driverKey = Registry.LocalMachine.OpenSubKey(kKeyFTDIBUS_NT, false);
					RegistryKey portNameKey = Registry.LocalMachine.OpenSubKey(kKeyDEVICEMAP_NT);
					string[] portList = portNameKey.GetValueNames();
					foreach (string portName in portList)
					{
						// Only serial-map value names containing VCP are considered; their data is
						// the COM port name, which must also appear as a PortName under a matching
						// device entry.
						if (portName.LastIndexOf("VCP") > -1)
						{
							string comx = (string)portNameKey.GetValue(portName, "COM32");
							int comIndex = comx.LastIndexOf("COM");
							if (comIndex > -1)
							{
								bool valid = SearchFriendlyFtdiPortsNT(comx);
								if (valid)
								{
									comport = comx;
									mVcpStatus = TVcpStatus.vsVcp;
									break;
								}
							}

						}
					}
					portNameKey.Close();
					if (driverKey != null) driverKey.Close();
				}
				else
				{   // win98 or so
					RetrieveVcpInterface98();
				}
			}
			catch (Exception)
			{
				mVcpStatus = TVcpStatus.vsNotInstalled;
			}
		}

		/// <summary>
		/// Walks the dynamic device list and takes the first entry whose hardware key starts with
		/// one of the three device prefixes, reading its PortName from the static Enum branch. With
		/// no match comport ends as an empty string.
		/// </summary>
		private static void RetrieveVcpInterface98()
		{
			RegistryKey driverKey = Registry.LocalMachine.OpenSubKey(kKeyFTDIBUS_98, false);
			mVcpStatus = TVcpStatus.vsNoVcp;
			string dynDataPath = @"Config Manager\Enum";
			RegistryKey dynData = Registry.DynData.OpenSubKey(dynDataPath);
			string[] subKeyNames = dynData.GetSubKeyNames();

			foreach (string subKeyName in subKeyNames)
			{
				string dynEntries = dynDataPath + @"\" + subKeyName;
				RegistryKey subKeyData = Registry.DynData.OpenSubKey(dynEntries);
				string friendlyHardwareKey = (string)subKeyData.GetValue("HardWareKey", "undef");
				subKeyData.Close();
				comport = ValidFtdiPortName98(friendlyHardwareKey, @"FTDIBUS\" + kFriendRegular);
				if (comport.Length > 0)
				{
					mVcpStatus = TVcpStatus.vsVcp;
					break;
				}
				comport = ValidFtdiPortName98(friendlyHardwareKey, @"FTDIBUS\" + kFriendFTDI);
				if (comport.Length > 0)
				{
					mVcpStatus = TVcpStatus.vsVcp;
					break;
				}
				comport = ValidFtdiPortName98(friendlyHardwareKey, @"FTDIBUS\" + kFriendSeldom);
				if (comport.Length > 0)
				{
					mVcpStatus = TVcpStatus.vsVcp;
					break;
				}
			}
			dynData.Close();
			if (driverKey != null) driverKey.Close();
		}

		/// <summary>
		/// Prefix test on the hardware key; only on a match is the port name read, otherwise the
		/// empty string signals no match.
		/// </summary>
		private static string ValidFtdiPortName98(string entry, string friend)
		{
			string comportName = "";
			if (entry.Length >= friend.Length && entry.Substring(0, friend.Length) == friend)
			{
				string portNameName = "Enum" + @"\" + entry;
				RegistryKey portNameKey = Registry.LocalMachine.OpenSubKey(portNameName);
				comportName = (string)portNameKey.GetValue("PortName", "");
				portNameKey.Close();
			}
			return comportName;
		}

		/// <summary>
		/// Search the comport in the FTDI VCP registry portion.
		/// </summary>
		/// <param name="comX">name of the port as seen by the application</param>
		/// <returns>true if valid, false if the comport can not be found in the registry</returns>
		private static bool SearchFriendlyFtdiPortsNT(string comX)
		{
			bool valid;
			valid = SearchValidFtdiPortNT(kFriendFTDI, comX);
			if (valid)
			{
				return valid;
			}
			valid = SearchValidFtdiPortNT(kFriendRegular, comX);
			if (valid)
			{
				return valid;
			}
			valid = SearchValidFtdiPortNT(kFriendSeldom, comX);
			return valid;
		}

		/// <summary>
		/// Looks through FTDIBUS device subkeys that start with the given prefix and checks only
		/// instance 0000's Device Parameters for a PortName equal to the requested port.
		/// </summary>
		public static bool SearchValidFtdiPortNT(string friendlyVIDPID, string comportName)
		{
			string ftdiKey = @"System\CurrentControlSet\Enum\FTDIBUS";
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(ftdiKey);
			string[] vidPIDList = regKey.GetSubKeyNames();
			bool valid = false;
			foreach (string vidPID in vidPIDList)
			{
				if (vidPID.Length >= friendlyVIDPID.Length)
				{
					if (vidPID.Substring(0, friendlyVIDPID.Length) == friendlyVIDPID)
					{
						string vidPID0 = ftdiKey + @"\" + vidPID + @"\0000\Device Parameters";
						RegistryKey ports = Registry.LocalMachine.OpenSubKey(vidPID0);
						if (ports != null)
						{
							string comName = (string)ports.GetValue("PortName", "undef");
							ports.Close();
							// if the comportName could be found, the port is valid
							if (comName == comportName)
							{
								valid = true;
								break;
							}
						}
					}
				}
			}
			regKey.Close();
			return valid;
		}
		/// <summary>
		/// Requires RetrieveVcpInterface to have found a port; otherwise it reports not connected
		/// without calling the native library.
		/// </summary>
		public static TFirmDownStatus FirmDownOpen()
		{
			if (mVcpStatus == TVcpStatus.vsVcp)
			{
				int id = OM1CommCtrl.StringToInt(comport);
				return FirmDownOpen(id);
			}
			return TFirmDownStatus.fdNotConnected;
		}
	} 
	#endregion


	/// <summary>
	/// Extends the CollectionBase class to store ExpDesign objects.
	/// </summary>
	public class ExpDesignCollection : System.Collections.CollectionBase
	{
		public ExpDesignCollection()
		{
		}
		public ExpDesign this[int index]
		{
			get { return (ExpDesign)List[index]; }
			set { List[index] = value; }
		}
		public int Add(ExpDesign expDesign)
		{
			return this.List.Add(expDesign);
		}
		public int IndexOf(ExpDesign expDesign)
		{
			return this.List.IndexOf(expDesign);
		}
		public void Insert(int index, ExpDesign expDesign)
		{
			this.List.Insert(index, expDesign);
		}
		public void Remove(ExpDesign expDesign)
		{
			this.List.Remove(expDesign);
		}
		public bool Contains(ExpDesign expDesign)
		{
			return this.List.Contains(expDesign);
		}
		/// <summary>
		/// Matches by design file name ignoring case and returns the index of the first match, or
		/// -1; unlike the other Contains it returns a position, not a bool.
		/// </summary>
		public int Contains(string name)
		{
			for (int i = 0; i < this.Count; i++)
			{
				string itemName = this[i].DesignInfo.FileName.ToLower();
				if (itemName == name.ToLower())
				{
					return i;
				}
			}
			return -1;
		}
	}
}
