/*
 * Serializes embroidery design data into XML strings: a design list with the active design's
 * summary and thread list, a full design with per-color stitch coordinates, an empty list, a
 * recommended-hoop element and a progress attribute fragment. Each XML builder writes through an
 * XmlTextWriter over a StringWriter, emits leaf values as elements carrying a single value
 * attribute via _WriteElement, and returns the collected text. Cut layers are recognised by a
 * five-character brand name starting with CutLayerName, and in the coordinate output their long
 * moves are flagged as jumps using the shared CutLengthQuadrat threshold.
 */
using System;
using System.Xml;
using System.IO;
using System.CodeDom;
using EcOnPc;

namespace EcOnPc
{
public class ExpToXml
{
    /// <summary>
    /// Four characters including the trailing space; a brand name counts as a cut layer only when
    /// it is exactly five characters long and begins with this text, so "Cut 2" matches while "Cut"
    /// or "Cut 12" do not.
    /// </summary>
    public const string CutLayerName = "Cut ";
    /// <summary>
    /// Squared move length above which a cut-layer stitch is written as a jump by GetCoordString;
    /// comparing squares avoids a square root. With 0, every non-zero cut move qualifies, e.g. 3,4
    /// gives 25 &gt; 0 and is written as j3,4. As a public static, a change here affects every
    /// later export.
    /// </summary>
    public static int CutLengthQuadrat = 0;

    //creates string for design list info in xml
    public static string CreateDesignListInXml(ExpDesignCollection designCollection, int active)
    {
        // create sting writer
        System.IO.StringWriter sw = new System.IO.StringWriter();
        System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(sw);
        writer.Formatting = System.Xml.Formatting.Indented;

        int numberOfActiveDesigns = 1; // allways only one is active

        writer.WriteStartElement("DesignList");

        _WriteElement(writer, "number_of_designs", numberOfActiveDesigns.ToString());

        writer.WriteStartElement("design_list"); //Design liste

        for (int i = 0; i < designCollection.Count; i++)
        {
            // Only the item at index active is written, so design_list holds at most one
            // design_item; an active index outside the collection leaves it empty.
            if (active == i)
            {
                writer.WriteStartElement("design_item");

                bool activ = (active == i);
                // The item is written only when active == i, so this attribute reads "true";
                // ToLower turns "True" into the XML boolean form.
                writer.WriteAttributeString("active", activ.ToString().ToLower()); // bool to string lover
                _WriteElement(writer, "name", designCollection[i].DesignInfo.Title);
                // The reported count sums stitches and jumps, e.g. 1200 stitches and 30 jumps give
                // 1230.
                UInt32 numberOfStitches = designCollection[i].DesignInfo.NbOfStitches + designCollection[i].DesignInfo.NbOfJumps;
                _WriteElement(writer, "no_stitches", numberOfStitches.ToString());
                _WriteElement(writer, "no_colours", designCollection[i].DesignInfo.NbOfColors.ToString());
                
                UInt32 embroideryTime = ExpDesign.CalcEmbroideryTime(numberOfStitches);
                
                // The written time comes from GetRemainingEmbroideryTimeMin and replaces the value
                // computed from the stitch count above.
                embroideryTime = designCollection[i].GetRemainingEmbroideryTimeMin(); //retTime instead embroideryTime.. the values from machine should be set
                _WriteElement(writer, "embroidery_time", embroideryTime.ToString());
                _WriteElement(writer, "start_to_left", designCollection[i].DesignInfo.StartLeft.ToString());
                _WriteElement(writer, "start_to_right", designCollection[i].DesignInfo.StartRight.ToString());
                _WriteElement(writer, "start_to_end_x", "undef");
                _WriteElement(writer, "start_to_end_y", "undef");
                _WriteElement(writer, "start_to_top", designCollection[i].DesignInfo.StartTop.ToString());
                _WriteElement(writer, "start_to_bottom", designCollection[i].DesignInfo.StartBottom.ToString());
                _WriteElement(writer, "height", designCollection[i].DesignInfo.Height.ToString());
                _WriteElement(writer, "width", designCollection[i].DesignInfo.Width.ToString());
                _WriteElement(writer, "fabric_thickness", "undef");

                writer.WriteStartElement("thread_list"); //Threadliste
                string brandname, description;

                // One thread element per color, indexing ExpColorList from 0 to NbOfColors-1, so
                // the list needs at least NbOfColors entries.
                for (int j = 0; j < designCollection[i].DesignInfo.NbOfColors; j++)
                {
                    writer.WriteStartElement("thread");
                    _WriteElement(writer, "thrd_color", designCollection[i].ExpColorList[j].ColorVal.R.ToString() 
                        + "," + designCollection[i].ExpColorList[j].ColorVal.G.ToString() 
                        + "," + designCollection[i].ExpColorList[j].ColorVal.B.ToString());
                    _WriteElement(writer, "thrd_density", designCollection[i].ExpColorList[j].Density);

                    _WriteElement(writer, "thrd_code", designCollection[i].ExpColorList[j].ManufactureCode.ToString());
                    brandname= designCollection[i].ExpColorList[j].Brandname;
                    description= designCollection[i].ExpColorList[j].Description;
                    // A cut layer's brand and description are both written as CutLayerName, e.g.
                    // brand "Cut 2" becomes "Cut " in both fields; the length test runs first, so
                    // Substring never sees a shorter name.
                    if ((brandname.Length == 5)&&(brandname.Substring(0,4)==CutLayerName))
                    {
                        brandname = CutLayerName;
                        description = CutLayerName;
                    }
                    _WriteElement(writer, "thrd_brand", brandname);
                    _WriteElement(writer, "thrd_description", description);

                    writer.WriteEndElement();
                }

                writer.WriteEndElement(); // end of thread_list

                writer.WriteEndElement(); //end of design_item
            }
        }

        writer.WriteEndElement(); //end of design_list

        writer.WriteEndElement();  //end of design

        string output = sw.ToString();

        writer.Close();

        return output;

    } //end of  CreateDesignListInXml

