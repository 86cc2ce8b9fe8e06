/*
 * Data holders for a loaded design: DesignInformation summarises it, ExpColor describes one
 * thread, and two typed CollectionBase lists hold the colours and the colour layers.
 */
using System.Collections;
using System.Drawing;

namespace EcOnPc
{
    /// <summary>
    /// What the properties of a design and its EXP data tell about it. Sizes in mm.
    /// </summary>
    public struct DesignInformation
    {
        public string FileName;
        public string Title;
        public uint NbOfStitches;
        public uint NbOfJumps;
        public uint NbOfColors;
        public float Width;
        public float Height;
        public float StartLeft;
        public float StartRight;
        public float StartTop;
        public float StartBottom;
        public OptimaCommands.THoopCode HoopType;
        public int design_start_offset_x;
        public int design_start_offset_y;
    }

    /// <summary>
    /// One thread colour of a design.
    /// </summary>
    public struct ExpColor
    {
        public Color ColorVal;
        public string Density;
        public uint ManufactureCode;
        public uint NbOfStitches;
        private string mBrandname;
        private string mDescription;

        public string Brandname
        {
            // A null that is stored, or the default of a new struct, reads back as an empty
            // string, so callers need not check for null.
            get { return mBrandname == null ? string.Empty : mBrandname; }
            set { mBrandname = value; }
        }
        public string Description
        {
            get { return mDescription == null ? string.Empty : mDescription; }
            set { mDescription = value; }
        }
    }

    /// <summary>
    /// ExpColor is a struct and is boxed in the list: the indexer returns a copy, so a changed
    /// field must be written back through the setter.
    /// </summary>
    public class ExpColorCollection : CollectionBase
    {
        public ExpColor this[int index]
        {
            get { return (ExpColor)List[index]; }
            set { List[index] = value; }
        }
        public int Add(ExpColor color)
        {
            return List.Add(color);
        }
        /// <summary>
        /// Replaces the contents with the source's entries; being structs, they are copied by
        /// value.
        /// </summary>
        public void Clone(ExpColorCollection source)
        {
            Clear();
            for (int i = 0; i < source.Count; i++)
            {
                Add(source[i]);
            }
        }
    }

    public class ExpColorLayerCollection : CollectionBase
    {
        /// <summary>
        /// Read-only indexer; layers are objects, so the returned one is shared with the list.
        /// </summary>
        public ExpColorLayer this[int index]
        {
            get { return (ExpColorLayer)List[index]; }
        }
        public int Add(ExpColorLayer layer)
        {
            return List.Add(layer);
        }
    }
}
