using System;

namespace EcOnPc
{
    /// <summary>
    /// The stitches of one colour of a design: ColorLayer as the frame gets them,
    /// PcColorLayer as the PC shows them (signed deltas, both ways indexed).
    /// </summary>
    public class ExpColorLayer
    {
        // marks the stitch where the frame stops for a mega hoop section change
        public const byte kCmdHoopSectionChange = 0x10;

        public OptimaCommands.ExpFragment[] ColorLayer;
        public OptimaCommands.ExpPcFragment[] PcColorLayer;

        private Coordinate mStartpoint;
        private Coordinate mEndpoint;
        private int mNbOfStitches;
        private int mRealLayerStartIndex;

        public Coordinate Startpoint
        {
            get { return mStartpoint; }
            set { mStartpoint = value; }
        }
        public Coordinate Endpoint
        {
            get { return mEndpoint; }
            set { mEndpoint = value; }
        }
        public int NbOfStitches
        {
            get { return mNbOfStitches; }
        }
        public uint NbOfPcStitches
        {
            get { return (uint)PcColorLayer.Length; }
        }
        public int RealLayerStartIndex
        {
            get { return mRealLayerStartIndex; }
        }

        public ExpColorLayer(int size)
        {
            ColorLayer = new OptimaCommands.ExpFragment[size];
            mNbOfStitches = size;
        }

        public void SetExpColorLayer(ExpColorLayer source, int nbOfStitches)
        {
            Array.Copy(source.ColorLayer, ColorLayer, nbOfStitches);
            mNbOfStitches = nbOfStitches;
        }

        public void CreateOptimizedPcLayer(bool optimize)
        {
            // an outline layer is made larger than it needs: drop the unused entries at its end
            while (mNbOfStitches > 1 && ColorLayer[mNbOfStitches - 1].deltaX == 0 && ColorLayer[mNbOfStitches - 1].deltaY == 0
                && ColorLayer[mNbOfStitches - 1].code == 0)
            {
                mNbOfStitches--;
            }
            Array.Resize(ref ColorLayer, mNbOfStitches);
            PcColorLayer = new OptimaCommands.ExpPcFragment[mNbOfStitches];
            mRealLayerStartIndex = -1;
            for (int i = 0; i < mNbOfStitches; i++)
            {
                PcColorLayer[i].deltaX = (sbyte)ColorLayer[i].deltaX;
                PcColorLayer[i].deltaY = (sbyte)ColorLayer[i].deltaY;
                PcColorLayer[i].code = ColorLayer[i].code;
                PcColorLayer[i].idxToSource = i;
                PcColorLayer[i].index = i;
                if (mRealLayerStartIndex < 0 && ColorLayer[i].code == ExpDesign.kCmdStitch)
                {
                    mRealLayerStartIndex = i;
                }
            }
            if (mRealLayerStartIndex < 0)
            {
                mRealLayerStartIndex = 0;
            }
        }

        /// <summary>
        /// Seconds that the stitches from stitchIndex to the end of the layer take.
        /// </summary>
        public uint GetRemainingEmbroideryTime(uint stitchIndex)
        {
            return ExpDesign.CalcEmbroideryTimeExact(NbOfPcStitches - (uint)PcColorLayer[stitchIndex].index);
        }

        public void SetCodeForHoopSectionChange(int stitchIndex)
        {
            ColorLayer[stitchIndex].code |= kCmdHoopSectionChange;
        }

        public void RemoveCodeForHoopSectionChange()
        {
            for (int i = 0; i < PcColorLayer.Length; i++)
            {
                ColorLayer[PcColorLayer[i].idxToSource].code = (byte)PcColorLayer[i].code;
            }
        }
    }
}