    //creates empty string for design list info in xml
    public static string CreateEmptyDesignListInXml()
    {
        // create sting writer
        System.IO.StringWriter sw = new System.IO.StringWriter();
        System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(sw);
        writer.Formatting = System.Xml.Formatting.Indented;
        
        writer.WriteStartElement("DesignList");

        int numberOfActiveDesigns = 0; // allways only one is active
        _WriteElement(writer, "number_of_designs", numberOfActiveDesigns.ToString());

        writer.WriteEndElement();  //end of design

        string output = sw.ToString();

        writer.Close();

        return output;

    } //end of CreateEmptyDesignListInXml

    //creates xml string
    public static string CreateDesignInXmlFast(ExpDesign expDesign, bool v2Compatiblity)
    {
        System.IO.StringWriter sw = new System.IO.StringWriter();
        System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(sw);
        writer.Formatting = System.Xml.Formatting.Indented;
        writer.WriteStartElement("Design");

        _WriteElement(writer, "name", expDesign.DesignInfo.Title);

        writer.WriteStartElement("thread_list"); //Threadliste

        bool cutLayer= false;         

        // Threadlist machen
        for (int i = 0; i < expDesign.DesignInfo.NbOfColors; i++)
        {
            writer.WriteStartElement("thread");
            _WriteElement(writer, "thrd_color", expDesign.ExpColorList[i].ColorVal.R.ToString() 
                + "," + expDesign.ExpColorList[i].ColorVal.G.ToString() 
                + "," + expDesign.ExpColorList[i].ColorVal.B.ToString());

            // cutLayer is recomputed for every color and applies only to this color's coordinates.
            if (expDesign.ExpColorList[i].Brandname.Length == 5)
            {
                cutLayer= ((expDesign.ExpColorList[i].Brandname.Substring(0, 4) == CutLayerName));
            }
            else
            {
                cutLayer= false;
            }

            _WriteElement(writer, "thrd_code", expDesign.ExpColorList[i].ManufactureCode.ToString());
            _WriteElement(writer, "no_stitches", expDesign.ExpColorList[i].NbOfStitches.ToString());

            UInt32 embroideryTime = ExpDesign.CalcEmbroideryTime(expDesign.ExpColorList[i].NbOfStitches);
            embroideryTime = expDesign.GetEmbroideryTimeOfColorMin((UInt32)i);
            _WriteElement(writer, "embroidery_time", embroideryTime.ToString());

            _WriteElement(writer, "start_position", expDesign.ExpColorLayerList[i].Startpoint.ToString());
            _WriteElement(writer, "end_position", expDesign.ExpColorLayerList[i].Endpoint.ToString());
            // Converts the zero-based layer start to one-based, e.g. RealLayerStartIndex 0 is
            // written as 1.
            _WriteElement(writer, "start_stitch", (expDesign.ExpColorLayerList[i].RealLayerStartIndex + 1).ToString());

            // coords auslesen
            writer.WriteStartElement("coord");

            // The layer's stitches are split into chunks: entries are appended comma-separated
            // until the text passes 1000 characters, then written as the t attribute of one p
            // element, and the outer loop resumes at cIdx. A layer with zero PC stitches gets an
            // empty coord element.
            uint cIdx = 0;
            uint colorSize = expDesign.ExpColorLayerList[i].NbOfPcStitches;

            ExpColorLayer colorLayer = expDesign.ExpColorLayerList[i];
            bool jmp= false;
            while (cIdx < colorSize)
            {
                int deltaX = 0;
                int deltaY = 0;
                string accum = "";
                bool first = true;
                do
                {
                    if (first == false)
                    {
                        accum += ",";
                    }
                    first = false;

                    deltaX = colorLayer.PcColorLayer[cIdx].deltaX;
                    deltaY = colorLayer.PcColorLayer[cIdx].deltaY;
                    int codeval = colorLayer.PcColorLayer[cIdx].code;


                    // A non-zero stitch code marks the move as a jump; code 0 is a normal stitch.
                    if (codeval == 0)
                    {
                        jmp = false;
                    }
                    else
                    {
                        jmp = true;
                    }


                    // In v2 compatibility mode each point is written as a plain x,y pair: jump
                    // marks are dropped and cut-layer jump promotion is off for the rest of this
                    // color.
                    if (v2Compatiblity)
                    {
                        jmp = false;
                        cutLayer = false;
                    }

                    // Advanced before the chunk-size check, so after a break the next chunk starts
                    // at the first unwritten stitch.
                    cIdx++;
                    accum += GetCoordString(deltaX, deltaY, jmp, cutLayer);
                    // Checked after appending, so a chunk can exceed 1000 characters by the length
                    // of its last entry.
                    if( accum.Length > 1000)
                    {
                        break;
                    }
                } while (cIdx < colorSize);

                writer.WriteStartElement("p");
                writer.WriteAttributeString("t", accum);
                writer.WriteEndElement();
                if( cIdx >= colorSize)
                {
                    break;
                }
            }

            writer.WriteEndElement();

            writer.WriteEndElement(); //end of thread
        } // end of Threadlist


        writer.WriteEndElement(); //end of thread_list

        writer.WriteEndElement();  //end of Design


        string output = sw.ToString();

        writer.Close();

        return output;
    }

