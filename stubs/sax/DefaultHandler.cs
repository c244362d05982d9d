// Stand-in for SAX for .NET's DefaultHandler (Org.System.Xml.Sax.Helpers): not the real library;
// written for Valsaza's callers (JabberMgr derives from it and overrides its handlers).
using Org.System.Xml.Sax;

namespace Org.System.Xml.Sax.Helpers
{
	/// <summary>
	/// A content handler that ignores everything; subclasses override what they want to see.
	/// </summary>
	public class DefaultHandler : IContentHandler
	{
		public virtual void StartElement(string uri, string localName, string qName, IAttributes atts)
		{
		}

		public virtual void EndElement(string uri, string localName, string qName)
		{
		}

		public virtual void Characters(char[] text, int start, int length)
		{
		}
	}
}
