/*
 * Loads raw expansion-format stitch bytes into a design model, draws it, and tracks embroidery
 * progress. The byte stream is read as two-byte signed stitch deltas, with a 0x80 byte opening a
 * four-byte control record (colour change, jump, long jump, stop). The constructor runs
 * CreateExpDesign, which first measures the design's extents with EvaluateGeometricData and then
 * splits the stream into one colour and one ExpColorLayer per colour block, filling
 * DesignInformation with counts and bounds. Two cursors are kept: the Process position (what is
 * handed out next by ProcessDesign or GetExpFragment) and the Progress position (what was reported
 * done), which the Remaining members turn into counts, percentages and times; SetProcessStart sets
 * both.
 */
using System;
using System.Drawing;

namespace EcOnPc
{
    public class ExpDesign
    {
        /// <summary>
        /// A first byte equal to 0x80 marks a four-byte ExpControl record (marker, command, x, y);
        /// any other first byte starts a two-byte ExpRapport stitch record. The same value as a
        /// command byte falls into an empty case.
        /// </summary>
        private const byte kCmdExpansion    = 0x80;
        /// <summary>
        /// The switches treat odd command values 0x01 to 0x0f as colour changes and even values
        /// 0x02 to 0x0e as jumps; kCmdStitch and kCmdJMP_JUMP are also written as codes into stored
        /// layer entries, and GetExpFragment rewrites a leading kCmdCC_JUMP to kCmdStitch.
        /// </summary>
        public const byte kCmdStitch        = 0x00;
        private const byte kCmdCC           = 0x01;
        private const byte kCmdCC_NUP       = 0x03;
        public const byte kCmdCC_JUMP       = 0x05;
        private const byte kCmdCC_JUMP_NUP  = 0x07;
        private const byte kCmdCC_OPT8      = 0x09;
        private const byte kCmdCC_NUP_OPT8  = 0x0b;
        private const byte kCmdCC_JUMP_OPT8 = 0x0d;
        private const byte kCmdCC_JUMP_NUP_OPT8  = 0x0f;
        private const byte kCmdJMP_NUP      = 0x02;
        public const byte kCmdJMP_JUMP      = 0x04;
        private const byte kCmdJMP_JUMP_NUP = 0x06;
        private const byte kCmdJMP_OPT8     = 0x08;
        private const byte kCmdJMP_NUP_OPT8 = 0x0a;
        private const byte kCmdJMP_JUMP_OPT8 = 0x0c;
        private const byte kCmdJMP_JUMP_NUP_OPT8  = 0x0e;

        private const byte kCmdTrimX             = 0x07;
        private const byte kCmdTrimY             = 0x00;

        /// <summary>
        /// A long-jump control is followed by two more bytes, so it spans six bytes; Show reads it
        /// as 16-bit offsets, the other passes only step over it.
        /// </summary>
        private const byte kCmdLongJump         = 0x82;
        private const byte kCmdStop             = 0x81;

        /// <summary>
        /// Time per stitch used by CalcEmbroideryTime and CalcEmbroideryTimeExact.
        /// </summary>
        public const float kTStitch = 0.13F;

        /// <summary>
        /// Working colours: SetActiveLayer overwrites their values, and each entry's NbOfStitches
        /// sizes its layer.
        /// </summary>
        private ExpColorCollection mExpColorList;
        /// <summary>
        /// Copy taken at the end of CreateExpDesign; ExpColorList exposes it and SetActiveLayer
        /// restores the active colour from it, so it must hold at least as many entries as
        /// mExpColorList.
        /// </summary>
        private ExpColorCollection mExpColorListOrg;
        private DesignInformation  mDesignInfo;
        /// <summary>
        /// One layer per colour, in the same order as mExpColorList.
        /// </summary>
        private ExpColorLayerCollection mExpColorLayerList;
        private byte[]      mExpData;

        /// <summary>
        /// Progress cursor: colour and stitch last reported or set as done, read by the Remaining
        /// members.
        /// </summary>
        private uint mProgressStitchIdx = 0;
        private uint mProgressColorIdx = 0;

        /// <summary>
        /// Process cursor: next colour and stitch to hand out; mProcessIdx is the byte offset in
        /// mExpData where ProcessDesign resumes, and mProcessColorStartIdx is the colour given to
        /// SetProcessStart, compared by NextColor.
        /// </summary>
        private uint mProcessColorStartIdx = 0;
        private uint mProcessColorIdx      = 0;
        private uint mProcessIdx      = 0;
        private uint mProcessStitchIdx = 0;

        /// <summary>
        /// When set, NextColor always reports false.
        /// </summary>
        private bool mSingleColor = false;

        private DesignOutline mDesignOutline;

        /// <summary>
        /// Truncates stitches * kTStitch / 60 + 1: 1000 stitches give 130 / 60 + 1 = 3.17, so 3.
        /// Zero stitches still give 1.
        /// </summary>
        public static uint CalcEmbroideryTime(uint NbOfStitches)
        {
            return (uint)((float)NbOfStitches * kTStitch / 60 + 1);
        }
        /// <summary>
        /// Rounds stitches * kTStitch to the nearest whole unit by adding 0.5 before truncating:
        /// 1000 stitches give 130.5, so 130.
        /// </summary>
        public static uint CalcEmbroideryTimeExact(uint NbOfStitches)
        {
            return (uint)((float)NbOfStitches * kTStitch + 0.5F);
        }