    /// <summary>
    /// Built by string concatenation rather than XmlTextWriter, so the values are not escaped; each
    /// pair has the form name = "value" followed by a space.
    /// </summary>
    public static string GetProgressInXml(ExpDesign expDesign, Coordinate coordinate)
    {
        string output;
        int pcStitchIndex = expDesign.GetPcStitchIndexOfCurrentColor();
        // Done counts are total minus remaining, e.g. 5000 total with 1200 remaining gives 3800;
        // as UInt32 subtractions they require remaining not to exceed the total.
        UInt32 nbOfStitchesOfDesign = expDesign.NbOfStitches - expDesign.RemainingNbOfStitches;
        UInt32 nbOfStitchesOfColor = expDesign.NbOfStitchesOfCurrentColor - expDesign.RemainingNbOfStitchesOfCurrentColor;

        output = "embroideryProgress\" ";
        output += "stitchIndex = \"" + pcStitchIndex.ToString() + "\" ";
        output += "colorIndex = \"" + expDesign.ProgressColorIdx.ToString() + "\" ";
        output += "retColor = \"" + expDesign.RemainingEmbroideryTimeOfCurrentColor.ToString() + "\" ";
        output += "retDesign = \"" + expDesign.RemainingEmbroideryTime.ToString() + "\" ";
        output += "percentColor = \"" + expDesign.RemainingPercentOfCurrentColor.ToString() + "\" ";
        output += "percentDesign = \"" + expDesign.RemainingPercent.ToString() + "\" ";
        output += "nbStitchColor = \"" + expDesign.NbOfStitchesOfCurrentColor.ToString() + "\" ";
        output += "nbStitchDesign = \"" + expDesign.NbOfStitches.ToString() + "\" ";
        output += "doneStitch = \"" + nbOfStitchesOfDesign.ToString() + "\" ";
        output += "doneStitchColor = \"" + nbOfStitchesOfColor.ToString() + "\" ";
        output += "xPos = \"" + coordinate.X.ToString() + "\" ";
        output += "yPos = \"" + coordinate.Y.ToString() + "\" ";

        return output;
    }

