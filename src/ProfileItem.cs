/*
 * Reads one display entry from an XML element's label, value, type and bold attributes, and builds
 * the text to show from the label and value according to the type.
 */
using System;
using System.Xml;

namespace Valsaza
{
	public class ProfileItem
	{
		// ===========================================================
		// Constructors
		// ===========================================================	
		
		public ProfileItem(XmlElement elem)
		{
			_label = elem.GetAttribute("label");
			_value = elem.GetAttribute("value");
			_type = elem.GetAttribute("type");
			// GetAttribute gives an empty string for a missing attribute, so the string fields are
			// never null; bold is set only for the exact lowercase text "true".
			_isBold = "true".Equals(elem.GetAttribute("bold"));
		}
		
		// ===========================================================
		// Public Getters
		// ===========================================================
		
		public string DisplayValue
		{
			get
			{
				// Order matters: a MultiList item returns its value alone even if its label holds
				// the $value placeholder.
				if(IsMultiListItem)
				{
					// for a multi-item list header, the value attribute is used to store the name of the header
					return _value;
				}
				else if(_label.IndexOf("$value") != -1)
				{
					// Every $value in the label is replaced, e.g. label "Age: $value" with value
					// "30" gives "Age: 30".
					return _label.Replace("$value", _value);
				}
				else if(_label.Length != 0 && _value.Length != 0)
				{
					// Both parts present are joined with one space; if either is empty, the plain
					// concatenation below returns the other alone.
					return _label + " " + _value;
				}
				else
				{
					return _label + _value;
				}
			}
		}
		
		public string Label
		{
			get
			{
				return _label;
			}
		}
		
		public bool IsBold
		{
			get
			{
				return _isBold;
			}
		}
		
		public bool IsHeaderItem
		{
			get
			{
				return "Header".Equals(_type);
			}
		}
		
		public bool IsMultiListItem
		{
			get
			{
				return "MultiList".Equals(_type);
			}
		}
				
		// ===========================================================
		// Private Fields
		// ===========================================================
		
		private string _label = null;
		private string _value = null;
		private string _type = null;
		private bool _isBold = false;
			
	}
}
