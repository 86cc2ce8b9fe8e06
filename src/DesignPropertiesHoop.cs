using System;
using System.Xml;
using System.Runtime.InteropServices;
using EcOnPc;

using EMBClasses;
using static EcOnPc.OptimaCommands;


namespace EcOnPc
{
	#region DesignPropertiesHoop class
	/// <summary>
	/// Reads a design file as an XmlTextReader whose Read is overridden to step through each
	/// element's attributes one call at a time.
	/// </summary>
	[ComVisibleAttribute(false)]
	public class DesignPropertiesHoop : XmlTextReader
	{
		#region constructor
		/// <summary>
		/// The caller's hoop type and start offsets are reset before anything is parsed, so they
		/// stay hcUndef and 0 unless later parsing sets them.
		/// </summary>
		public DesignPropertiesHoop(string fileName,ref DesignInformation designInformation)
			: base(fileName)
		{
			WhitespaceHandling = WhitespaceHandling.None;
			designInformation.HoopType = THoopCode.hcUndef;
			designInformation.design_start_offset_x = 0;
			designInformation.design_start_offset_y = 0;			
		}
		#endregion


		#region private methods
		/// <summary>
		/// Matching is exact and case-sensitive. Names shorter than "mega" (4 chars) return hcUndef
		/// early, which never rejects a known name because all of them are at least 4 long. A null
		/// name throws at the Length check.
		/// </summary>
		private THoopCode ConvertToHoopType(string hoopTypeName)
		{
			if( EHoopType.mega.ToString().Length > hoopTypeName.Length)
				return THoopCode.hcUndef;

			// "mega" maps to the middle section, and both "small_free_arm" and "small" map to
			// hcSmallHoop.
			if( EHoopType.mega.ToString().Length == hoopTypeName.Length && EHoopType.mega.ToString() == hoopTypeName)
				return THoopCode.hcMegaHoopMiddle;
			
			if( EHoopType.large.ToString().Length == hoopTypeName.Length && EHoopType.large.ToString() == hoopTypeName)
				return THoopCode.hcLargeHoop;

			if( EHoopType.middle.ToString().Length == hoopTypeName.Length && EHoopType.middle.ToString() == hoopTypeName)
				return THoopCode.hcMiddleHoop;

			if( EHoopType.small_free_arm.ToString().Length == hoopTypeName.Length && EHoopType.small_free_arm.ToString() == hoopTypeName)
				return THoopCode.hcSmallHoop;

			if( EHoopType.small.ToString().Length == hoopTypeName.Length && EHoopType.small.ToString() == hoopTypeName)
				return THoopCode.hcSmallHoop;

			return THoopCode.hcUndef;
		}
		
		public override bool Read()
		{
			// The first part of this method is designed to walk through all of the
			// element's attributes

			if(_ReadAttributes == false)
			{
				// The flag is set only for an element with at least one attribute. Any other node
				// leaves it false, so the next call simply reads the next node.
				bool b = base.Read();
				this._ReadAttributes = (b == true) && (XmlNodeType.Element == this.NodeType) 
					&& ( 0 < this.AttributeCount);

				return b;
			}

			// Every attribute has a name and a value. On reading the last value,
			// read returns true and then, on trying to read another attribute
			// read returns false, and the loop ends.

			if(_ReadAttributeValue == true)
			{
				// This returns true even when no value node is left, so the caller gets one more
				// call before the reader moves to the next attribute.
				_ReadAttributeValue = base.ReadAttributeValue();
				return true;
			}

			// This captures the value of the attribute MoveToNextAttribute lands on, which is the
			// first attribute when the match is the element itself. Returning false stops the loop
			// in ExtractItem.
			if( this.Name == _SearchElement)
			{	// When store, it has more than one atributes and value for one element

				_ReadAttributes = base.MoveToNextAttribute();
				_AttributeValue = this.Value;

				// now leave!
				return false;
			}
			else
			{
				_ReadAttributes = base.MoveToNextAttribute();
			}

			if(_ReadAttributes == true)
			{
				_ReadAttributeValue = true;
				_AttributeName = this.Name;
				return true;
			}

			// When there are no more attribute names and values to get, then
			// we can skip over the remainder of this class' read because the
			// class will return false to the calling method. Once we get to
			// this point in the routine, clear variables as required,
			// then do the first read of the next element and move on.

			_ReadAttributeValue = false;
			_AttributeName = string.Empty;
			// _ReadAttributes is false here, so the recursive call takes the first branch and goes
			// at most one level deep.
			return Read();	// We don't care what Read() returns. On
			// the next call, we'll start on the next
			// element found by Read()
		}		

		/// <summary>
		/// Scans forward until Read returns false on a match or at end of file. It returns
		/// string.Empty when nothing matched. The reader is never rewound, so successive calls must
		/// ask for elements in document order.
		/// </summary>
		private string ExtractItem(string elementName)
		{
			_SearchElement = elementName;
			do
			{
			}
			while((this.EOF == false) && ( Read() == true  ));

			elementName = _AttributeValue;
			_AttributeValue = string.Empty; 
			// The search name is cleared so later plain Read calls do not stop on it.
			_SearchElement= string.Empty;
			return elementName;
		}
		
		public static string ReplaceUmlaute(string name)
		{
			// name.Length is re-read each pass because two-letter replacements lengthen the
			// string, e.g. "Müller" becomes "Mueller". The first character above 127 replaces
			// every mapped character at once. Later hits rerun the same replacements, which
			// changes nothing further.
			for (int i=0; i< name.Length; i++)
			{
				if ((int)name[i] > 127)
				{
					name = name.Replace('À', 'A');
					name = name.Replace('Á', 'A');
					name = name.Replace('Â', 'A');
					name = name.Replace('Ã', 'A');
					name = name.Replace("Ä",  "Ae");
					name = name.Replace('Å', 'A');
					name = name.Replace("Æ",  "AE");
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
					name = name.Replace("Ö",  "Oe");
					name = name.Replace('×', 'x');
					name = name.Replace('Ø', '0');
					name = name.Replace('Ù', 'U');
					name = name.Replace('Ú', 'U');
					name = name.Replace('Û', 'U');
					name = name.Replace("Ü",  "Ue");
					name = name.Replace('Ý', 'Y');
					name = name.Replace('Þ', 'p');
					name = name.Replace('ß', 'b');
					name = name.Replace('à', 'a');
					name = name.Replace('á', 'a');
					name = name.Replace('â', 'a');
					name = name.Replace('ã', 'a');
					name = name.Replace("ä",  "ae");
					name = name.Replace('å', 'a');
					name = name.Replace("æ",  "ae");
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
					name = name.Replace("ö",  "oe");
					name = name.Replace('÷', '-');
					name = name.Replace('ø', '0');
					name = name.Replace('ù', 'u');
					name = name.Replace('ú', 'u');
					name = name.Replace('û', 'u');
					name = name.Replace("ü",  "ue");
					name = name.Replace('ý', 'y');
					name = name.Replace('þ', 'b');
					name = name.Replace('ÿ', 'y');
				}
			}
			return name;
		}

		#endregion

		#region local variables

		bool _ReadAttributes = false;
		bool _ReadAttributeValue = false;

		string _AttributeValue = string.Empty;
		string _AttributeName = string.Empty;
		string _SearchElement = string.Empty;
		#endregion
	}
	#endregion //end of DesignPropertiesHoop
}
