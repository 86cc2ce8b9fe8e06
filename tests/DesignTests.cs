/*
 * Loads two designs and checks what the design layer makes of them: counts, sizes, colours and
 * layers, drawing, the XML the GUI gets, the fragments sent to the frame while embroidering,
 * stitch positions, outline layers, and the embroidery location kept in the registry. One design
 * is the shipped house sample; the other is the bar, whose EXP and XML files the constructor
 * writes into a temporary folder. Most results are joined by J into one string, so a single
 * assertion covers many values. Each test loads its designs anew, since calls such as
 * SetProcessStart, SetActiveLayer or adding an outline layer change a loaded design.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace EcOnPc.Tests
{
	// The sample, a house: 2 jumps from its centre, blue walls (16 stitches), a jump, a door (5); colour change; 2 jumps, a red roof (8); 20 x 30 mm.
	// "Bar": a stitch that does not move, a green zigzag of 2400 stitches, a long jump that goes nowhere; colour change; a jump, a cut square (4); 14 x 30 mm.
	public class DesignTests : IDisposable
	{
		static readonly string SampleXml = MainScreen.WorkingFolder.FullName + "/sample/sample.xml";
		/// <summary>
		/// xUnit builds a new instance of the class for each test, so each test gets its own
		/// folder, and Dispose deletes it with all its files.
		/// </summary>
		readonly string mFolder = Path.GetTempPath() + "EcOnPcDesignTests" + Guid.NewGuid().ToString("N");
		readonly string mBarXml;

		public DesignTests()
		{
			Directory.CreateDirectory(mFolder);
			// The EXP data opens with one stitch of 0,0; each stitch is a byte pair of X and Y
			// delta in 0.1 mm.
			List<byte> exp = new List<byte> { 0, 0 };
			for (int i = 0; i < 2400; i++)
			{
				// Stitch i moves X by +60 when i is even and by -60 when it is odd. It moves Y by
				// +3 for stitches 0 to 99, by -3 for the next 100, and so on. Those 100 steps of 3
				// make the 300, or 30 mm, of height. The 24 runs of 100 and the alternating X
				// bring the zigzag back to its start, which is why layer 0 both starts and ends at
				// -70,-150.
				exp.Add((byte)(i % 2 == 0 ? 60 : -60));
				exp.Add((byte)((i / 100) % 2 == 0 ? 3 : -3));
			}
			// These bytes carry what the class comment lists after the zigzag, from the long jump
			// through the colour change to the square.
			exp.AddRange(new byte[] { 0x80, 0x82, 0, 0, 0, 0, 0x80, 0x01, 0, 0, 0x80, 0x04, 100, 0, 0, 40, 40, 0, 0, 0xd8, 0xd8, 0 });
			// The name carries a bracketed tag, which the signature assertions later expect to be
			// dropped.
			File.WriteAllBytes(mFolder + "/Bar [shop42].exp", exp.ToArray());
			mBarXml = mFolder + "/bar.xml";
			// Written as UTF-8 so the umlauts of the title survive. The second thread has an empty
			// density, code and brand, and only its description names it.
			File.WriteAllText(mBarXml, "<design><adx_exp_name value='Bar [shop42].exp'/><no_stitches value='2405'/><no_jumps value='1'/>"
				+ "<no_colour_changes value='1'/><title value='Grüne Säule'/><thread_list><thread><thrd_color value='40960'/><thrd_density value='60'/>"
				+ "<thrd_code value='M11-47'/><thrd_brand value='Madeira'/><thrd_description value='Green'/></thread><thread><thrd_color value='16777215'/>"
				+ "<thrd_density value=''/><thrd_code value=''/><thrd_brand value=''/><thrd_description value='Cut 2'/></thread></thread_list></design>",
				Encoding.UTF8);
		}

		public void Dispose()
		{
			Directory.Delete(mFolder, true);
		}

		/// <summary>
		/// Formats with the invariant culture, so a decimal such as 58.4 compares with a dot on any
		/// machine.
		/// </summary>
		static string J(params object[] values)
		{
			return string.Join("|", Array.ConvertAll(values, v => Convert.ToString(v, CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// Returns a new zeroed buffer on each call, so any entry a call does not fill reads as
		/// 0,0,0,0.
		/// </summary>
		static OptimaCommands.ExpFragment[] Fragment()
		{
			return new OptimaCommands.ExpFragment[OptimaCommands.OM1_FRAGMENT_SIZE];
		}

		/// <summary>
		/// Prints the deltas as signed bytes, so 0xd8 reads as -40, followed by the code and the
		/// RPM.
		/// </summary>
		static string F(OptimaCommands.ExpFragment f)
		{
			return (sbyte)f.deltaX + "," + (sbyte)f.deltaY + "," + f.code + "," + f.RPM;
		}

		/// <summary>
		/// Zoom 1 and centre 0,0 are set before BoundRectangle is read, so the rectangle comes out
		/// in 0.1 mm around the design centre. The expected values give it its top edge as Y and a
		/// negative height.
		/// </summary>
		static string Info(ExpDesign d)
		{
			DesignInformation i = d.DesignInfo;
			ExpColorLayer l0 = d.ExpColorLayerList[0], l1 = d.ExpColorLayerList[1];
			d.DesignOutline.Zoom = 1;
			d.DesignOutline.Center = new PointF(0, 0);
			RectangleF r = d.DesignOutline.BoundRectangle;
			return J(i.Title, i.FileName, i.NbOfStitches, i.NbOfJumps, i.NbOfColors, i.Width, i.Height, i.StartLeft, i.StartRight, i.StartTop,
				i.StartBottom, r.X, r.Y, r.Width, r.Height, l0.ColorLayer.Length, l0.Startpoint, l0.Endpoint, l0.RealLayerStartIndex,
				l1.ColorLayer.Length, l1.Startpoint, l1.Endpoint, l1.RealLayerStartIndex);
		}

		[Fact]
		public void LoadsDesignWithItsColorLayers()
		{
			ExpDesign house = MainScreen.LoadDesign(SampleXml);
			// For the house, the 29 stitches are 16 + 5 + 8, and the 6 jumps are 2 + 1 + 2 jumps
			// plus the colour change. Layer 0 holds 2 + 16 + 1 + 5 = 24 entries, and its first
			// stitch is entry 2, after the two jumps. Layer 1 holds 2 + 8 = 10 entries.
			Assert.Equal("House|sample.exp|29|6|2|20|30|10|10|15|15|-100|150|200|-300|24|0,0|20,-150|2|10|20,-150|-100,50|2", Info(house));
			ExpColor blue = house.ExpColorList[0], red = house.ExpColorList[1];
			// Entry 18 of layer 0 is the jump that follows the 2 jumps and the 16 wall stitches.
			// As loaded it has RPM 0; GetExpFragment later sends it with RPM 100.
			Assert.Equal("80,0,4,0|ff1e64b4|40|3611|Isacord|Blue|24|ffc81e1e|1903|10", J(F(house.ExpColorLayerList[0].ColorLayer[18]),
				blue.ColorVal.Name, blue.Density, blue.ManufactureCode, blue.Brandname, blue.Description, blue.NbOfStitches, red.ColorVal.Name,
				red.ManufactureCode, red.NbOfStitches));

			// the stitch that does not move counts for the design, not for its layer; a colour change counts as a jump
			ExpDesign bar = MainScreen.LoadDesign(mBarXml);
			// Layer 1 ends at 30,-150, which is 100 right of its start, because the square closes
			// on itself after the 100,0 jump.
			Assert.Equal("Gruene Saeule|Bar [shop42].exp|2405|2|2|14|30|7|7|15|15|-70|150|140|-300|2400|-70,-150|-70,-150|0|5|-70,-150|30,-150|1",
				Info(bar));
			// letters and dashes leave the thread code, a white thread is shown light blue, "Cut n" marks a cut layer with tool n
			ExpColor green = bar.ExpColorList[0], cut = bar.ExpColorList[1];
			// thrd_color 40960 is 0x00A000, which shows as ff00a000, and M11-47 keeps only 1147.
			Assert.Equal("ff00a000|1147|ffddddff|Cut 2|Cut 2|2|False|True", J(green.ColorVal.Name, green.ManufactureCode, cut.ColorVal.Name,
				cut.Brandname, cut.Description, cut.ManufactureCode, bar.IsCutWork(0), bar.IsCutWork(1)));
		}

		/// <summary>
		/// Draws the design into a 200 x 200 bitmap with millimetre page units and counts the
		/// pixels that match the colour exactly, so the thresholds in the callers are only lower
		/// bounds.
		/// </summary>
		static int Pixels(ExpDesign d, Color color)
		{
			using (Bitmap bitmap = new Bitmap(200, 200))
			using (Graphics gr = Graphics.FromImage(bitmap))
			{
				gr.PageUnit = GraphicsUnit.Millimeter;
				d.Show(gr, new Rectangle(0, 0, 200, 200), 2);
				int n = 0;
				for (int x = 0; x < bitmap.Width; x++)
					for (int y = 0; y < bitmap.Height; y++)
						if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) n++;
				return n;
			}
		}

		[Fact]
		public void ShowsStitchesInTheirColours()
		{
			Color blue = Color.FromArgb(30, 100, 180), red = Color.FromArgb(200, 30, 30);
			ExpDesign house = MainScreen.LoadDesign(SampleXml);
			Assert.True(Pixels(house, blue) > 20 && Pixels(house, red) > 20);
			// the active layer keeps its colour, the others are drawn grey; the design's colour list stays
			house.SetActiveLayer(1);
			// Once layer 1 is active, no pixel may keep the blue of layer 0, while Gainsboro
			// pixels must appear.
			Assert.True(Pixels(house, blue) == 0 && Pixels(house, red) > 20 && Pixels(house, Color.Gainsboro) > 20);
			Assert.Equal(blue.ToArgb(), house.ExpColorList[0].ColorVal.ToArgb());

			ExpDesign bar = MainScreen.LoadDesign(mBarXml);
			// The second colour is the light blue that the cut layer is shown in.
			Assert.True(Pixels(bar, Color.FromArgb(0, 160, 0)) > 100 && Pixels(bar, Color.FromArgb(0xdd, 0xdd, 0xff)) > 5);
		}

		static string V(XmlNode node, params string[] paths)
		{
			return J(Array.ConvertAll(paths, p => (object)node.SelectSingleNode(p).Attributes["value"].Value));
		}

		static string Coords(XmlNode thread)
		{
			List<string> parts = new List<string>();
			foreach (XmlNode p in thread.SelectNodes("coord/p")) parts.Add(p.Attributes["t"].Value);
			return string.Join(",", parts.ToArray());
		}

		static XmlDocument Doc(string xml)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc;
		}

		[Fact]
		public void DescribesDesignForTheGui()
		{
			ExpDesign house = MainScreen.LoadDesign(SampleXml), bar = MainScreen.LoadDesign(mBarXml);
			ExpDesignCollection designs = new ExpDesignCollection();
			designs.Add(house);
			designs.Add(bar);
			// Index 1 marks the bar as the active design. The list written holds a single
			// design_item, the bar's, and number_of_designs is 1.
			XmlDocument doc = Doc(ExpToXml.CreateDesignListInXml(designs, 1));
			XmlNode item = doc.SelectSingleNode("/DesignList/design_list/design_item");
			XmlNodeList threads = item.SelectNodes("thread_list/thread");
			// The cut thread is written as light blue with code 2, and its brand and description
			// are both "Cut " without the tool number that ExpColor keeps.
			Assert.Equal("true|1|Gruene Saeule|2407|2|6|7|15|30|14|0,160,0|1147|221,221,255|2|Cut |Cut ", item.Attributes["active"].Value + "|" + V(doc, "/DesignList/number_of_designs") + "|"
				+ V(item, "name", "no_stitches", "no_colours", "embroidery_time", "start_to_left", "start_to_top", "height", "width") + "|"
				+ V(threads[0], "thrd_color", "thrd_code") + "|" + V(threads[1], "thrd_color", "thrd_code", "thrd_brand", "thrd_description"));
			Assert.Single(doc.SelectNodes("//design_item"));
			doc = Doc(ExpToXml.CreateEmptyDesignListInXml());
			Assert.Equal("<DesignList><number_of_designs value=\"0\" /></DesignList>", doc.OuterXml);

			doc = Doc(ExpToXml.CreateDesignInXmlFast(house, false));
			XmlNode roof = doc.SelectSingleNode("/Design/thread_list/thread[2]");
			// start_stitch 3 is one above the roof layer's RealLayerStartIndex of 2, just as the
			// bar's 1 is one above its index 0.
			Assert.Equal("House|200,30,30|1903|10|1|20,-150|-100,50|3", V(doc, "/Design/name") + "|" + V(roof, "thrd_color", "thrd_code",
				"no_stitches", "embroidery_time", "start_position", "end_position", "start_stitch"));
			// Jump entries carry a j prefix. The ten deltas sum to -120,200, and 20,-150 plus
			// -120,200 gives -100,50, the end_position above.
			Assert.Equal("j-60,100,j-60,100,50,50,50,50,50,-50,50,-50,-50,0,-50,0,-50,0,-50,0", Coords(roof));

			// a long layer is written in parts of some 1000 characters; every stitch of a cut layer is written as a jump (not for v2)
			StringBuilder zigzag = new StringBuilder();
			for (int i = 0; i < 2400; i++) zigzag.Append((i == 0 ? "" : ",") + (i % 2 == 0 ? "60," : "-60,") + ((i / 100) % 2 == 0 ? "3" : "-3"));
			doc = Doc(ExpToXml.CreateDesignInXmlFast(bar, false));
			XmlNode green = doc.SelectSingleNode("/Design/thread_list/thread[1]");
			Assert.Equal("2400|6|-70,-150|1", V(green, "no_stitches", "embroidery_time", "end_position", "start_stitch"));
			// Coords joins every p part back into the full zigzag, while the first p holds only
			// its first part, of 1001 to 1006 characters.
			Assert.Equal(zigzag.ToString(), Coords(green));
			Assert.InRange(green.SelectSingleNode("coord/p").Attributes["t"].Value.Length, 1001, 1006);
			// After the 100,0 jump, four sides of 40 close the square, which matches the bar's
			// endpoint of 30,-150.
			Assert.Equal("j100,0,j0,40,j40,0,j0,-40,j-40,0", Coords(doc.SelectSingleNode("/Design/thread_list/thread[2]")));
			doc = Doc(ExpToXml.CreateDesignInXmlFast(bar, true));
			// With v2 the same entries come without the j prefix.
			Assert.Equal("100,0,0,40,40,0,0,-40,-40,0", Coords(doc.SelectSingleNode("/Design/thread_list/thread[2]")));

			// progress at the top of the roof: 5 of 10 roof entries and 29 of 35 design entries done
			house.SetProcessStart(4, 1);
			Coordinate position = new Coordinate(0, 0);
			house.CalculatePositionOfCurrentStitch(position, false);
			// The percentages are the remaining shares: (10 - 5) / 10 = 50 and (35 - 29) / 35 =
			// 17.1. The 17.1f is converted with the current culture, unlike the invariant J. Y 150
			// is the roof top: 20,-150 plus -60,100, -60,100, 50,50 and 50,50 gives 0,150.
			Assert.Equal("embroideryProgress\" stitchIndex = \"4\" colorIndex = \"1\" retColor = \"1\" retDesign = \"1\" percentColor = \"50\" percentDesign = \""
				+ 17.1f + "\" nbStitchColor = \"10\" nbStitchDesign = \"35\" doneStitch = \"29\" doneStitchColor = \"5\" xPos = \"0\" yPos = \"150\" ",
				ExpToXml.GetProgressInXml(house, position));
			// The large hoop is written with hoop code 15.
			Assert.Equal("<RecommendedHoop hoopCode=\"15\" name=\"LargeHoop\" grid=\"noGrid\" />",
				Doc(ExpToXml.CreateRecommendedHoopInfoInXml(OptimaCommands.THoopCode.hcLargeHoop, "LargeHoop")).OuterXml);
		}

		[Fact]
		public void FollowsDesignWhileEmbroidering()
		{
			ExpDesign house = MainScreen.LoadDesign(SampleXml);
			OptimaCommands.ExpFragment[] fragment = Fragment();
			int clr = 0, fragmentIndex = 0;
			// From layer 0, stitch 0, one GetExpFragment call sends the whole 24-entry layer with
			// RPM 100 and moves the process position on to layer 1, stitch 0.
			house.SetProcessStart(0, 0);
			Assert.Equal(24, house.GetExpFragment(ref clr, ref fragmentIndex, fragment));
			Assert.Equal("-50,-75,4,100|80,0,4,100|0,-50,0,100|1|0|False", J(F(fragment[0]), F(fragment[18]), F(fragment[23]), house.ProcessColorIdx,
				house.ProcessStitchIdx, house.ColorLayerFinished()));
			// the frame reports its progress: forward, beyond the layer's end, back
			Assert.Equal("True|True|23|True|False", J(house.SetEmbroideryProgress(15), house.SetEmbroideryProgress(30), house.ProgressStitchIdx,
				house.ColorLayerFinished(), house.SetEmbroideryProgress(10)));
			// After the progress calls, the next call sends the 10 roof entries.
			// SetEmbroideryProgressWithPcIndex then holds a PC index of 50 at 9, the roof's last
			// entry.
			Assert.Equal(10, house.GetExpFragment(ref clr, ref fragmentIndex, fragment));
			house.SetEmbroideryProgressWithPcIndex(50);
			Assert.Equal("1|-60,100,4,100|-50,0,0,100|9", J(clr, F(fragment[0]), F(fragment[9]), house.ProgressStitchIdx));

			// ProcessDesign walks the EXP data itself, the colour change ends a colour's part
			OptimaCommands.ExpFragment[] raw = Fragment();
			// ProcessDesign returns 24 but also writes a 25th entry at raw[24], the colour change
			// with code 1.
			Assert.Equal(24u, house.ProcessDesign(0, 0, raw));
			Assert.Equal("80,0,4,100|0,0,1,100|1|0", J(F(raw[18]), F(raw[24]), house.ProcessColorIdx, house.ProcessStitchIdx));
			Assert.Equal(10u, house.ProcessDesign(1, 0, raw = Fragment()));
			// Nothing follows the last colour: raw[10] stays as Fragment left it, with RPM 0.
			Assert.Equal("-60,100,4,100|-50,0,0,100|0,0,0,0", J(F(raw[0]), F(raw[9]), F(raw[10])));

			// a section change mark stays unless the design starts from its beginning; a layer longer than a fragment goes in two
			ExpDesign bar = MainScreen.LoadDesign(mBarXml);
			// Sets the 0x10 section change bit on zigzag entry 2100.
			bar.ExpColorLayerList[0].SetCodeForHoopSectionChange(2100);
			bar.SetProcessStart(1000, 0);
			// From stitch 1000, the colour has 1399 = 2400 - 1001 stitches left, which is 58.3 %
			// of 2400. The design has 1406 left, which is 58.4 % of the 2407 that the GUI list
			// shows. 183 s give 4 minutes.
			Assert.Equal("183|4|1406|58.4|1399|58.3", J(bar.RemainingEmbroideryTime, bar.GetRemainingEmbroideryTimeMin(), bar.RemainingNbOfStitches,
				bar.RemainingPercent, bar.RemainingNbOfStitchesOfCurrentColor, bar.RemainingPercentOfCurrentColor));
			clr = 0;
			fragmentIndex = 0;
			// Entries 1000 to 2399 go out in one fragment. fragment[1100] is entry 2100: it is
			// even, so +60, and 2100 / 100 = 21 is odd, so -3. Its code is 16, because the mark is
			// kept.
			Assert.Equal(1400, bar.GetExpFragment(ref clr, ref fragmentIndex, fragment));
			Assert.Equal("60,3,0,100|60,-3,16,100|1", J(F(fragment[0]), F(fragment[1100]), bar.ProcessColorIdx));
			bar.SetProcessStart(0, 0);
			// From the start, 313 s give 6 minutes, and the current colour alone takes 312.
			Assert.Equal("313|6|312", J(bar.RemainingEmbroideryTime, bar.GetRemainingEmbroideryTimeMin(), bar.RemainingEmbroideryTimeOfCurrentColor));
			// Started from the beginning, the layer goes out in parts of 2000 and 400 entries. clr
			// and fragmentIndex carry over from the earlier calls and come out as 0 and 1, the
			// second part of colour 0.
			Assert.Equal(2000, bar.GetExpFragment(ref clr, ref fragmentIndex, fragment));
			Assert.Equal(400, bar.GetExpFragment(ref clr, ref fragmentIndex, fragment));
			// fragment[100] is entry 2100 again, now with code 0, so the mark is gone.
			// fragment[399] is entry 2399: odd, so -60, and 23 is odd, so -3.
			Assert.Equal("1|0|1|60,-3,0,100|-60,-3,0,100", J(fragmentIndex, clr, bar.ProcessColorIdx, F(fragment[100]), F(fragment[399])));
			// The five entries of the cut square close out the design.
			Assert.Equal(5, bar.GetExpFragment(ref clr, ref fragmentIndex, fragment));
			// a colour of fewer than six stitches is finished once it is sent
			Assert.Equal("1|0|100,0,4,100|True", J(clr, fragmentIndex, F(fragment[0]), bar.ColorLayerFinished()));
			Assert.Equal(2000u, bar.ProcessDesign(0, 0, raw = Fragment()));
			// Unlike the layer, ProcessDesign includes the 0,0 stitch, so raw[1] is zigzag entry 0
			// and a 2000-entry part ends at ProcessStitchIdx 2000.
			Assert.Equal("0,0,0,100|60,3,0,100|2000", J(F(raw[0]), F(raw[1]), bar.ProcessStitchIdx));
		}

		[Fact]
		public void FindsStitchPositions()
		{
			ExpDesign house = MainScreen.LoadDesign(SampleXml);
			house.SetProcessStart(4, 1);
			Coordinate end = new Coordinate(1000, 0);
			// With true, the position includes roof entry 4. 1000,0 plus 20,-150 plus the deltas
			// of entries 0 to 4 (-60,100; -60,100; 50,50; 50,50; 50,-50) gives 1050,100. The false
			// call in DescribesDesignForTheGui, from 0,0, stops after entry 3 at 0,150.
			house.CalculatePositionOfCurrentStitch(end, true);
			int colorIndex = 0, stitchIndex = 0;
			Coordinate offset = new Coordinate();
			Assert.True(house.GetNextStitchOffset(ref colorIndex, ref stitchIndex, offset));
			// The call returns the offset 50,-50 and leaves the indices at colour 1, entry 5,
			// while the PC index of the current colour is 4.
			Assert.Equal("1050,100|50,-50|1|5|4", J(end, offset, colorIndex, stitchIndex, house.GetPcStitchIndexOfCurrentColor()));
			// from the last stitch of a layer to the first of the next; none after the design's last
			colorIndex = 0;
			stitchIndex = 23;
			Assert.True(house.GetNextStitchOffset(ref colorIndex, ref stitchIndex, offset));
			// From layer 0's last entry 23, the offset is that entry's delta 0,-50, and the
			// indices move to colour 1, entry 0.
			Assert.Equal("0,-50|1|0", J(offset, colorIndex, stitchIndex));
			stitchIndex = 9;
			// colorIndex is still 1 from the call before, and 9 is the roof's last entry.
			Assert.False(house.GetNextStitchOffset(ref colorIndex, ref stitchIndex, offset));

			// a position at the end of a layer moves to the next one; indices beyond the design are held at its last stitch
			uint[] s = { 23, 5, 30 }, c = { 0, 7, 1 };
			for (int i = 0; i < 3; i++) house.AdjustToNextColorLayer(ref s[i], ref c[i]);
			// A colour index of 7 is held at 1, the last layer, and a stitch index of 30 is held
			// at 9. Entry 5 of layer 1 is left as it is.
			Assert.Equal("0|1|5|1|9|1|9", J(s[0], c[0], s[1], c[1], s[2], c[2], house.GetPcStitchIndex(30, 7)));
		}

		// walks an outline layer: jumps from the design's end to the outline's first point, then steps that fit a signed byte
		// through every outline point and back to the first
		static void CheckOutlineLayer(ExpDesign d, Coordinate[] outline, string name, uint jumps, uint stitches)
		{
			int last = d.ExpColorLayerList.Count - 1;
			ExpColorLayer layer = d.ExpColorLayerList[last];
			// The walk starts where the layer before the outline ends.
			Coordinate pos = new Coordinate(d.ExpColorLayerList[last - 1].Endpoint);
			int nbOfJumps = 0, next = 1;
			bool onOutline = false;
			foreach (OptimaCommands.ExpFragment f in layer.ColorLayer)
			{
				// Leading jumps are counted until the position reaches the first outline point.
				// Any other entry before that point fails the next assertion.
				if (f.code == ExpDesign.kCmdJMP_JUMP && !onOutline) nbOfJumps++;
				else if (!onOutline && pos.Equals(outline[0])) onOutline = true;
				Assert.True(onOutline || f.code == ExpDesign.kCmdJMP_JUMP);
				while (onOutline && next < outline.Length && pos.Equals(outline[next])) next++;
				// Points are matched both before and after each step, so an outline point that
				// equals the position already reached is passed without a step.
				pos.Add((sbyte)f.deltaX, (sbyte)f.deltaY);
				while (onOutline && next < outline.Length && pos.Equals(outline[next])) next++;
			}
			int n = layer.ColorLayer.Length;
			// Expected and actual go through J together. They check that every point was passed,
			// that the walk ended back at the first point, the layer's name, a third colour, and
			// that the leading jumps were added to the design's jumps and the rest to its
			// stitches.
			Assert.Equal(J(outline.Length, outline[0], name, 3, jumps + nbOfJumps, stitches + n - nbOfJumps, n, n), J(next, pos, d.ExpColorList[last].Description,
				d.DesignInfo.NbOfColors, d.DesignInfo.NbOfJumps, d.DesignInfo.NbOfStitches, d.GetNbOfStitchesOfColor((uint)last), layer.NbOfPcStitches));
			// the frame gets the outline's stitches only; the GUI gets it as a black thread
			d.SetProcessStart(0, (uint)last);
			int clr = 0, fragmentIndex = 0;
			// The frame gets all n entries of the outline layer in one call.
			Assert.Equal(n, d.GetExpFragment(ref clr, ref fragmentIndex, Fragment()));
			Assert.Equal("0,0,0", V(Doc(ExpToXml.CreateDesignInXmlFast(d, false)), "/Design/thread_list/thread[3]/thrd_color"));
		}

		[Fact]
		public void AddsHoopAndDesignOutlinesAsColorLayers()
		{
			ExpDesign d = MainScreen.LoadDesign(SampleXml);
			uint jumps = d.DesignInfo.NbOfJumps, stitches = d.DesignInfo.NbOfStitches;
			d.SetDesignOutlineAsColorLayer();
			Coordinate[] outline;
			d.DesignOutline.GetOutlineArray(out outline);
			CheckOutlineLayer(d, outline, "designOutline", jumps, stitches);
			// These are points the roof passes: 0,150 after entry 3, and 50,100 and 100,50 after
			// entries 4 and 5.
			foreach (Coordinate corner in new Coordinate[] { new Coordinate(0, 150), new Coordinate(50, 100), new Coordinate(100, 50) })
				Assert.Contains(corner, outline);

			d = MainScreen.LoadDesign(SampleXml);
			Hoop hoop = new Hoop(OptimaCommands.THoopCode.hcLargeHoop);
			Assert.True(hoop.LoadHoopInformation());
			d.SetHoopOutlineAsColorLayer(hoop);
			hoop.GetOutlineRelativeToCenter(out outline);
			CheckOutlineLayer(d, outline, "hoopOutline", jumps, stitches);
		}

		[Fact]
		public void StoresAndRestoresEmbroideryLocation()
		{
			// A new key under HKCU for each run; the finally block deletes it even when an
			// assertion fails.
			string key = @"Software\EcOnPcDesignTests" + Guid.NewGuid().ToString("N");
			Registry.CurrentUser.CreateSubKey(key).Close();
			try
			{
				ExpDesign house = MainScreen.LoadDesign(SampleXml), bar = MainScreen.LoadDesign(mBarXml);
				EmbroideryLocation location = new EmbroideryLocation(key);
				location.StoreSignatureAndPosition(house, 12, -34, OptimaCommands.THoopCode.hcMiddleHoop);
				location.StoreProgress(23, 0);
				uint stitchIndex = 0, colorIndex = 0;
				int x = 0, y = 0;
				OptimaCommands.THoopCode hoopCode = OptimaCommands.THoopCode.hcNoHoop;
				location.RestoreEmbroideryLocation(ref stitchIndex, ref colorIndex, ref x, ref y, ref hoopCode);
				// The restored indices are the stored 23 and 0. The house matches the stored
				// signature, and the bar does not.
				Assert.Equal("sample.exp;2|True|False|23|0|12|-34|hcMiddleHoop", J(location.Signature, location.ValidEmbroideryLocation(house),
					location.ValidEmbroideryLocation(bar), stitchIndex, colorIndex, x, y, hoopCode));
				// the last stitch of a layer resumes at the start of the next
				Assert.Equal("<EmbroideryLocation stitchIndex=\"0\" colorIndex=\"1\" xPos=\"12\" yPos=\"-34\" hoopCode=\"5\" />",
					new EmbroideryLocation(key).CreateEmbroideryLocationInXml(house));

				// a vendor tag leaves the signature; a design of another size is not the one stored
				location.StoreSignatureAndPosition(bar, 0, 5, OptimaCommands.THoopCode.hcLargeHoop);
				// Stitch 1000 lies inside the zigzag, so it is written back unchanged, unlike the
				// 23 that ended layer 0.
				location.StoreProgress(1000, 0);
				Assert.Equal("bar.exp;2|True", J(location.Signature, location.ValidEmbroideryLocation(bar)));
				Assert.Equal("<EmbroideryLocation stitchIndex=\"1000\" colorIndex=\"0\" xPos=\"0\" yPos=\"5\" hoopCode=\"15\" />",
					location.CreateEmbroideryLocationInXml(bar));
				// An ExpHeight of 30.5 against the bar's 30 mm makes the stored location invalid.
				// The value is written with the current culture.
				using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key, true)) k.SetValue("ExpHeight", 30.5f.ToString());
				Assert.False(location.ValidEmbroideryLocation(bar));
				DesignInformation tagged = bar.DesignInfo;
				tagged.FileName = "[shop42]Bar.exp";
				bar.DesignInfo = tagged;
				// Each name is set through DesignInfo before CreateSignature reads it. A tag in
				// front of the name, or one without a space, is dropped too.
				string first = EmbroideryLocation.CreateSignature(bar);
				tagged.FileName = "Bar[shop42].exp";
				bar.DesignInfo = tagged;
				Assert.Equal("bar.exp;2|bar.exp;2", J(first, EmbroideryLocation.CreateSignature(bar)));
			}
			finally
			{
				Registry.CurrentUser.DeleteSubKeyTree(key);
			}
		}

		[Fact]
		public void DesignPropertiesHoopResetsHoopType()
		{
			DesignInformation info = MainScreen.LoadDesign(SampleXml).DesignInfo;
			info.HoopType = OptimaCommands.THoopCode.hcLargeHoop;
			info.design_start_offset_x = 40;
			info.design_start_offset_y = -20;
			using (DesignPropertiesHoop properties = new DesignPropertiesHoop(SampleXml, ref info))
			{
				Assert.True(properties.Read());
			}
			// The offsets and hoop set before Read show that it replaces them with hcUndef and 0,
			// while the colour count of 2 stays.
			Assert.Equal("hcUndef|0|0|2", J(info.HoopType, info.design_start_offset_x, info.design_start_offset_y, info.NbOfColors));
		}
	}
}
