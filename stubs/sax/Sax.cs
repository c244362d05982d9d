// Stand-in for SAX for .NET (Org.System.Xml.Sax): not the real library; written for Valsaza's
// callers (JabberMgr), with only the interfaces and input source that JabberMgr uses.
using System.IO;

namespace Org.System.Xml.Sax
{
	/// <summary>
	/// The attributes of a start tag, by index.
	/// </summary>
	public interface IAttributes
	{
		int Length { get; }
		string GetQName(int index);
		string GetValue(int index);
	}

	/// <summary>
	/// Receives the start tags, end tags and text that a reader reports, in document order.
	/// </summary>
	public interface IContentHandler
	{
		void StartElement(string uri, string localName, string qName, IAttributes atts);
		void EndElement(string uri, string localName, string qName);
		void Characters(char[] text, int start, int length);
	}

	/// <summary>
	/// Where a reader takes the document from.
	/// </summary>
	public abstract class InputSource
	{
	}

	/// <summary>
	/// A document read from a stream (for instance an open network stream).
	/// </summary>
	public class StreamInputSource : InputSource
	{
		private Stream _stream;

		public StreamInputSource(Stream stream)
		{
			_stream = stream;
		}

		public Stream Stream
		{
			get { return _stream; }
		}
	}
}
