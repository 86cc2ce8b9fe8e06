using System;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Drawing;

namespace EcOnPc
{
	/// <summary>
	/// This class reads the entries of the command fragment which are needed to 
	/// to evaluate the different attributes of the the selected embroidery
	/// design.
	/// </summary>
	
	[ComVisibleAttribute(false)]
	public class DesignPropertiesXmlWrapper : XmlTextReader
	{
		// Interface
		public const int kUndefInt = -1;
		public const uint kUndefUint = 0xffffffff;
		public const float kUndefFloat = -1;

		// private members.
		private bool _ReadAttributes= false;
		private bool _ReadAttributeValue = false; 
		private string _AttributeValue = string.Empty;
		private string _AttributeName = string.Empty;
		private string _SearchElement = string.Empty;

		private int _ThreadListIndex = 0;
		private bool _ReadThreadList = false;
		private ExpColorCollection _ExpColorList;
		private DesignInformation _DesignInformation;

		// public

		/// <summary>
		/// This class reads the entries of the command fragment which are needed to 
		/// to evaluate the different attributes of the the selected embroidery
		/// design. Construction of DesignPropertiesXmlWrapper with fileName to read. 
		/// If file does not exists or is invalid an XmlException is thrown. The file is
		/// opened on the fly and closed after a read error. A new Instance has therefore 
		/// be created after a read error.
		/// </summary>
		/// <param name="fileName">The file to read with full path.</param>
		public DesignPropertiesXmlWrapper(string fileName) : base (fileName)
		{
			WhitespaceHandling = WhitespaceHandling.None;

			_ExpColorList = new ExpColorCollection();
			try
			{
				// The reader only moves forward. Each ExtractItem consumes nodes until its element
				// is found, so the items must be requested in the order they appear in the file.
				// An item that appears earlier than the previous one comes back empty.
				FileInfo finfo = new FileInfo(ExtractItem("adx_exp_name"));
				_DesignInformation.FileName = finfo.FullName;
				_DesignInformation.FileName = finfo.Name;

				_DesignInformation.NbOfStitches = Convert.ToUInt32(ExtractItem("no_stitches"), 10);
				_DesignInformation.NbOfJumps = Convert.ToUInt32(ExtractItem("no_jumps"), 10);
				// The number of colors is one more than the number of color changes. Example: 3
				// changes give 4 colors.
				_DesignInformation.NbOfColors = Convert.ToUInt32(ExtractItem("no_colour_changes"), 10) + 1;
				string title = ExtractItem("title");
				title = ReplaceUmlaute(title);
				_DesignInformation.Title = title;

				ExtractThreadList();
			}
			catch (Exception)
			{
				// The reader is closed before rethrowing so the file is released; this instance
				// cannot be used after a failure.
				Close();
				throw;
			}
		}

		/// <summary>
		/// Reads The properties of a design as far as they are known.
		/// </summary>
		/// 
		/// <value>
		/// returns information about the thread colors.
		/// </value>
		public ExpColorCollection GetExpColorList	{	get {return _ExpColorList;}			}
		/// <value>
		/// returns  information about the title, number of colors, stitches, and jumps.
		/// </value >
		public DesignInformation GetDesignInformation	{	get {return _DesignInformation;}	}


		// used to read the next element of the xml stream
		public override bool Read()
		{
			// When _ReadAttributes is false, the next node is read. Otherwise each call steps
			// through one attribute or attribute value. Returning false ends the loop in
			// ExtractItem.
			bool retVal;
			// Read Attributes
			if( _ReadAttributes == false)
			{
				retVal = base.Read();
				if(	_ReadThreadList	&& Name=="thread" && 
					NodeType != XmlNodeType.EndElement)
				{
					uint rgb;
					// A missing or unparsable thread color falls back to 1.
					try { rgb = Convert.ToUInt32(ExtractItem("thrd_color"), 10);}
					catch (Exception) {rgb = 1;}
					// The low byte is red, the next byte green and the third byte blue. Example:
					// 255 gives R=255, G=0, B=0.
					byte R = (byte)(rgb & 0xff);
					byte G = (byte)((rgb/0x100)&0xff);
					byte B = (byte)((rgb/0x10000)&0xff);

					// Near-white colors, with a channel sum above 700 out of 765, are replaced by
					// the fixed color DD DD FF.
					if(R+G+B>700)
					{
						R = 0xDD;
						G = 0xDD;
						B = 0xFF;
					}
					// Alpha is always 0xFF, so the color is fully opaque.
					Color farbe = Color.FromArgb((int)(0xff000000+R*0x10000u+G*0x100u+B));

					ExpColor expCol = new ExpColor();
					expCol.ColorVal = farbe;
					string strVal;

					expCol.Density = ExtractItem("thrd_density");			
					strVal = ExtractItem("thrd_code");
					// Letters are stripped from the thread code; an empty result stores code 0.
					strVal = RemoveLetter(strVal);
					if(strVal.Length == 0)
						expCol.ManufactureCode = 0;
					else
						expCol.ManufactureCode = Convert.ToUInt32(strVal, 10);
					expCol.Brandname = ExtractItem("thrd_brand");
					expCol.Description = ExtractItem("thrd_description");
					// A five-character description starting with "Cut " is also used as the brand
					// name, and a digit in its last position becomes the manufacture code.
					if( expCol.Description.Length == 5 && 
						expCol.Description.Substring(0, 4) == "Cut ")
					{
						expCol.Brandname = expCol.Description;
						if(Char.IsDigit(expCol.Description[4]))
							expCol.ManufactureCode = Convert.ToUInt32(expCol.Description.Substring(4, 1), 10);
					if(1 > expCol.ManufactureCode) expCol.ManufactureCode = 1;
						if(expCol.ManufactureCode > 4) expCol.ManufactureCode = 4;
					}
					expCol.NbOfStitches = 0;
					_ExpColorList.Add(expCol);
					_ThreadListIndex++;
					// The ExtractItem calls above clear _ReadThreadList, so it is set again here
					// so that the next thread element is also collected.
					_ReadThreadList = true;
				}
				// Only elements that carry attributes switch the reader into attribute-walking
				// mode.
				_ReadAttributes = retVal && (XmlNodeType.Element == NodeType) && (0 < AttributeCount);
				return retVal;
			}

			// Read Value from element attribute
			if( true == _ReadAttributeValue )
			{
				_ReadAttributeValue = base.ReadAttributeValue();
				return true;
			}

			// Attribute read, finished?
			if( _SearchElement == Name && false == _ReadThreadList)
			{
				_ReadAttributes = base.MoveToNextAttribute();
				_AttributeValue = Value;
				return false;
			}

			_ReadAttributes = base.MoveToNextAttribute();
			if( _ReadAttributes )
			{
				_ReadAttributeValue = true;
				_AttributeName = Name;
				return true;
			}
			
			_ReadAttributeValue = false;
			_AttributeName = string.Empty;
			// After the last attribute, the state is reset and reading goes on with the next node.
			return Read();
		}

