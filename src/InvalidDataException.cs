/*
 * Declares a parameterless ValsazaException subtype used to signal invalid data.
 */
namespace Valsaza
{
	public class InvalidDataException : ValsazaException
	{
		public InvalidDataException()
		{
		}
	}
}
