namespace EcOnPc
{
	using System.Xml;

	/// <summary>
	/// Reads settings files element by element: ExtractItem stops on the next element
	/// of a name, so that GetAttribute reads its other attributes.
	/// </summary>
	public class XmlWrapper : XmlTextReader
	{
		public XmlWrapper(string fileName)
			: base(fileName)
		{
			WhitespaceHandling = WhitespaceHandling.None;
		}

		/// <summary>
		/// Moves to the next element named elementName.
		/// </summary>
		/// <returns>the value of its first attribute, "" at the end of the file</returns>
		public string ExtractItem(string elementName)
		{
			while (Read())
			{
				if (NodeType == XmlNodeType.Element && Name == elementName && AttributeCount > 0)
				{
					return GetAttribute(0);
				}
			}
			return string.Empty;
		}
	}
}
