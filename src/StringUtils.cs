/*
 * Provides static string helpers for a Windows Forms program: shortening text with an ellipsis to
 * fit a control's area, escaping and unescaping the five HTML special characters, turning line
 * breaks into HTML breaks, building a string of repeated characters and formatting an error
 * message with an exception's type name.
 */
using System;using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Valsaza
{

	public class StringUtils
	{
		public static string FitString(string str, Control ctrl)
		{
			return FitString(str, ctrl, ctrl.Width, ctrl.Height);
		}
		
		public static string FitString(string str, Control ctrl, int width, int height)
		{
			if(str == null)
			{
				return null;
			}
			
			int charCount;
			int linesFilled;		
			
			Graphics grx = ctrl.CreateGraphics();

			// LineLimit keeps only lines that fit entirely, so charCount counts just the
			// characters of whole visible lines.
			StringFormat strFormat = new StringFormat(StringFormatFlags.LineLimit);
			
			int ellipsisWidth = (int)grx.MeasureString(new string(_ellipsisChar, 1), ctrl.Font).Width;
			
			// The width leaves room for the appended ellipsis, and the height is at least the
			// height of the whole string as measured on one unbounded layout, so at least one line
			// is available.
			SizeF size = new SizeF(width-ellipsisWidth, Math.Max(height, grx.MeasureString(str, ctrl.Font).Height));
			strFormat.Trimming = StringTrimming.EllipsisCharacter;
			
			grx.MeasureString(str, ctrl.Font, size, strFormat, out charCount, out linesFilled);

			if(charCount < str.Length)
			{
				str = str.Substring(0, charCount) + _ellipsisChar;
			}
			
			grx.Dispose();
			strFormat.Dispose();
			
			return str;
		}
				
		public static string NewLine
		{
			get
			{
				return Environment.NewLine;
			}
		}
						
    public static bool IsNullOrEmpty(string s)
    {
      return s == null || s.Length == 0;
    }

    /// <summary>
    /// A negative n throws from the StringBuilder constructor; zero returns an empty string.
    /// </summary>
    public static string StringFromChars(char c, int n)
    {
      StringBuilder buf = new StringBuilder(n);

      for(int i = 0; i < n; i++)
      {
        buf.Append(c);
      }

      return buf.ToString();
    }
	
	public static string EscapeHtml(string text)
	{
		// Ampersands are escaped first so the "&" in entities added by the later replacements is
		// not escaped again.
		text = text.Replace("&", "&amp;");
		text = text.Replace("<", "&lt;");
		text = text.Replace(">", "&gt;");
		text = text.Replace("'", "&#39;");
		text = text.Replace("\"", "&quot;");
		
		return text;
	}
	
	public static string UnescapeHtml(string text)
	{
		text = text.Replace("&lt;", "<");
		text = text.Replace("&gt;", ">");
		text = text.Replace("&#39;", "'");
		text = text.Replace("&quot;", "\"");
		// Ampersand is restored last so that "&amp;lt;" becomes "&lt;" and is not decoded further
		// into "<".
		text = text.Replace("&amp;", "&");
			
		return text;
	}
	
	public static string FormatHtmlLineBreaks(string text)
	{
		return text.Replace(NewLine, "<br/>");
	}
	
	/// <summary>
	/// Only the exception's type name is added, after a blank line; its message is not included.
	/// </summary>
	public static string FormatErrorMsg(String text, Exception ex)
	{
			return text + NewLine + NewLine + 
				"[" + ex.GetType().Name + "]";
	}

		private static readonly char _ellipsisChar = '…';		
	}
}
