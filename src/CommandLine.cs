using System;
using System.Text.RegularExpressions;
using System.Collections;

namespace Valsaza
{
	// Argument parser, support formats:
	// 
	// -param1 value1 --param2 /param3:"Test-:-work" 
	//   /param4=happy -param5 '--=nice=--'
	// 
	public class CommandLine
	{
		private Hashtable _parameters;

		public CommandLine(string[] args)
		{
			_parameters = new Hashtable();
			Regex regex = new Regex(@"^-{1,2}|^/|=|:", RegexOptions.IgnoreCase|RegexOptions.Compiled);
			Regex regQuote = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase|RegexOptions.Compiled);
			string parameter = null;
			foreach (string s in args) {
				// Look for new parameters (-, /, or --) and a possible enclosed value (=,:); an
				// argument without such a start is a value, whatever it holds
				string[] parts = Regex.IsMatch(s, @"^-{1,2}|^/") ? regex.Split(s, 3) : new string[] { s };
				switch (parts.Length) {
				case 1:		// Found a value (for the last parameter found (space separator))
							if (parameter != null) {
								if (!_parameters.ContainsKey(parameter)) {
									parts[0] = regQuote.Replace(parts[0], "$1");
									_parameters.Add(parameter, parts[0]);
								}
								parameter = null;
							}
							// Else Error: no parameter waiting for a value (skipped)
							break;

				case 2:		// Found a parameter (maybe the last one)
							if (parameter != null) {
								if (!_parameters.ContainsKey(parameter)) {
									_parameters.Add(parameter, "true");
								}
							}
							parameter = parts[1];
							break;

				case 3:		// Parameter with enclosed value
							// The value is in parts[2]

							if (parameter != null) {
								if (!_parameters.ContainsKey(parameter)) {
									_parameters.Add(parameter, "true");
								}
							}

							parameter = parts[1];

							// Remove possible enclosing characters (",')
							if (!_parameters.ContainsKey(parameter)) {
								parts[2] = regQuote.Replace(parts[2], "$1");
								_parameters.Add(parameter, parts[2]);
							}

							parameter = null;
							break;
				}
			}
			// In case a parameter is still waiting
			if (parameter != null) {
				if (!_parameters.ContainsKey(parameter)) {
					_parameters.Add(parameter, "true");
				}
			}
		}
		public string this[string param] {
			get {
				return (string)_parameters[param];
			}
		}
	}
}
