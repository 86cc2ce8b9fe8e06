using System;
using System.Drawing;

namespace EcOnPc
{
	/// <summary>
	/// /// The DesignOutline class calculates the outline of a selected embroidery design
	/// This includes the position of center, the total height, width and angular area of the design.
	/// </summary>
	public class DesignOutline
	{
		// private members
		const int mNbOfPt = 90;	// resulution of outline
		
	    private struct OutlinePoint
	    {
	        public float deg; // angle Position
	        public float zeiger; // distance from center
	        public PointF pt; // exact position
	    }

		// Interface
		/// <value>
		/// returns the height of the outline below the center.
		/// </value>
		public float Ybottom			{	get {return Math.Abs(mYbottom)/10;	}	}
		/// <value>
		/// returns the height of the outline above the center.
		/// </value>
		public float Ytop				{	get {return Math.Abs(mYtop)/10;		}	}
		/// <value>
		/// returns the distance of the outline left of the center.
		/// </value>
		public float Xleft				{	get	{return Math.Abs(mXleft)/10;	}	}
		/// <value>
		/// returns the distance of the outline right of the center.
		/// </value>
		public float Xright				{	get {return Math.Abs(mXright)/10;	}	}
		/// <value>
		/// Sets the value less than 1.0 to scale down the design (adapt it to the screen)
		/// </value>
		public float Zoom				{	get {return mZoom;	} set {mZoom=value;}}
		/// <value>
		/// returns the the total rectangle of the outline.
		/// </value>
		public RectangleF BoundRectangle	
		{
			get
			{
				// mXleft and mYtop are the signed extremes, so the origin is the left/top corner.
				// The height is negative so that, in these y-up coordinates, it reaches down to
				// mYbottom.
				RectangleF rect = new RectangleF(mXleft*mZoom + mCenter.X, 
												 mYtop*mZoom + mCenter.Y,
												 (Math.Abs(mXleft) + Math.Abs(mXright))*mZoom,
												 -(Math.Abs(mYbottom) + Math.Abs(mYtop))*mZoom);
				return rect;
			}
		}
		/// <value>
		/// returns the the current center of the outline.
		/// </value>
		public PointF	Center					{	get{return mCenter;} set{mCenter=value;}}

		/// <summary>
		/// Constructor - initializes the outline calculator.
		/// </summary>
		public DesignOutline()
		{
			mCenter = new PointF(0,0);
			// There are 90 buckets of 4 degrees each, covering the full circle around the center.
			mOutlineArray = new OutlinePoint[mNbOfPt];
		}

		/// <summary>
		/// Extract the outline of the design as an array of points for use in a drawing function.
		/// The points in this array are the points with the maximum distance to the center relative
		/// to the angle position of each array element. 
		/// </summary>
		/// <param name="arr">array of points to be returned to the client.</param>
		public void	GetOutlineArray(out Coordinate[] arr)
		{
			arr = new Coordinate[mNbOfPt];
			// try to make points transparent as far as possible
			float idleVal = 0;
			int prevailCount = 0;
			do
			{
				prevailCount+=2;
				for(int i=0;i<mNbOfPt;i++)
				{
					if(	mOutlineArray[i].pt.X==0 && 
						mOutlineArray[i].pt.Y==0 
						)
					{
						// if point 0,0 does not exist, move it to the next degree
						if(mOutlineArray[i].deg == 0)
							mOutlineArray[i].deg = 4*i-180;
						if( !(idleVal >0) && (i==0))
							prevailCount--;
					}
					else
					{
						idleVal = mOutlineArray[i].zeiger;				
					}
				}
			}while(prevailCount <2);
			// after the points have been processed, fill the array
			for(int i=0;i<mNbOfPt;i++)
			{
				// Adding 0.5 before the int cast rounds positive values to the nearest integer;
				// negative values are truncated toward zero.
				arr[i] = new Coordinate(
						(int)(mCenter.X + mOutlineArray[i].pt.X*mZoom + 0.5),
						(int)(mCenter.Y + mOutlineArray[i].pt.Y*mZoom + 0.5)
								);
			}
		}

		/// <summary>
		/// Evaluate the next Point of the Outline. This has to be called externally.
		/// </summary>
		/// <param name="pt">the point to evaluate in Outline.</param>
		public void	EvaluateOutline(PointF pt)
		{
			// stich wird hinzugefügt
			if (pt.Y < mYbottom) mYbottom = pt.Y;
			if (pt.Y > mYtop) mYtop = pt.Y;
			if (pt.X < mXleft) mXleft = pt.X;
			if (pt.X > mXright) mXright = pt.X;
			float zeiger = 0;
			float deg = 0;
			int d = 0;
			KartToDeg(pt, ref zeiger, ref deg, ref d);
			if(d<mOutlineArray.GetLength(0))
			{
				// Only the farthest point seen in each bucket is kept. Buckets start at distance 0
				// and every distance is at least about 2.83, so the first point in a bucket always
				// wins.
				if(zeiger > mOutlineArray[d].zeiger)
				{
					mOutlineArray[d].zeiger = zeiger;
					mOutlineArray[d].deg = deg;
					mOutlineArray[d].pt = pt;
				}
			}
		}

		public static void KartToDeg(PointF pt, ref float p, ref float dExact, ref int d)
		{
			
			// Each coordinate is pushed 2 units away from zero before the angle and distance are
			// taken. So the center (0,0) maps to (2,2), which is 45 degrees at a distance of about
			// 2.83.
			if (pt.X >= 0) pt.X=pt.X+2; else pt.X=pt.X-2;
			if (pt.Y >= 0) pt.Y=pt.Y+2; else pt.Y=pt.Y-2;
			double winkel = Math.Atan2(pt.Y, pt.X);
			p = (float)Math.Sqrt(pt.X*pt.X+pt.Y*pt.Y);
			dExact = (float)(winkel*180/Math.PI);
			// Buckets are 4 degrees wide: dExact runs from -180 to 180, so (dExact+180)/4 runs
			// from 0 to 90, and the modulo folds 90 back to 0. Example: (10,0) becomes (12,2),
			// which is about 9.46 degrees, and 189.46/4 rounds to bucket 47.
			d = (int)Math.Round((dExact+180)/4) % mNbOfPt;
		}
		
		// private members

		private float	mZoom = 0.1f;
		private OutlinePoint[] mOutlineArray;
		private float mYbottom, mYtop, mXleft, mXright;
		private PointF mCenter;
	}

}
