/*
 * Defines the program's base exception type, with only a parameterless constructor.
 */
using System;

namespace Valsaza
{
	public class ValsazaException : Exception
	{
		public ValsazaException()
		{
		}
	}
}
