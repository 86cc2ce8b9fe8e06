// Stand-in for GotDotNet.XPath.XPathReader, which no package registry serves.
// It walks the elements that match an XPath in document order and hands the
// XPath itself on to System.Xml.
namespace GotDotNet.XPath
{
	using System.Xml.XPath;

	public class XPathReader
	{
		private XPathNodeIterator mMatches;

		public XPathReader(string fileName, string xpath)
		{
			mMatches = new XPathDocument(fileName).CreateNavigator().Select(xpath);
		}

		public bool ReadUntilMatch()
		{
			return mMatches.MoveNext();
		}

		public string GetAttribute(int index)
		{
			XPathNavigator attribute = mMatches.Current.Clone();
			bool found = attribute.MoveToFirstAttribute();
			for (int i = 0; found && i < index; i++)
			{
				found = attribute.MoveToNextAttribute();
			}
			return found ? attribute.Value : null;
		}

		public string GetAttribute(string name)
		{
			XPathNavigator attribute = mMatches.Current.Clone();
			return attribute.MoveToAttribute(name, "") ? attribute.Value : null;
		}
	}
}
