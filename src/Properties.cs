/*
 * Keeps named string settings in an XML file whose root element "properties" holds "p" elements,
 * each with "name" and "value" attributes. Open loads the file, or starts a new empty one if
 * loading fails, and every read, write and delete works on that in-memory document until Save
 * writes it back to the same path. Typed getters parse the stored strings and fall back to a
 * caller-supplied default on any failure. Names ending or starting with "*" become XPath wildcard
 * patterns for lookups.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;

namespace Valsaza
{
	public class Properties
	{
		private enum PredicateType { StartsWith, EndsWith, Contains, Equals }
		
		// ===========================================================
		// Constructors
		// ===========================================================	
		
		public Properties(string path)
		{
			_path = path;
		}

		// ===========================================================
		// Public Methods
		// ===========================================================	

		public void Open()
		{
			if(IsOpen)
			{
				return;
			}
			
			// Any load failure, whether the file is missing or is not well-formed XML, goes to
			// New, which replaces the file with an empty properties document.
			_propsDoc = new XmlDocument();
			try
			{
				_propsDoc.Load(_path);
			}
			catch
			{
				New();
			}
			
			_isOpen = true;
		}
		
		public void Close()
		{
			if(!IsOpen)
			{
				return;
			}
			
			_propsDoc = null;			
			_isOpen = false;
		}
		
		public bool IsOpen
		{
			get
			{
				return _isOpen;
			}	
		}	
		
		/// <summary>
		/// The existing file is deleted before writing, so the saved file holds only the current
		/// document.
		/// </summary>
		public void Save()
		{
			if(File.Exists(_path))
			{
				File.Delete(_path);
			}
			
			_propsDoc.Save(_path);
		}		
		
		public string GetProp(string name)
		{
			XmlNode node = SelectSingleNode(_propsDoc, PropertyPath(name));
			if(node != null)
			{
				return node.Attributes["value"].Value;
			}
			
			return null;
		}
		
		/// <summary>
		/// The property name is passed as the second argument to both Encrypt and Decrypt; a
		/// failing decryption returns null, just like a missing property.
		/// </summary>
		public string GetEncryptedProp(string name)
		{
			string s = GetProp(name);
			if(s != null)
			{
				try
				{
					s = CryptoUtils.Decrypt(s, name);
				}
				catch
				{
					s = null;
				}				
			}			

			return s;
		}		
		
		/// <summary>
		/// An existing "p" element with this name is reused, and SetNamedItem replaces its
		/// attributes, so a name never gains a second element through this method.
		/// </summary>
		public void PutProp(string name, string value)
		{
			XmlNode propNode = SelectSingleNode(_propsDoc, PropertyPath(name));
			if(propNode == null)
			{
				propNode = _propsDoc.CreateElement("p");
				_propsDoc.DocumentElement.AppendChild(propNode);
			}

			XmlAttribute nameAttr = _propsDoc.CreateAttribute("name");
			nameAttr.Value = name;
			propNode.Attributes.SetNamedItem(nameAttr);
		
			XmlAttribute valueAttr = _propsDoc.CreateAttribute("value");
			valueAttr.Value = value;
			propNode.Attributes.SetNamedItem(valueAttr);
		}		
		
		public void PutProp(string name, bool value)
		{
			PutProp(name, value ? "true" : "false");
		}
		
		public void PutProp(string name, int value)
		{
			PutProp(name, value.ToString());
		}
		
		/// <summary>
		/// Stored as four space-separated numbers, for example "10 20 300 200", which is the form
		/// GetFormRectProp parses back.
		/// </summary>
		public void PutProp(string name, Rectangle value)
		{
			PutProp(name, value.X + " " + value.Y + " " + value.Width + " " + value.Height);
		}
		
		public void PutEncryptedProp(string name, string value)
		{
			PutProp(name, CryptoUtils.Encrypt(value, name));
		}
		
		public void DeleteProp(string name)
		{
			XmlNode propNode = SelectSingleNode(_propsDoc, PropertyPath(name));
			if(propNode != null)
			{
				_propsDoc.DocumentElement.RemoveChild(propNode);
			}
		}

		/// <summary>
		/// A missing property makes propNode null, and the resulting exception is swallowed so the
		/// default is returned.
		/// </summary>
		public string GetStringProp(string name, string defaultValue)
		{
			try
			{
				XmlNode propNode = SelectSingleNode(_propsDoc, PropertyPath(name));
				return propNode.Attributes["value"].Value;
			}
			catch
			{
			}
			
			return defaultValue;
		}
						
		public long GetLongProp(string name, long defaultValue)
		{
			try
			{
				XmlNode propNode = SelectSingleNode(_propsDoc, PropertyPath(name));
				return long.Parse(propNode.Attributes["value"].Value);
			}
			catch
			{
			}
			
			return defaultValue;
		}
		
		public int GetIntProp(string name, int defaultValue)
		{
			try
			{
				XmlNode propNode = SelectSingleNode(_propsDoc, PropertyPath(name));
				return int.Parse(propNode.Attributes["value"].Value);
			}
			catch
			{
			}
			
			return defaultValue;
		}
		
		/// <summary>
		/// Only the exact lowercase strings "true" and "false" are recognised; "True" or "1"
		/// returns the default.
		/// </summary>
		public bool GetBoolProp(string name, bool defaultValue)
		{
			try
			{
				XmlNode propNode = SelectSingleNode(_propsDoc, PropertyPath(name));
				string value = propNode.Attributes["value"].Value;
				if("true".Equals(value))
				{
					return true;
				}
				else if("false".Equals(value))
				{
					return false;
				}
			}
			catch
			{
			}

			return defaultValue;
		}
		
		public Rectangle GetFormRectProp(string prop, Rectangle defaultValue)
		{
			try
			{
				string s = GetProp(prop);
				string[] t = s.Split(' ');
				int x = int.Parse(t[0]);
				int y = int.Parse(t[1]);
				int width = int.Parse(t[2]);
				int height = int.Parse(t[3]);
				
				Rectangle rect = new Rectangle(x, y, width, height);
				
				// Windows NT system have the concept of a "working region" which corresponds
				// to the primary monitor's display, minus any space allocated to the Windows Taskbar or any 
				// other appBars such as the Office Shortcut Bar.
				// http://msdn.microsoft.com/library/default.asp?url=/library/en-us/winui/winui/windowsuserinterface/windowing/screens.asp
				
				Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
				// The rectangle must lie entirely inside the primary screen's working area and be
				// at least 10 by 10; otherwise the default is used.
				if(rect.Left < workingArea.Left || rect.Right > workingArea.Right || 
					rect.Top < workingArea.Top || rect.Bottom > workingArea.Bottom || 
					rect.Width < 10 || rect.Height < 10)
				{
					// off screen, use default pos
					return defaultValue;
				}
				
				return rect;
			}
			catch
			{
			}
			
			return defaultValue;
		}

		/// <summary>
		/// The pattern uses the same "*" wildcards as PropertyPath, so "*" returns every property
		/// name.
		/// </summary>
		public IList GetNames(string pattern)
		{
			IList names = new ArrayList();
			IList props = SelectNodes(_propsDoc, PropertyPath(pattern));
			foreach(XmlNode node in props)
			{
				names.Add(node.Attributes["name"].Value);
			}
			
			return names;
		}		
		
		// ===========================================================
		// Private Methods
		// ===========================================================			
		
		private void New()
		{
			if(File.Exists(_path))
			{
				File.Delete(_path);
			}
			
			_propsDoc = new XmlDocument();
			_propsDoc.AppendChild(_propsDoc.CreateElement("properties"));
			Save();
		}	
		
		private string PropertyPath(string name)
		{
			string predValue;
			// A lone "*" starts and ends with "*", so it reduces to an empty string, and
			// contains(@name,'') matches every element.
			if(name.StartsWith("*"))
			{
				if(name.EndsWith("*"))
				{
					name = name.Substring(1);
					if(name.Length != 0)
					{
						name = name.Substring(0, name.Length-1);
					}
					predValue = "contains(@name,'"+name+"')";
				}
				else
				{
					// Suffix match: for "*abc", l is 3 and the predicate is
					// substring(@name,string-length(@name)-2,3)='abc'; XPath positions start at 1,
					// so a name "xabc" yields substring from 2 of length 3, which is "abc".
					name = name.Substring(1);
					int l = name.Length;
					predValue = "substring(@name,string-length(@name)-"+(l-1)+","+l+")='"+name+"'";
				}
			}
			else if(name.EndsWith("*"))
			{
				name = name.Substring(0, name.Length-1);
				predValue = "starts-with(@name,'"+name+"')";
			}
			else
			{
				predValue = "@name='"+name+"'";
			}
			
			return "/properties/p["+predValue+"]";
		}

		// Selects a list of nodes matching the XPath expression
		private IList SelectNodes(XmlDocument doc, string pattern)
		{
			IList ret = new ArrayList();
			XmlNodeList nodes = doc.SelectNodes(pattern);
			foreach (XmlNode node in nodes)
			{ 
				ret.Add(node);
			}
			
			return ret;		
		} 
		
		// Selects the first XmlNode that matches the XPath expression
		private XmlNode SelectSingleNode(XmlDocument doc, string pattern)
		{
			return doc.SelectSingleNode(pattern);		
		} 
		
	
		// ===========================================================
		// Private Fields
		// ===========================================================	
		
		private string _path = null;
		/// <summary>
		/// Null until Open and again after Close; the other public methods use it without checking
		/// IsOpen, so Open must come first.
		/// </summary>
		private XmlDocument _propsDoc;
		private bool _isOpen = false;
			
	}
}
