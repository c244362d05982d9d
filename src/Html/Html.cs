/*
 * Declares enumerations in the Valsaza.Html namespace: block formats, combinable command-state
 * flags, selection kinds, and two font-size scales with different numbering, HtmlFontSize running
 * 1 to 7 and FontUnit 0 to 10.
 */
using System;
using System.Windows.Forms;

namespace Valsaza.Html {
	public enum HtmlFormat {
		Normal,
		Formatted,
		Heading1,
		Heading2,
		Heading3,
		Heading4,
		Heading5,
		Heading6,
		Paragraph,
		OrderedList,
		UnorderedList
	}

	[Flags]
	public enum HtmlCommandInfo {
		Enabled = 0x01,
		Checked = 0x02
	}

	public enum HtmlSelectionType {
		Empty = 0,
		TextSelection = 1,
		ElementSelection = 2
	}

	public enum HtmlFontSize {
		Smallest = 1,
		Smaller = 2,
		Small = 3,
		Medium = 4,
		Large = 5,
		Larger = 6,
		Largest = 7
	}

	public enum FontUnit {
		Empty = 0,
		Smaller = 1, 
		Larger = 2,
		Type = 3, 
		XXSmall = 4,
		XSmall = 5,
		Small = 6,
		Medium = 7,
		Large = 8,
		XLarge = 9, 
		XXLarge = 10
	}
}
