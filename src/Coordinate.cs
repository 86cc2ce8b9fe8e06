namespace EcOnPc
{
	using System;

	/// <summary>
	/// A point or a vector in 1/10 mm.
	/// </summary>
	public class Coordinate
	{
		private int mX;
		private int mY;

		public int X
		{
			get { return mX; }
		}
		public int Y
		{
			get { return mY; }
		}

		public Coordinate()
		{
		}
		public Coordinate(int x, int y)
		{
			SetCoordinate(x, y);
		}
		public Coordinate(float x, float y)
		{
			SetCoordinate((int)Math.Round(x), (int)Math.Round(y));
		}
		public Coordinate(Coordinate source)
		{
			SetCoordinate(source);
		}

		public void SetCoordinate(int x, int y)
		{
			mX = x;
			mY = y;
		}
		public void SetCoordinate(Coordinate source)
		{
			SetCoordinate(source.X, source.Y);
		}
		public void Add(int x, int y)
		{
			SetCoordinate(mX + x, mY + y);
		}
		public void Add(Coordinate offset)
		{
			Add(offset.X, offset.Y);
		}

		public static Coordinate operator +(Coordinate a, Coordinate b)
		{
			return new Coordinate(a.X + b.X, a.Y + b.Y);
		}
		public static Coordinate operator -(Coordinate a, Coordinate b)
		{
			return new Coordinate(a.X - b.X, a.Y - b.Y);
		}
		public static Coordinate operator /(Coordinate a, int divisor)
		{
			return new Coordinate(a.X / divisor, a.Y / divisor);
		}

		/// <summary>
		/// Splits the vector into the fewest steps whose X and Y each fit into a signed byte.
		/// The steps add up exactly to the vector.
		/// </summary>
		/// <returns>the number of steps</returns>
		public int BreakdownTo127Steps(out Coordinate[] steps)
		{
			int nbOfSteps = Math.Max((Math.Abs(mX) + 126) / 127, (Math.Abs(mY) + 126) / 127);
			steps = new Coordinate[nbOfSteps];
			for (int i = 0; i < nbOfSteps; i++)
			{
				steps[i] = new Coordinate(mX * (i + 1) / nbOfSteps - mX * i / nbOfSteps,
					mY * (i + 1) / nbOfSteps - mY * i / nbOfSteps);
			}
			return nbOfSteps;
		}

		public override bool Equals(object obj)
		{
			Coordinate other = obj as Coordinate;
			return other != null && other.X == mX && other.Y == mY;
		}
		public override int GetHashCode()
		{
			return mX * 31 + mY;
		}
		public override string ToString()
		{
			return mX.ToString() + "," + mY.ToString();
		}
	}
}
