using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace Valsaza
{
	public class ExceptionInfo
	{
		private Exception _ex;

		public ExceptionInfo(Exception ex)
		{
			_ex = ex;
		}

		// Don't put any try/catches here.
		// The entire thing might throw, but the caller cannot handle an exception gracefully.
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(_ex);
			sb.Append(StringUtils.NewLine + _ex.StackTrace);
			return sb.ToString();
		}
	}
}
