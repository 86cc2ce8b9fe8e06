/*
 * Maps a stitch's X and Y movement to a speed byte and an interval, using a 250-entry table
 * indexed by stitch length that holds an X limit and a Y limit. LoadSpeedCurveInformation fills
 * defaults and overrides them from the pt elements of SpeedStchLenCurve_CB.xml; until that
 * succeeds, both getters return fixed fallbacks.
 */
using System;
using System.Xml;
namespace EcOnPc
{
	public class SpeedCurve
	{
		private struct SpeedCurveElement
		{
			public int stchlen;
			public int x;
			public int y;
		}

		const int kSpCL = 250;
		const int kResolution = 4;
		private int mJumpCounter = 0;
		private SpeedCurveElement[] mSpeedCurve;

		// private members
		string mSpeedCurveFileName;

		// Interface

		public SpeedCurve(string workingFolder)
		{
			mSpeedCurveFileName = workingFolder +"/SpeedStchLenCurve_CB.xml";
		}

		public bool LoadSpeedCurveInformation()
		{
			// Loads only once; a later call returns true without rereading the file.
			if(mSpeedCurve != null)return true;
			XmlWrapper xmlReader = null;
			try
			{
				mSpeedCurve = new SpeedCurveElement[kSpCL];
				for(int i = 0; i < kSpCL; i++)// default maximum speed is 680
				{
					mSpeedCurve[i].stchlen = i;
					if(i < 7) { mSpeedCurve[i].x = 670; mSpeedCurve[i].y = 680; }
					else { mSpeedCurve[i].x = 154; mSpeedCurve[i].y = 128; }
				}
				xmlReader = new XmlWrapper(mSpeedCurveFileName);
				for(int index = 0;;)
				{
					string s = xmlReader.ExtractItem("pt");
					if(s.Length == 0) break;
					index = XmlConvert.ToInt32(xmlReader.GetAttribute("stchlen"));
					mSpeedCurve[index].x = XmlConvert.ToInt32( xmlReader.GetAttribute("x"));
					mSpeedCurve[index].y = XmlConvert.ToInt32( xmlReader.GetAttribute("y"));
				}
			}
			catch(FormatException)
			{
				// A malformed number drops the whole table, so both getters fall back to their
				// constants.
				mSpeedCurve = null;
				return false;
			}
			finally
			{
				if(xmlReader != null) xmlReader.Close();
			}
			return true;
		}

		public byte GetSpeed(int x, int y, int code)
		{
			if(mSpeedCurve == null) 
				return 25; // return a value in terms of 4
			// A jump and the three calls after it return 25 whatever the stitch length.
			if(code == ExpDesign.kCmdJMP_JUMP)
			{
				mJumpCounter = 3;
				return 25;
			}
			else if(mJumpCounter > 0) // Support Speed after Jumps
			{
				mJumpCounter--;
				return 25;
			}
			// The sbyte cast reads the low byte as signed, so 200 becomes -56 and then 56.
			x = Math.Abs((int)(sbyte)x);
			y = Math.Abs((int)(sbyte)y);
			if(x >= kSpCL) x = kSpCL - 1;
			if(y >= kSpCL) y = kSpCL - 1;
			byte speed;
			// The smaller limit wins; with defaults, x=3 and y=10: X limit 670 exceeds Y limit
			// 128, so speed is (128+2)/4 = 32.
			if(mSpeedCurve[x].x > mSpeedCurve[y].y)
				speed = (byte) ((mSpeedCurve[y].y+(kResolution/2)) / kResolution);
			else
				speed = (byte) ( (mSpeedCurve[x].x+(kResolution/2)) / kResolution);
			return speed;
		}
		
		
		public int GetIntervall(int x, int y)
		{
			if(mSpeedCurve == null) 
				return 50; // return a value in terms of 4
			x = Math.Abs(x);
			y = Math.Abs(y);
			if(x >= kSpCL) x = kSpCL - 1;
			if(y >= kSpCL) y = kSpCL - 1;
			int nrOfFragmentsperSec;
			// The same choice of limit divides 60000; in the example above 60000/128 gives 468.
			if(mSpeedCurve[x].x > mSpeedCurve[y].y)
				nrOfFragmentsperSec = 60000/mSpeedCurve[y].y;
			else
				nrOfFragmentsperSec = 60000/mSpeedCurve[x].x;
			return nrOfFragmentsperSec;
		}
	}
}