        /// <summary>
        /// Returns the unmodified copy, so greying done by SetActiveLayer is not visible here.
        /// </summary>
        public ExpColorCollection ExpColorList
        {
            get { return mExpColorListOrg; }
        }
        public DesignInformation DesignInfo
        {
            get { return mDesignInfo; }
            set { mDesignInfo = value; }
        }
        public ExpColorLayerCollection ExpColorLayerList
        {
            get { return mExpColorLayerList; }
        }
        public uint ProgressStitchIdx
        {
            get { return mProgressStitchIdx; }
        }
        public uint ProgressColorIdx
        {
            get { return mProgressColorIdx; }
        }
        public uint ProcessColorIdx
        {
            get { return mProcessColorIdx; }
            set { mProcessColorIdx = value; }
        }
        public uint ProcessStitchIdx
        {
            get { return mProcessStitchIdx; }
            set { mProcessStitchIdx = value; }
        }
        /// <summary>
        /// True only right after the process cursor has rolled into a later colour than the one
        /// given to SetProcessStart, which GetExpFragment does by advancing mProcessColorIdx and
        /// resetting mProcessStitchIdx to 0.
        /// </summary>
        public bool NextColor()
        {
            if (mSingleColor) return false;
            if (mProcessColorIdx > mProcessColorStartIdx && mProcessStitchIdx == 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same test as NextColor but ignores SingleColor.
        /// </summary>
        public bool NextLayerSameColor()
        {
            if (mProcessColorIdx > mProcessColorStartIdx && mProcessStitchIdx == 0)
            {
                return true;
            }
            return false;
        }
        public bool SingleColor
        {
            get { return mSingleColor; }
            set { mSingleColor = value; }
        }
        public DesignOutline DesignOutline
        {
            get { return mDesignOutline; }
        }
        /// <summary>
        /// DesignInfo is assigned before CreateExpDesign because both passes write bounds and
        /// counts into it.
        /// </summary>
        public ExpDesign(byte[] expData, ExpColorCollection expColors, DesignInformation designInfo)
        {
            mExpColorList      = new ExpColorCollection();
            mExpColorListOrg   = new ExpColorCollection();
            mExpColorLayerList = new ExpColorLayerCollection();
            mDesignOutline = new DesignOutline();
            DesignInfo = designInfo;
            CreateExpDesign(expData, expColors);
        }

        /// <summary>
        /// The number of colours already added selects the next supplied colour: the third colour
        /// block gets expColors[2]. Once the supplied list is exhausted a random grey from
        /// ShakeColors(false) is used.
        /// </summary>
        private ExpColor LoadNextColor(ExpColorCollection expColors)
        {
            if (expColors.Count > mExpColorList.Count)
            {
                return expColors[mExpColorList.Count];
            }
            ExpColor color = new ExpColor();
            color.ColorVal = ShakeColors(false);
            return color;
        }
        /// <summary>
        /// Shows one layer in its original colour and every other layer in Gainsboro; an index
        /// outside the list greys every layer.
        /// </summary>
        public void SetActiveLayer(int index)
        {
            for(int i = 0 ; i < mExpColorList.Count; i++)
            {
                ExpColor color = mExpColorList[i];
                if (i == index)
                {
                    color.ColorVal = mExpColorListOrg[i].ColorVal;
                }
                else
                {
                    color.ColorVal = System.Drawing.Color.Gainsboro;
                }
                mExpColorList[i] = color;
            }
        }
        /// <summary>
        /// First pass over the bytes: accumulates every stitch and control delta from origin (0,0)
        /// and feeds each point to mDesignOutline to find the extents. Long jumps are stepped over
        /// without moving the point.
        /// </summary>
        public void EvaluateGeometricData()
        {
            if (mExpData.Length <= 0)
            {
                return;
            }

            int len = 0;
            int i;
            // unsafe is needed for sizeof on the record structs, whose sizes of 4 and 2 bytes set
            // the step through the stream.
            unsafe
            {
                PointF p0 = new PointF(0, 0);
                ExpControl expCtrl = new ExpControl();
                ExpRapport expRapport;
                for (i = 0; i < mExpData.Length; i += len)
                {
                    expCtrl.exp = mExpData[i];
                    if (expCtrl.exp == kCmdExpansion)
                    {
                        // A control record cut off by the end of the data ends the scan.
                        if (i + 3 >= mExpData.Length) break;
                        expCtrl.cmd = mExpData[i + 1];
                        expCtrl.x = (sbyte)mExpData[i + 2];
                        expCtrl.y = (sbyte)mExpData[i + 3];
                        if (expCtrl.cmd == kCmdLongJump)
                        {
                            len = sizeof(ExpControl) + sizeof(ExpRapport);
                            continue;
                        }

                        p0.Y += expCtrl.y;
                        p0.X += expCtrl.x;
                        mDesignOutline.EvaluateOutline(p0);
                        len = sizeof(ExpControl);
                    }
                    else
                    {
                        if (i + 1 >= mExpData.Length) break;
                        expRapport.x = (sbyte)mExpData[i];
                        expRapport.y = (sbyte)mExpData[i + 1];
                        p0.Y += expRapport.y;
                        p0.X += expRapport.x;
                        mDesignOutline.EvaluateOutline(p0);
                        len = sizeof(ExpRapport);
                    }
                }
            }

            // Height and width add the absolute extents: top 50 and bottom -30 give a height of
            // 80. CreateExpDesign reads these to place the start of its second pass.
            mDesignInfo.StartBottom   = mDesignOutline.Ybottom;
            mDesignInfo.StartTop      = mDesignOutline.Ytop;
            mDesignInfo.StartRight    = mDesignOutline.Xright;
            mDesignInfo.StartLeft     = mDesignOutline.Xleft;
            mDesignInfo.Height = Math.Abs(mDesignInfo.StartTop) + Math.Abs(mDesignInfo.StartBottom); ;
            mDesignInfo.Width = Math.Abs(mDesignInfo.StartLeft) + Math.Abs(mDesignInfo.StartRight);
        }
        /// <summary>
        /// Second pass that builds the model: it starts the walk at an offset derived from the
        /// first pass's bounds, collects each colour block's non-zero deltas into a scratch layer,
        /// and on every colour change turns the collected entries into a finished ExpColor and
        /// ExpColorLayer. Counts and bounds in DesignInfo are then rewritten from this pass.
        /// </summary>
        public void CreateExpDesign(byte[] expData, ExpColorCollection expColors)
        {
            mExpData = expData;

            EvaluateGeometricData();

            // Fresh outline so the second pass's extents, measured from the shifted start, replace
            // those of the first pass.
            mDesignOutline = new DesignOutline();

            int i;
            int len = 0;
            unsafe
            {
                // Every record is at least two bytes, so Length / 2 entries hold any one colour
                // block; the buffer is reused for each colour, writing at the colour's running
                // NbOfStitches.
                ExpColorLayer colorLayer = new ExpColorLayer(mExpData.Length / 2);

                ExpColor color = LoadNextColor(expColors);
                ExpRapport expRapport;
                ExpControl expCtrl = new ExpControl();

                // With no data the method returns here, before any colour or layer is added and
                // before the original copy is taken, so both colour lists stay empty and
                // NbOfColors is not set.
                if (mExpData.Length <= 0)
                {
                    return;
                }

                // Start point is ten times half the size minus ten times the right (or top)
                // extent. With Width 200 and StartRight 120, X = 1000 - 1200 = -200.
                PointF p0  = new PointF(10 * mDesignInfo.Width / 2 - 10 * mDesignInfo.StartRight, 10 * mDesignInfo.Height / 2 - 10 * mDesignInfo.StartTop);
                // Offsets smaller than one unit are snapped to zero.
                if (Math.Abs(p0.X) < 1.0)
                {
                    p0.X = 0;
                }
                if (Math.Abs(p0.Y) < 1.0)
                {
                    p0.Y = 0;
                }

                mDesignOutline.EvaluateOutline(p0);

                // Counters start at zero; every jump and every stitch record below increments one
                // of them, including those with zero offset.
                mDesignInfo.NbOfStitches = 0;
                mDesignInfo.NbOfJumps = 0;
                colorLayer.Startpoint = new Coordinate(p0.X, p0.Y);
                for (i = 0; i < mExpData.Length; i += len)
                {
                    expCtrl.exp = mExpData[i];
                    if (expCtrl.exp == kCmdExpansion)
                    {
                        if (i + 3 >= mExpData.Length) break;
                        expCtrl.cmd = mExpData[i + 1];
                        expCtrl.x = (sbyte)mExpData[i + 2];
                        expCtrl.y = (sbyte)mExpData[i + 3];

                        len = sizeof(ExpControl);
                        switch (expCtrl.cmd)
                        {
                            // A doubled 0x80 marker consumes four bytes and does nothing.
                            case kCmdExpansion:
                                break;

                            case kCmdCC:
                            case kCmdCC_NUP:
                            case kCmdCC_JUMP:
                            case kCmdCC_JUMP_NUP:
                            case kCmdCC_OPT8:
                            case kCmdCC_NUP_OPT8:
                            case kCmdCC_JUMP_OPT8:
                            case kCmdCC_JUMP_NUP_OPT8:
                                {
                                    // A colour change closes the current block: the colour is
                                    // stored and a layer is built from the scratch buffer and the
                                    // colour's NbOfStitches, spanning the block's start point to
                                    // the current position.
                                    mExpColorList.Add(color);
                                    ExpColorLayer ecl = new ExpColorLayer((int)color.NbOfStitches);
                                    ecl.SetExpColorLayer(colorLayer, (int)color.NbOfStitches);
                                    ecl.Startpoint  = colorLayer.Startpoint;
                                    ecl.Endpoint    = new Coordinate(p0.X, p0.Y);
                                    ecl.CreateOptimizedPcLayer(false);                                
                                    mExpColorLayerList.Add(ecl);

                                    // The change's own offset moves the position only after the
                                    // finished layer's end point was taken.
                                    if ((expCtrl.x != 0) || (expCtrl.y != 0))
                                    {
                                        p0.Y += expCtrl.y;
                                        p0.X += expCtrl.x;
                                        mDesignOutline.EvaluateOutline(p0);
                                    }
                                    colorLayer.Startpoint = new Coordinate(p0.X, p0.Y); // start of next layer = end + offset of the last jump
                                    color = LoadNextColor(expColors);

                                    // The offset becomes the first entry of the new colour, as a
                                    // jump, written after LoadNextColor so it lands in the new
                                    // colour's count. The cast to byte keeps the sbyte bit pattern
                                    // in an unchecked context, so -3 is stored as 253;
                                    // GetNextStitchOffset casts back through sbyte.
                                    if ((expCtrl.x != 0) || (expCtrl.y != 0))
                                    {
                                        colorLayer.ColorLayer[color.NbOfStitches].deltaX = (byte)expCtrl.x;
                                        colorLayer.ColorLayer[color.NbOfStitches].deltaY = (byte)expCtrl.y;
                                        colorLayer.ColorLayer[color.NbOfStitches].code = kCmdJMP_JUMP;
                                        color.NbOfStitches++;
                                    }
                                    // Counted even when the offset is zero and nothing was stored.
                                    mDesignInfo.NbOfJumps++;
                                }
                                break;
                            case kCmdJMP_NUP:
                            case kCmdJMP_JUMP:
                            case kCmdJMP_JUMP_NUP:
                            case kCmdJMP_OPT8:
                            case kCmdJMP_NUP_OPT8:
                            case kCmdJMP_JUMP_OPT8:
                            case kCmdJMP_JUMP_NUP_OPT8:
                                {
                                    // Zero-length jumps are counted but not stored.
                                    if ((expCtrl.y != 0) || (expCtrl.x != 0))
                                    {
                                        colorLayer.ColorLayer[color.NbOfStitches].deltaX = (byte)expCtrl.x;
                                        colorLayer.ColorLayer[color.NbOfStitches].deltaY = (byte)expCtrl.y;
                                        colorLayer.ColorLayer[color.NbOfStitches].code = kCmdJMP_JUMP;
                                        color.NbOfStitches++;

                                        p0.Y += expCtrl.y;
                                        p0.X += expCtrl.x;
                                        mDesignOutline.EvaluateOutline(p0);
                                    }
                                    mDesignInfo.NbOfJumps++;
                                }
                                break;
                            // Long jumps take six bytes here and neither move the position nor add
                            // entries.
                            case kCmdLongJump:
                                len += sizeof(ExpRapport);
                                break;
                            // Stop and any other command are skipped as four-byte records.
                            default:
                                break;
                        }
                        // Control records never fall through to the stitch code below.
                        continue;
                    }
                    // A lone trailing byte ends the walk.
                    if (i + 1 >= mExpData.Length) break;
                    expRapport.x = (sbyte)mExpData[i];
                    expRapport.y = (sbyte)mExpData[i + 1];

                    // Zero-delta stitches are counted in NbOfStitches but not stored in the layer.
                    if ((expRapport.y != 0) || (expRapport.x != 0))
                    {
                        colorLayer.ColorLayer[color.NbOfStitches].deltaX = (byte)expRapport.x;
                        colorLayer.ColorLayer[color.NbOfStitches].deltaY = (byte)expRapport.y;
                        colorLayer.ColorLayer[color.NbOfStitches].code = kCmdStitch;
                        color.NbOfStitches++;

                        p0.Y += expRapport.y;
                        p0.X += expRapport.x;
                        mDesignOutline.EvaluateOutline(p0);
                    }

                    len = sizeof(ExpRapport);
                    mDesignInfo.NbOfStitches++;
                }
                // A final block without stored entries gets one zero stitch, so the last layer is
                // never empty; it is counted as one stitch.
                if (color.NbOfStitches == 0)
                {
                    colorLayer.ColorLayer[color.NbOfStitches].deltaX = 0;
                    colorLayer.ColorLayer[color.NbOfStitches].deltaY = 0;
                    colorLayer.ColorLayer[color.NbOfStitches].code = kCmdStitch;
                    color.NbOfStitches++;
                    mDesignInfo.NbOfStitches++;
                }

                // The last block has no closing colour change, so it is finished here.
                mExpColorList.Add(color);
                ExpColorLayer ecl2 = new ExpColorLayer((int)color.NbOfStitches);
                ecl2.SetExpColorLayer(colorLayer, (int)color.NbOfStitches);
                ecl2.Startpoint = colorLayer.Startpoint;
                ecl2.Endpoint   = new Coordinate(p0.X, p0.Y);
                ecl2.CreateOptimizedPcLayer(false);
                mExpColorLayerList.Add(ecl2);
            }
            // NbOfColors equals the number of blocks, that is colour changes plus one.
            mDesignInfo.NbOfColors = (uint)mExpColorList.Count;

            mDesignInfo.StartBottom   = mDesignOutline.Ybottom;
            mDesignInfo.StartTop      = mDesignOutline.Ytop;
            mDesignInfo.StartRight    = mDesignOutline.Xright;
            mDesignInfo.StartLeft     = mDesignOutline.Xleft;

            mDesignInfo.Height = Math.Abs(mDesignInfo.StartTop) + Math.Abs(mDesignInfo.StartBottom); ;
            mDesignInfo.Width  = Math.Abs(mDesignInfo.StartLeft) + Math.Abs(mDesignInfo.StartRight);

            // The original copy is taken last, after every NbOfStitches count is final.
            mExpColorListOrg.Clone(mExpColorList);

        }
        /// <summary>
        /// Shared by all instances.
        /// </summary>
        private static Random mRandom = new Random();
        /// <summary>
        /// Returns an opaque random colour. With color false one random byte is used for red, green
        /// and blue, giving a grey such as FF404040 for 0x40; with true the green and blue bytes
        /// are drawn separately.
        /// </summary>
        public static Color ShakeColors(bool color)
        {
            System.UInt32 answer = 0xff000000;

            System.UInt32 base_color = (System.UInt32) mRandom.Next(256);
            if (color)
            {
                answer += (System.UInt32)((base_color * 256 + mRandom.Next(256)) * 256 + mRandom.Next(256));
            }
            else
            {
                answer += (base_color * 256 + base_color) * 256 + base_color;
            }
            return Color.FromArgb((int)answer);
        }
        /// <summary>
        /// Scale from design units to drawing units. Unless mKset holds a non-negative override,
        /// the rectangle is converted from pixels to millimetres with the DPI (25.4 mm per inch),
        /// divided by the design size plus a margin on each side, and the smaller ratio is taken so
        /// the design fits both ways, then divided by 10. rect's width and height are replaced by
        /// the rounded millimetre sizes. Example: 400 x 300 px at 100 dpi is 101.6 x 76.2 mm; with
        /// a 100 x 50 design and margin 5, kX = 0.924, kY = 1.27, so 0.0924 is returned.
        /// </summary>
        private float GetK(float dpiX, float dpiY, ref System.Drawing.Rectangle rect, float margin)
        {
            if (mKset < 0.0)
            {
                //scaling to mm
                float sizeX = rect.Width / dpiX * 25.4F;
                float sizeY = rect.Height / dpiY * 25.4F;

                float kY = sizeY / (float)(mDesignInfo.Height + 2 * margin);
                float kX = sizeX / (float)(mDesignInfo.Width + 2 * margin);

                rect.Width = (int)(sizeX + 0.5);
                rect.Height = (int)(sizeY + 0.5);
                if (kX < kY)
                {
                    return kX / 10;
                }
                else
                {
                    return kY / 10;
                }
            }
            else
            {
                return mKset / 10;
            }
        }

        /// <summary>
        /// Scale used by the last Show call; mKset below zero means GetK computes the scale from
        /// the rectangle.
        /// </summary>
        private float mK = -1;
        private float mKset = -1;

        /// <summary>
        /// Appends a closed black layer that traces the hoop outline. A lead-in from the last
        /// layer's end point to the first outline point is split by BreakdownTo127Steps into jump
        /// entries, then each edge, including the one from the last point back to the first, is
        /// split into stitch entries. Needs at least one existing layer, since it reads the layer
        /// at NbOfColors - 1 before incrementing NbOfColors.
        /// </summary>
        public void SetHoopOutlineAsColorLayer(Hoop hoop)
        {
            Coordinate[] crd;
            hoop.GetOutlineRelativeToCenter(out crd);
            ExpColor col = new ExpColor();
            col.ColorVal = System.Drawing.Color.Black;
            col.Description = "hoopOutline";

            Coordinate[] corners;

            Coordinate offset = crd[0] - new Coordinate(mExpColorLayerList[(int)this.mDesignInfo.NbOfColors - 1].Endpoint);

            int nbOfUsedRectangles = offset.BreakdownTo127Steps(out corners);
            this.mDesignInfo.NbOfJumps += (uint)nbOfUsedRectangles;
            this.mDesignInfo.NbOfColors++;

            // Room for up to 20 pieces per edge plus the lead-in jumps.
            ExpColorLayer colorLayer = new ExpColorLayer(crd.Length * 20 + nbOfUsedRectangles);
            //create control codes for first jump
            colorLayer.Startpoint = crd[0];
            // Start and end are both the first outline point because the outline closes on itself.
            colorLayer.Endpoint = crd[0];

            int i = 0;
            for (i = 0; i < nbOfUsedRectangles; i++)
            {
                colorLayer.ColorLayer[i].deltaX = (byte)corners[i].X;
                colorLayer.ColorLayer[i].deltaY = (byte)corners[i].Y;
                colorLayer.ColorLayer[i].code = ExpDesign.kCmdJMP_JUMP;
            }
            int idx = nbOfUsedRectangles;
            for (i = 0; i < crd.Length; i++)
            {
                // The modulo closes the polygon: the last point connects back to crd[0].
                Coordinate vector = crd[(i + 1) % crd.Length] - crd[i];
                nbOfUsedRectangles = vector.BreakdownTo127Steps(out corners);
                for (int j = 0; j < nbOfUsedRectangles; j++)
                {
                    colorLayer.ColorLayer[idx].deltaX = (byte)corners[j].X;
                    colorLayer.ColorLayer[idx].deltaY = (byte)corners[j].Y;
                    colorLayer.ColorLayer[idx].code = ExpDesign.kCmdStitch;
                    idx++;
                }
            }
            col.NbOfStitches = (uint)idx;
            colorLayer.CreateOptimizedPcLayer(false);
            mDesignInfo.NbOfStitches += (uint)(idx - colorLayer.RealLayerStartIndex);
            mExpColorList.Add(col);
            // Added to the original list too, because that copy was taken at construction and
            // SetActiveLayer indexes it by position in mExpColorList.
            mExpColorListOrg.Add(col);
            mExpColorLayerList.Add(colorLayer);
        }
        /// <summary>
        /// Same construction as SetHoopOutlineAsColorLayer, but traces mDesignOutline. Zoom and
        /// Center are reset first because Show sets them to its drawing scale and centre.
        /// </summary>
        public void SetDesignOutlineAsColorLayer()
        {
            this.DesignOutline.Zoom = 1.0F;
            this.DesignOutline.Center = new PointF(0.0F, 0.0F);
            Coordinate[] crd;
            this.DesignOutline.GetOutlineArray(out crd);
            ExpColor col = new ExpColor();
            col.ColorVal = System.Drawing.Color.Black;
            col.Description = "designOutline";

            Coordinate[] corners;

            Coordinate offset = crd[0] - new Coordinate(mExpColorLayerList[(int)this.mDesignInfo.NbOfColors - 1].Endpoint);

            int nbOfUsedRectangles = offset.BreakdownTo127Steps(out corners);
            this.mDesignInfo.NbOfJumps += (uint)nbOfUsedRectangles;
            this.mDesignInfo.NbOfColors++;

            // Room for up to 10 pieces per edge plus the lead-in jumps.
            ExpColorLayer colorLayer = new ExpColorLayer(crd.Length * 10 + nbOfUsedRectangles);
            //create control codes for first jump
            colorLayer.Startpoint = crd[0];
            colorLayer.Endpoint = crd[0];

            int i = 0;
            for (i = 0; i < nbOfUsedRectangles; i++)
            {
                colorLayer.ColorLayer[i].deltaX = (byte)corners[i].X;
                colorLayer.ColorLayer[i].deltaY = (byte)corners[i].Y;
                colorLayer.ColorLayer[i].code = ExpDesign.kCmdJMP_JUMP;
            }
            int idx = nbOfUsedRectangles;
            for (i = 0; i < crd.Length; i++)
            {
                Coordinate vector = crd[(i + 1) % crd.Length] - crd[i];
                nbOfUsedRectangles = vector.BreakdownTo127Steps(out corners);
                for (int j = 0; j < nbOfUsedRectangles; j++)
                {
                    colorLayer.ColorLayer[idx].deltaX = (byte)corners[j].X;
                    colorLayer.ColorLayer[idx].deltaY = (byte)corners[j].Y;
                    colorLayer.ColorLayer[idx].code = ExpDesign.kCmdStitch;
                    idx++;
                }
            }
            col.NbOfStitches = (uint)idx;
            colorLayer.CreateOptimizedPcLayer(false);
            mDesignInfo.NbOfStitches += (uint)(idx - colorLayer.RealLayerStartIndex);
            mExpColorList.Add(col);
            mExpColorListOrg.Add(col);
            mExpColorLayerList.Add(colorLayer);
        }

        /// <summary>
        /// Draws the raw data: fills rect, scales with GetK, starts at the centre of the now
        /// millimetre-sized rect and draws one line per stitch record in the current colour. Jumps
        /// and colour changes move the position without drawing; y is subtracted because screen y
        /// grows downward. Finally the outline's bounding rectangle is drawn with the same scale
        /// and centre. Colours come from mExpColorList, so greying from SetActiveLayer shows here.
        /// </summary>
        public void Show(System.Drawing.Graphics gr, Rectangle rect, float margin)
        {
            ExpRapport expRapport;
            ExpControl expCtrl = new ExpControl();

            int i;
            int len=0;
            int clridx = 0;
            bool first = true;
            if (mExpData.Length == 0)
            {
                return;
            }
            SolidBrush pb = new SolidBrush(Color.WhiteSmoke);
            gr.FillRectangle(pb, rect);
            pb.Dispose();

            //limitation to mm
            Size szMax = new Size(rect.Right, rect.Bottom);
            Size szMin = new Size(rect.Left, rect.Top);

            mK = GetK(gr.DpiX, gr.DpiY, ref rect, margin);

            // Integer halves of the millimetre size, so a width of 101 gives 50.
            PointF p0 = new PointF(rect.Width / 2, rect.Height /2);
            PointF pc0 = new PointF(rect.Width / 2, rect.Height / 2);

            PointF p1 = new PointF(0, 0);
            Pen pen = new Pen(mExpColorList[clridx].ColorVal, 0.1F);
            unsafe
            {
                for (i = 0; i < mExpData.Length; i+=len)
                {
                    expCtrl.exp = mExpData [i];
                    if (expCtrl.exp == kCmdExpansion)
                    {
                        if (i + 3 >= mExpData.Length) break;
                        expCtrl.cmd = mExpData [i+1];
                        expCtrl.x = (sbyte)mExpData[i+2];
                        expCtrl.y = (sbyte)mExpData[i+3];
                        len = sizeof(ExpControl);
                        switch(expCtrl.cmd)
                        {
                            case kCmdExpansion:
                                break;

                            case kCmdCC:
                            case kCmdCC_NUP:
                            case kCmdCC_JUMP:
                            case kCmdCC_JUMP_NUP:
                            case kCmdCC_OPT8:
                            case kCmdCC_NUP_OPT8:
                            case kCmdCC_JUMP_OPT8:
                            case kCmdCC_JUMP_NUP_OPT8:
                                // Advance to the next colour only while one exists; extra colour
                                // changes keep the last pen colour.
                                if (clridx + 1 < mExpColorList.Count)
                                {
                                    clridx++;
                                    pen.Color = mExpColorList[clridx].ColorVal;
                                }
                                p0.Y -= mK * expCtrl.y;
                                p0.X += mK * expCtrl.x;
                                break;
                            case kCmdJMP_NUP:
                            case kCmdJMP_JUMP:
                            case kCmdJMP_JUMP_NUP:
                            case kCmdJMP_OPT8:
                            case kCmdJMP_NUP_OPT8:
                            case kCmdJMP_JUMP_OPT8:
                            case kCmdJMP_JUMP_NUP_OPT8:
                                p0.Y -= mK * expCtrl.y;
                                p0.X += mK * expCtrl.x;
                                break;
                            // Long jump: the control's x and y bytes are the high and low parts of
                            // a 16-bit X offset and the next two bytes form the Y offset, each
                            // byte signed; bytes 0x01, 0x10 give 1 * 256 + 16 = 272 units, and
                            // 0x01, 0xF0 give 256 - 16 = 240.
                            case kCmdLongJump:
                                // A long jump cut off by the end of data consumes the rest, which
                                // ends the loop.
                                if (i + 5 >= mExpData.Length)
                                {
                                    len = mExpData.Length - i;
                                    break;
                                }
                                p0.X += ((float)expCtrl.x * 256 * mK) + ((float)expCtrl.y * mK);
                                expRapport.x = (sbyte)mExpData [i+4];
                                expRapport.y = (sbyte)mExpData [i+5];
                                p0.Y -= ((float)expRapport.x * 256 * mK) + ((float)expRapport.y * mK);
                                len += sizeof(ExpRapport);
                                break;
                            case kCmdStop:
                                // When the stop record ends exactly at the end of the data, len
                                // grows by one, which still ends the loop.
                                if (mExpData.Length != i + len) break;
                                ++len;
                                break;
                            default:
                                break;
                        }
                        continue;
                    }
                    if (i + 1 >= mExpData.Length) break;
                    expRapport.x = (sbyte)mExpData[i];
                    expRapport.y = (sbyte)mExpData[i+1];
 
                    len = sizeof(ExpRapport);
                    p1 = new PointF(p0.X,p0.Y);
                    p0.Y -= mK * expRapport.y;
                    p0.X += mK * expRapport.x;
                    gr.DrawLine(pen, p1,p0);
                    if (first)
                    {
                        first = false;
                    }
                }
            }
            // Half-transparent black (alpha 0x7f) for the outline box.
            Pen pen1 = new Pen(Color.FromArgb(0x7f000000), 0.1F);
            // These settings stay on mDesignOutline; SetDesignOutlineAsColorLayer resets them.
            this.mDesignOutline.Zoom = mK;
            this.mDesignOutline.Center = pc0;
            RectangleF recf = this.mDesignOutline.BoundRectangle;
            gr.DrawRectangle(pen1, recf.Left, recf.Top, recf.Width, recf.Height);
            pen.Dispose();
            pen1.Dispose();
        }

        /// <summary>
        /// Total records counted by CreateExpDesign and the outline layers: jumps plus stitches,
        /// zero-length ones included.
        /// </summary>
        public uint NbOfStitches
        {
            get { return mDesignInfo.NbOfJumps + mDesignInfo.NbOfStitches; }
        }
        /// <summary>
        /// The returned value is built only from per-layer estimates: GetRemainingEmbroideryTime(0)
        /// of every layer after the current colour plus the current layer's estimate from
        /// mProgressStitchIdx. mProgressColorIdx must index an existing layer.
        /// </summary>
        public uint RemainingEmbroideryTime
        {
            get {
                int nbOfIdleSteps = (int)CalcEmbroideryTimeExact(NbOfStitches);
                for (uint i = 0; i < mProgressColorIdx; i++)
                {
                    nbOfIdleSteps -= (int)CalcEmbroideryTimeExact(GetNbOfStitchesOfColor(i));
                }
                nbOfIdleSteps -= (int)CalcEmbroideryTimeExact(mProgressStitchIdx);

                nbOfIdleSteps = 0;  // we are working on the PC coordinates and remaining embroidery time 
                                    // of another colors it useless

                // calculate embroidery time of all remaining color segments
                for (uint i = mProgressColorIdx + 1; i < mExpColorLayerList.Count; i++)
                {
                    nbOfIdleSteps += (int)(mExpColorLayerList[(int)i].GetRemainingEmbroideryTime(0));
                }

                // calculate embroidery time of current segment with the 
                // PC stitch coordinates. This prediction is more accurate 
                // because the PC does not optimize the coordinates 
                nbOfIdleSteps += (int)(mExpColorLayerList[(int)mProgressColorIdx].GetRemainingEmbroideryTime(mProgressStitchIdx));

                return (uint)nbOfIdleSteps;
            }
        }
        /// <summary>
        /// Divides by 60, adds 1 and truncates: 150 gives 3, and 0 gives 1.
        /// </summary>
        public uint GetRemainingEmbroideryTimeMin()
        {
            uint min = (uint)((float)RemainingEmbroideryTime / 60 + 1);
            return min;
        }
        /// <summary>
        /// Same conversion for a whole layer, counted from its first entry.
        /// </summary>
        public uint GetEmbroideryTimeOfColorMin(uint clrIndex)
        {
            uint min = (uint)((float)mExpColorLayerList[(int)clrIndex].GetRemainingEmbroideryTime(0) / 60 + 1);
            return min;
        }

        /// <summary>
        /// Total minus every finished colour minus the current stitch index minus one, so the
        /// stitch at the progress index counts as done. Example: 1000 total, colour 0 with 300,
        /// progress at colour 1 stitch 99 gives 1000 - 300 - 99 - 1 = 600.
        /// </summary>
        public uint RemainingNbOfStitches
        {
            get
            {
                uint diff = NbOfStitches;
                for (uint i = 0; i < mProgressColorIdx; i++)
                {
                    diff -= GetNbOfStitchesOfColor(i);
                }
                diff = diff - mProgressStitchIdx - 1;
                if (diff < 0)
                {
                    return 0;
                }
                return diff;
            }
        }
        public float RemainingPercent
        {
            get
            {
                // With the example above, 600 of 1000 gives 60.0; rounding keeps one decimal.
                double val = 100.0 * RemainingNbOfStitches / NbOfStitches;
                val = Math.Round(val, 1);
                return (float)val;
            }
        }

        /// <summary>
        /// Only the PC layer estimate from the current progress stitch is returned.
        /// </summary>
        public uint RemainingEmbroideryTimeOfCurrentColor
        {
            get
            {
                int t = (int)(CalcEmbroideryTimeExact(GetNbOfStitchesOfColor(mProgressColorIdx)) - CalcEmbroideryTimeExact(mProgressStitchIdx));

                // use PC coordinates because they predict embroidery time better
                t = (int)(mExpColorLayerList[(int)mProgressColorIdx].GetRemainingEmbroideryTime(mProgressStitchIdx));

                return (uint)t;
            }
        }
        public uint RemainingNbOfStitchesOfCurrentColor
        {
            get
            {
                // Signed arithmetic lets the last stitch yield 0: 300 stitches at index 299 give
                // 300 - 299 - 1 = 0, and indexes past the end clamp to 0.
                int diff = (int)GetNbOfStitchesOfColor(mProgressColorIdx) - (int)mProgressStitchIdx - 1;
                if (diff < 0)
                {
                    return 0;
                }
                return (uint)diff;
            }
        }
        public float RemainingPercentOfCurrentColor
        {
            get
            {
                // For a colour with no stitches the division is 0.0 / 0 in double and yields NaN
                // rather than throwing.
                double val = 100.0 * RemainingNbOfStitchesOfCurrentColor / GetNbOfStitchesOfColor(mProgressColorIdx);
                val = Math.Round(val, 1);
                return (float)val;
            }
        }
        /// <summary>
        /// True only for a five-character description starting with "Cut ", such as "Cut 1"; an
        /// index outside the colour list gives false.
        /// </summary>
        public bool IsCutWork(uint clrIndex)
        {
            bool ret = false;
            if (clrIndex < mExpColorList.Count)
            {
                string str = mExpColorList[(int)clrIndex].Description;
                if (str.Length == 5)
                {
                    ret = (str.Substring(0, 4) == "Cut ");
                }
            }
            return ret;
        }
        /// <summary>
        /// Out-of-range indexes give 0 instead of throwing.
        /// </summary>
        public uint GetNbOfStitchesOfColor(uint clrIndex)
        {
            uint nb = 0;
            if (clrIndex < mExpColorList.Count)
            {
                nb = mExpColorList[(int)clrIndex].NbOfStitches;
            }
            return nb;
        }
        public uint NbOfStitchesOfCurrentColor
        {
            get { return GetNbOfStitchesOfColor(mProgressColorIdx); }
        }

        /// <summary>
        /// Copies raw stream records, not prepared layer entries, into fragment, continuing from
        /// the byte offset where the previous call stopped when clrIndex and stitchIndex match the
        /// saved process cursor; any other request restarts the scan at byte 0 with the counters
        /// set to the requested colour and stitch. Copying ends when fragment is full or a colour
        /// change moves the colour counter past the requested colour; that colour-change record is
        /// copied as the last entry. Returns the colour's remaining stitches capped at
        /// fragment.Length, or 0, not the number of entries written.
        /// </summary>
        public uint ProcessDesign(uint clrIndex, uint stitchIndex, OptimaCommands.ExpFragment [] fragment)
        {
            ExpControl expCtrl = new ExpControl();
            uint nb = GetNbOfStitchesOfColor(clrIndex);
            uint idx = 0;
            uint scIdx = 0;
            uint stIdx = 0;
            uint len = 0;
            if (nb > 0 && nb > stitchIndex)
            {
                nb -= stitchIndex;
                if (nb > fragment.Length)
                {
                    nb = (uint)fragment.Length;
                }
                if (mProcessColorIdx != clrIndex || mProcessStitchIdx != stitchIndex)
                {
                    mProcessIdx         = 0;
                    mProcessColorIdx    = clrIndex;
                    mProcessStitchIdx   = stitchIndex;
                }
                stIdx = mProcessStitchIdx;
                scIdx = mProcessColorIdx;
                unsafe
                {
                    while (mProcessIdx < mExpData.Length)
                    {
                        expCtrl.exp = mExpData[mProcessIdx];
                        if (expCtrl.exp == kCmdExpansion)
                        {
                            // A control record cut off by the end of data stops the copy.
                            if (mProcessIdx + 3 >= mExpData.Length) break;
                            expCtrl.cmd = mExpData[mProcessIdx + 1];
                            expCtrl.x = (sbyte)mExpData[mProcessIdx + 2];
                            expCtrl.y = (sbyte)mExpData[mProcessIdx + 3];
                            len = (uint)sizeof(ExpControl);
                            switch (expCtrl.cmd)
                            {
                                case kCmdExpansion:
                                    break;

                                case kCmdCC:
                                case kCmdCC_NUP:
                                case kCmdCC_JUMP:
                                case kCmdCC_JUMP_NUP:
                                case kCmdCC_OPT8:
                                case kCmdCC_NUP_OPT8:
                                case kCmdCC_JUMP_OPT8:
                                case kCmdCC_JUMP_NUP_OPT8:
                                    // A colour change bumps the colour counter; the check below
                                    // then ends the copy.
                                    scIdx++;
                                    if (scIdx >= mProcessColorIdx && stIdx >= mProcessStitchIdx)
                                    { 
                                        fragment[idx].code   = expCtrl.cmd;
                                        fragment[idx].deltaY = (byte)expCtrl.y;
                                        fragment[idx].deltaX = (byte)expCtrl.x;
                                        fragment[idx].RPM    = 100;
                                        idx++;
                                    }
                                    stIdx++;
                                    break;
                                case kCmdJMP_NUP:
                                case kCmdJMP_JUMP:
                                case kCmdJMP_JUMP_NUP:
                                case kCmdJMP_OPT8:
                                case kCmdJMP_NUP_OPT8:
                                case kCmdJMP_JUMP_OPT8:
                                case kCmdJMP_JUMP_NUP_OPT8:
                                    if (scIdx >= mProcessColorIdx && stIdx >= mProcessStitchIdx)
                                    {
                                        fragment[idx].code   = expCtrl.cmd;
                                        fragment[idx].deltaY = (byte)expCtrl.y;
                                        fragment[idx].deltaX = (byte)expCtrl.x;
                                        fragment[idx].RPM    = 100;
                                        idx++;
                                    }
                                    stIdx++;
                                    break;
                                // Long jumps are skipped without producing an entry.
                                case kCmdLongJump:
                                    len += (uint)sizeof(ExpRapport);
                                    break;
                                case kCmdStop:
                                    if (mExpData.Length != (mProcessIdx + len)) break;
                                    ++len;
                                    break;
                                default:
                                    break;
                            }
                        }
                        else
                        {
                            if (mProcessIdx + 1 >= mExpData.Length) break;
                            ExpRapport expRapport;
                            expRapport.x = (sbyte)mExpData[mProcessIdx];
                            expRapport.y = (sbyte)mExpData[mProcessIdx + 1];
                            len = (uint)sizeof(ExpRapport);
                            if (scIdx >= mProcessColorIdx && stIdx >= mProcessStitchIdx)
                            {
                                fragment[idx].deltaY = (byte)expRapport.y;
                                fragment[idx].deltaX = (byte)expRapport.x;
                                fragment[idx].RPM    = 100;
                                idx++;
                            }
                            stIdx++;
                        }
                        // Both exits below leave the loop before mProcessIdx is advanced, so the
                        // addition after the loop steps past the last copied record.
                        if (idx >= fragment.Length)
                        {
                            break;
                        }
                        if (scIdx > mProcessColorIdx)
                        {
                            // The colour counter now names the next colour, so the stitch counter
                            // restarts at 0.
                            stIdx = 0;
                            break;
                        }
                        mProcessIdx += len;
                    }
                    mProcessIdx += len;
                    // Saving the counters lets the next call with these values resume at
                    // mProcessIdx instead of rescanning.
                    mProcessColorIdx = scIdx;
                    mProcessStitchIdx = stIdx;
                }
            }
            else
            {
                // Nothing is copied and the cursor is left unchanged.
                nb = 0;
            }

            return nb;
        }

        /// <summary>
        /// Stores the reported stitch count of the current colour as the progress index, clamped to
        /// the colour's last stitch: a report of 60 for a 50-stitch colour becomes 49, and a colour
        /// with no stitches gives 0. Returns true only when the index moved forward.
        /// </summary>
        public bool SetEmbroideryProgress(uint nbOfStitches)
        {
            bool bHalfMinute = false;
            uint nbStOfCurrColor = GetNbOfStitchesOfColor(mProgressColorIdx);

            if (nbOfStitches >= nbStOfCurrColor)
            {
                nbOfStitches = Math.Max(nbStOfCurrColor, 1) - 1;
            }

            if (mProgressStitchIdx < nbOfStitches)
            {
                bHalfMinute = true;
            }
            if (mProgressStitchIdx > nbOfStitches)
            {
                bHalfMinute = false;
            }
            mProgressStitchIdx = nbOfStitches;
            return bHalfMinute;
        }
        /// <summary>
        /// Maps an index into the current layer's PC entries back to a source stitch through
        /// idxToSource, clamping the PC index to the last entry and the result to the colour's last
        /// stitch.
        /// </summary>
        public void SetEmbroideryProgressWithPcIndex(uint pcIndex)
        {
            uint nbOfPCStitches = (uint)mExpColorLayerList[(int)mProgressColorIdx].PcColorLayer.Length;

            if (pcIndex >= nbOfPCStitches)
            {
                pcIndex = nbOfPCStitches - 1;
            }
            mProgressStitchIdx = (uint)mExpColorLayerList[(int)mProgressColorIdx].PcColorLayer[pcIndex].idxToSource;

            uint nbStOfCurrColor = GetNbOfStitchesOfColor(mProgressColorIdx);

            if (mProgressStitchIdx >= nbStOfCurrColor)
            {
                mProgressStitchIdx = nbStOfCurrColor - 1;
            }

        }

        /// <summary>
        /// Sets both cursors to the given position, clamping the colour to the last colour and the
        /// stitch to that colour's last stitch (0 for an empty colour), and records the start
        /// colour used by NextColor. Starting from colour 0 stitch 0 calls
        /// RemoveCodeForHoopSectionChange on every layer.
        /// </summary>
        public void SetProcessStart(uint stitchIndex, uint colorIndex)
        {
            mProgressColorIdx = colorIndex;
            if (mProgressColorIdx >= DesignInfo.NbOfColors)
            {
                mProgressColorIdx = DesignInfo.NbOfColors - 1;
            }
            mProgressStitchIdx = stitchIndex;
            if (mProgressStitchIdx >= GetNbOfStitchesOfColor(mProgressColorIdx))
            {
                mProgressStitchIdx = Math.Max(GetNbOfStitchesOfColor(mProgressColorIdx), 1) - 1;
            }

            mProcessStitchIdx = mProgressStitchIdx;
            mProcessColorIdx = mProgressColorIdx;
            mProcessColorStartIdx = mProcessColorIdx;

            if (mProcessColorIdx == 0 && mProcessStitchIdx == 0)
            {
                for (int i = 0; i < ExpColorLayerList.Count; i++)
                {
                    this.ExpColorLayerList[i].RemoveCodeForHoopSectionChange();
                }
            }

        }

        /// <summary>
        /// Moves a position on or past the last stitch of a colour to stitch 0 of the next colour,
        /// if one exists, then clamps. Example: a 100-stitch colour 0 with stitchIndex 99 becomes
        /// colour 1, stitch 0; on the last colour it stays at 99.
        /// </summary>
        public void AdjustToNextColorLayer(ref uint stitchIndex, ref uint colorIndex)
        {
            if (colorIndex >= DesignInfo.NbOfColors)
            {
                colorIndex = DesignInfo.NbOfColors - 1;
            }

            if ((stitchIndex+1 >= GetNbOfStitchesOfColor(colorIndex)) && (colorIndex + 1 < DesignInfo.NbOfColors))
            {
                colorIndex++;
                stitchIndex = 0;
            }
            if (stitchIndex >= GetNbOfStitchesOfColor(colorIndex))
            {
                stitchIndex = GetNbOfStitchesOfColor(colorIndex) - 1;
            }
        }

        /// <summary>
        /// Copies prepared layer entries from the process cursor into fragment and advances the
        /// cursor. The progress cursor is first set to where this fragment starts, and clrIndex and
        /// fragmentIndex are overwritten to match the cursor, fragmentIndex being the stitch index
        /// divided by OM1_FRAGMENT_SIZE. Returns the number of entries copied, fewer than
        /// fragment.Length when the layer ends.
        /// </summary>
        public int GetExpFragment(ref int clrIndex, ref int fragmentIndex, OptimaCommands.ExpFragment [] fragment)
        {
            int i;
            mProgressColorIdx   = mProcessColorIdx;
            mProgressStitchIdx  = mProcessStitchIdx;
            if (mProcessColorIdx != (uint)clrIndex)
            {
                clrIndex = (int)mProcessColorIdx;
            }
            if (clrIndex >= ExpColorLayerList.Count)
            {
                clrIndex = ExpColorLayerList.Count - 1;
            }
            if ((mProcessStitchIdx / OptimaCommands.OM1_FRAGMENT_SIZE) != fragmentIndex)
            {
                fragmentIndex = (int)(mProcessStitchIdx / OptimaCommands.OM1_FRAGMENT_SIZE);
            }
            for (i = 0; i < fragment.Length; i++)
            {
                int j = i + (int)mProcessStitchIdx;
                if (j >= ExpColorLayerList[(int)mProcessColorIdx].ColorLayer.Length)
                {
                    break;
                }
                fragment[i] = ExpColorLayerList[(int)mProcessColorIdx].ColorLayer[j];
                // A fragment that opens with kCmdCC_JUMP sends it as a plain stitch code instead.
                if ((i == 0) && (fragment[i].code == ExpDesign.kCmdCC_JUMP))
                {
                    fragment[i].code = ExpDesign.kCmdStitch;
                }
                fragment[i].RPM = 100;

            }
            mProcessStitchIdx += (uint)i;
            // Rolling into the next colour with stitch 0 is the state NextColor and
            // ColorLayerFinished test for.
            if (mProcessStitchIdx >= ExpColorLayerList[(int)mProcessColorIdx].ColorLayer.Length)
            {
                mProcessColorIdx++;
                mProcessStitchIdx = 0;
            }

            return i;
        }
        /// <summary>
        /// True when the process cursor has just rolled to the start of a layer and progress is
        /// within six stitches of the current colour's end: for 200 stitches, progress index 194 or
        /// later qualifies.
        /// </summary>
        public bool ColorLayerFinished()
        {
            if (mProcessStitchIdx == 0)
            {
                uint stitches = GetNbOfStitchesOfColor(mProgressColorIdx);
                if (mProgressStitchIdx + 6 >= stitches)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// No clamping: ProgressStitchIdx must be a valid index into the current PC layer.
        /// </summary>
        public int GetPcStitchIndexOfCurrentColor()
        {
            return this.ExpColorLayerList[(int)this.ProgressColorIdx].PcColorLayer[this.ProgressStitchIdx].index;
        }
        /// <summary>
        /// Adds to co the current layer's start point and the PC deltas before the current stitch's
        /// PC index; with endOfStitch the current stitch's delta is added too. co is accumulated
        /// into, so the result is its initial value plus that position.
        /// </summary>
        public void CalculatePositionOfCurrentStitch(Coordinate co, bool endOfStitch)
        {
            int lastIdx = 0;
            int i = (int)this.ProgressColorIdx;
            co.Add(this.ExpColorLayerList[i].Startpoint);
            lastIdx = this.ExpColorLayerList[i].PcColorLayer[this.ProgressStitchIdx].index;
            if (endOfStitch)
            {
                lastIdx++;
            }
            for (int j = 0; j < lastIdx; j++)
            {
                co.Add(this.ExpColorLayerList[i].PcColorLayer[j].deltaX, this.ExpColorLayerList[i].PcColorLayer[j].deltaY);
            }
        }

        /// <summary>
        /// Steps through layer entries one at a time, returning each entry's delta as signed values
        /// through the sbyte cast. Passing colour 0 stitch 0 starts from the progress cursor
        /// instead. Returns false when the position is past the data and also after the final entry
        /// of the final layer, so that last offset is filled in even though false is returned.
        /// </summary>
        public bool GetNextStitchOffset(ref int colorIndex, ref int stitchIndex, Coordinate offset)
        {
            if ((stitchIndex == 0) && (colorIndex == 0))
            {
                colorIndex = (int)this.mProgressColorIdx;
                stitchIndex = (int)this.mProgressStitchIdx;
            }

            offset.SetCoordinate(0, 0);
            if (colorIndex >= this.ExpColorLayerList.Count)
            {
                return false;
            }
            if (stitchIndex >= this.ExpColorLayerList[colorIndex].NbOfStitches)
            {
                return false;
            }

            offset.SetCoordinate((int)(sbyte)this.ExpColorLayerList[colorIndex].ColorLayer[stitchIndex].deltaX, (int)(sbyte)this.ExpColorLayerList[colorIndex].ColorLayer[stitchIndex].deltaY);

            stitchIndex++;
            if (this.ExpColorLayerList[colorIndex].NbOfStitches <= stitchIndex)
            {
                stitchIndex = 0;
                colorIndex++;
                if (colorIndex >= this.ExpColorLayerList.Count)
                {
                    return false;
                }

            }
            return true;
        }
        /// <summary>
        /// Clamps colour and stitch, then returns the PC index of that stitch.
        /// </summary>
        public int GetPcStitchIndex(int stitchIndex, int colorIndex)
        {
            int ret = 0;

            if (colorIndex >= this.DesignInfo.NbOfColors)
            {
                colorIndex = (int)this.DesignInfo.NbOfColors-1;
            }

            if (stitchIndex >= this.ExpColorLayerList[colorIndex].PcColorLayer.Length)
            {
                stitchIndex = this.ExpColorLayerList[colorIndex].PcColorLayer.Length - 1;
            }
            ret = this.ExpColorLayerList[colorIndex].PcColorLayer[stitchIndex].index;

            return ret;
        }


        /// <summary>
        /// Four-byte control record: the 0x80 marker, the command, and signed x and y offsets.
        /// </summary>
        private struct ExpControl
        {
            public byte exp;
            public byte cmd;
            public sbyte x;
            public sbyte y;
        }
        /// <summary>
        /// Two-byte stitch record of signed x and y offsets; also the trailing half of a long jump.
        /// </summary>
        private struct ExpRapport
        {
            public sbyte x;
            public sbyte y;
        }
    }
}
