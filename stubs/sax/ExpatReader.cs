// Stand-in for the Expat based SAX reader of SAX for .NET (Kds.Xml.Expat.ExpatReader): not the
// real library; written for Valsaza's callers (JabberMgr's input thread). The parsing is handed
// to System.Xml's XmlTextReader, which returns each node as soon as its bytes have arrived, so the
// handler sees every tag of an open network stream (the Jabber server's <stream:stream> is never
// closed while connected) without the reader waiting for the end of the document.
using System;
using System.Collections;
using System.Xml;
using Org.System.Xml.Sax;

namespace Kds.Xml.Expat
{
	/// <summary>
	/// Reads a document and reports its start tags, text and end tags to the content handler.
	/// </summary>
	public class ExpatReader
	{
		private bool _namespaces = true;
		private IContentHandler _contentHandler;
		private volatile bool _isAborted;

		/// <summary>
		/// Whether names are read with namespaces. Without them a prefixed name such as
		/// "stream:stream" is reported whole as the qName, and xmlns attributes as plain attributes.
		/// </summary>
		public bool Namespaces
		{
			get { return _namespaces; }
			set { _namespaces = value; }
		}

		public IContentHandler ContentHandler
		{
			get { return _contentHandler; }
			set { _contentHandler = value; }
		}

		/// <summary>
		/// Reads the input until the stream ends or Abort is called, reporting each node to the
		/// content handler as it arrives. Returns when the stream ends after a whole document or
		/// when aborted; an ill-formed document, a stream ending inside the document or a closed
		/// stream throws (XmlException or the stream's IOException/ObjectDisposedException).
		/// </summary>
		public void Parse(InputSource input)
		{
			_isAborted = false;
			XmlTextReader reader = new XmlTextReader(((StreamInputSource)input).Stream);
			reader.Namespaces = _namespaces;
			// Whitespace between tags is layout, not text (Valsaza's handler appends text to the
			// open element).
			reader.WhitespaceHandling = WhitespaceHandling.None;
			while (!_isAborted && reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						string uri = reader.NamespaceURI;
						string localName = reader.LocalName;
						string qName = reader.Name;
						bool isEmpty = reader.IsEmptyElement;
						Attributes atts = new Attributes();
						while (reader.MoveToNextAttribute())
							atts.Add(reader.Name, reader.Value);
						reader.MoveToElement();
						_contentHandler.StartElement(uri, localName, qName, atts);
						if (isEmpty && !_isAborted)
							_contentHandler.EndElement(uri, localName, qName);
						break;
					case XmlNodeType.EndElement:
						_contentHandler.EndElement(reader.NamespaceURI, reader.LocalName, reader.Name);
						break;
					case XmlNodeType.Text:
					case XmlNodeType.CDATA:
					case XmlNodeType.SignificantWhitespace:
						char[] text = reader.Value.ToCharArray();
						_contentHandler.Characters(text, 0, text.Length);
						break;
				}
			}
		}

		/// <summary>
		/// Stops the parse: Parse returns after the handler call that is under way (a handler may
		/// call it). The stream is left open; a Parse waiting for data ends when its stream closes.
		/// </summary>
		public void Abort()
		{
			_isAborted = true;
		}

		private class Attributes : IAttributes
		{
			private ArrayList _qNames = new ArrayList();
			private ArrayList _values = new ArrayList();

			public void Add(string qName, string value)
			{
				_qNames.Add(qName);
				_values.Add(value);
			}

			public int Length
			{
				get { return _qNames.Count; }
			}

			public string GetQName(int index)
			{
				return (string)_qNames[index];
			}

			public string GetValue(int index)
			{
				return (string)_values[index];
			}
		}
	}
}