		// private
		private static string RemoveLetter(string strg)
		{
			int i;
			string ziffern = string.Empty;
			for(i=0;i<strg.Length;i++)
			{
				if(Char.IsDigit(strg[i]))
					ziffern += strg[i];
			
			}return ziffern;
		}

		// reads the value of an element (look RetrieveAttributeValue )
		private string ExtractItem(string elementName)
		{
			// If the element is never found before EOF, the result is an empty string, because
			// _AttributeValue is reset after every search.
			_ReadThreadList	= false;
			_SearchElement = elementName;
			while( (EOF == false) && ( Read() != false ) ) {};
			elementName = _AttributeValue;
			_AttributeValue = string.Empty;
			_SearchElement = string.Empty;
			return elementName;
		}

		private void ExtractThreadList()
		{
			_ReadThreadList = true;
			_ThreadListIndex = 0; 
			while( (EOF == false) && ( Read() != false ) ) {};
		}


		/// <summary>
		/// Maps Latin-1 letters to ASCII. Umlauts and Æ/æ become two letters, so the result can be
		/// longer than the input. Characters above 127 that are not listed are left unchanged.
		/// </summary>
		public static string ReplaceUmlaute(string name)
		{
			for( int i = 0; i < name.Length; i++) 
			{
				if(name[i] > 127)
				{
					name = name.Replace('À', 'A'); 
					name = name.Replace('Á', 'A'); 
					name = name.Replace('Â', 'A'); 
					name = name.Replace('Ã', 'A'); 
					name = name.Replace("Ä", "Ae"); 
					name = name.Replace('Å', 'A'); 
					name = name.Replace("Æ", "AE"); 
					name = name.Replace('Ç', 'C'); 
					name = name.Replace('È', 'E'); 
					name = name.Replace('É', 'E'); 
					name = name.Replace('Ê', 'E'); 
					name = name.Replace('Ë', 'E');
					name = name.Replace('Ì', 'I');	
					name = name.Replace('Í', 'I'); 
					name = name.Replace('Î', 'I'); 
					name = name.Replace('Ï', 'I'); 
					name = name.Replace('Ð', 'D'); 
					name = name.Replace('Ñ', 'N'); 
					name = name.Replace('Ò', 'O'); 
					name = name.Replace('Ó', 'O'); 
					name = name.Replace('Ô', 'O'); 
					name = name.Replace('Õ', 'O'); 
					name = name.Replace("Ö", "Oe"); 
					name = name.Replace('×', 'x');  
					name = name.Replace('Ø', '0'); 
					name = name.Replace('Ù', 'U'); 
					name = name.Replace('Ú', 'U'); 
					name = name.Replace('Û', 'U'); 
					name = name.Replace("Ü", "Ue"); 
					name = name.Replace('Ý', 'Y'); 
					name = name.Replace('Þ', 'p'); 
					name = name.Replace('ß', 'b'); 
					name = name.Replace('à', 'a'); 
					name = name.Replace('á', 'a'); 
					name = name.Replace('â', 'a'); 
					name = name.Replace('ã', 'a'); 
					name = name.Replace("ä", "ae"); 
					name = name.Replace('å', 'a'); 
					name = name.Replace("æ", "ae"); 
					name = name.Replace('ç', 'c'); 
					name = name.Replace('è', 'e'); 
					name = name.Replace('é', 'e'); 
					name = name.Replace('ê', 'e'); 
					name = name.Replace('ë', 'e'); 
					name = name.Replace('ì', 'i'); 
					name = name.Replace('í', 'i'); 
					name = name.Replace('î', 'i'); 
					name = name.Replace('ï', 'i'); 
					name = name.Replace('ð', 'd'); 
					name = name.Replace('ñ', 'n'); 
					name = name.Replace('ò', 'o'); 
					name = name.Replace('ó', 'o'); 
					name = name.Replace('ô', 'o'); 
					name = name.Replace('õ', 'o'); 
					name = name.Replace("ö", "oe"); 
					name = name.Replace('÷', '-');  
					name = name.Replace('ø', '0'); 
					name = name.Replace('ù', 'u'); 
					name = name.Replace('ú', 'u'); 
					name = name.Replace('û', 'u'); 
					name = name.Replace("ü", "ue"); 
					name = name.Replace('ý', 'y');
					name = name.Replace('þ', 'b'); 
					name = name.Replace('ÿ', 'y'); 
				}
			}
			return name;
		}
	}

}