    // private methods
    private static void _WriteElement(XmlTextWriter writer, string element, string attribute)
    {
        // Produces <element value="..."/>; XmlTextWriter escapes the value, so markup characters
        // in titles or brand names come out escaped.
        writer.WriteStartElement(element);
        writer.WriteAttributeString("value", attribute);
        writer.WriteEndElement();
    }

    /// <summary>
    /// Turns one delta into "x,y", or "jx,y" for a jump. A non-jump in a cut layer becomes a jump
    /// when x*x+y*y exceeds CutLengthQuadrat, e.g. with threshold 100, 6,8 gives 100 and stays
    /// plain while 7,8 gives 113 and becomes j7,8.
    /// </summary>
    private static string GetCoordString(int x, int y, bool jump, bool cut)
    {
        string tmp;
        if( jump == false )
        {
            if(cut == true)
            {
                if( (x*x+y*y) > CutLengthQuadrat)
                {
                    jump = true;
                }    
            }
        }
        if (jump == true)
        {
            tmp = "j" + x.ToString() + "," + y.ToString();
        }
        else
        {
            tmp = x.ToString() + "," + y.ToString();
        }

        return tmp;
    }

    /// <summary>
    /// Writes one RecommendedHoop element whose hoopCode is the enum's numeric value, with the name
    /// as given and grid fixed to noGrid.
    /// </summary>
    public static string CreateRecommendedHoopInfoInXml(OptimaCommands.THoopCode code, string hoopName)
    {
        // create string writer
        System.IO.StringWriter sw = new System.IO.StringWriter();
        System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(sw);
        writer.Formatting = System.Xml.Formatting.Indented;

        writer.WriteStartElement("RecommendedHoop");
        writer.WriteAttributeString("hoopCode", ((int) code).ToString());
        writer.WriteAttributeString("name", hoopName);
        writer.WriteAttributeString("grid", "noGrid");
        writer.WriteEndElement();

        string output = sw.ToString();

        writer.Close();

        return output;
    }

} //end of class ExpToXml
}
