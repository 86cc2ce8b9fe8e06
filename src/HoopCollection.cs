/*
 * Typed wrappers over CollectionBase for command headers and hoops; each member casts to and from
 * the untyped inner List. HoopCollection adds a lookup by hoop code on top of the same list
 * operations.
 */
using System;
using System.Collections;


namespace EcOnPc
{
    public class OptimaCmdCollection : CollectionBase
    {
		public OptimaCmdCollection() {}
		public OptimaCommands.OptimaCmdHeader this[int index]
		{
			get{return (OptimaCommands.OptimaCmdHeader) List[index];}
			set{List[index] = value;}
		}
		public int Add(OptimaCommands.OptimaCmdHeader cmd)
		{
			return(List.Add(cmd));
		}
		public int IndexOf(OptimaCommands.OptimaCmdHeader cmd)
		{
			return(List.IndexOf(cmd));
		}
		public void Insert(int index, OptimaCommands.OptimaCmdHeader cmd)
		{
			List.Insert(index, cmd);
		}
		public void Remove(OptimaCommands.OptimaCmdHeader cmd)
		{
			List.Remove(cmd);
		}
		public Boolean Contains(OptimaCommands.OptimaCmdHeader cmd)
		{
			return(List.Contains(cmd));
		}
	}

	public class HoopCollection : CollectionBase
	{
		public HoopCollection() {}
		public Hoop this[int index]
		{
			get{return (Hoop) List[index];}
			set{List[index] = value;}
		}
		public int Add(Hoop hoop)
		{
			return(List.Add(hoop));
		}
		public int IndexOf(Hoop hoop)
		{
			return(List.IndexOf(hoop));
		}
		public void Insert(int index, Hoop hoop)
		{
			List.Insert(index, hoop);
		}
		public void Remove(Hoop hoop)
		{
			List.Remove(hoop);
		}
		public Boolean Contains(Hoop hoop)
		{
			return(List.Contains(hoop));
		}
		/// <summary>
		/// Scans in list order and returns the first hoop whose HoopCode equals code, so with
		/// duplicate codes the earlier entry wins; returns null when nothing matches or the
		/// collection is empty.
		/// </summary>
		public Hoop	GetHoop(OptimaCommands.THoopCode code)
		{
			for(int i = 0; i < Count; i++)
				if(this[i].HoopCode == code)
					return(this[i]);
			return(null);
		}

	}
}
