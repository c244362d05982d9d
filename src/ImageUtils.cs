/*
 * Builds Bitmap and Icon objects, either from a file on disk or from resources embedded in the
 * running assembly.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.IO;

namespace Valsaza
{
	public class ImageUtils
	{
		/// <summary>
		/// The whole file is read before the Bitmap is made, so the image draws from memory; any
		/// failure, such as a missing file or non-image data, returns null.
		/// </summary>
		public static Bitmap BitmapFromFile(string path)
		{
			try
			{
				return new Bitmap(new MemoryStream(FileUtils.ReadFile(path)));
			}
			catch
			{
				// Ignore.
			}

			return null;
		}

		public static Icon LoadIcon(string name)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			// GetManifestResourceStream returns null when no resource has this name.
			string iconStreamName = App.Name + "." + name + ".ico";
			using (Stream iconStream = assembly.GetManifestResourceStream(iconStreamName))
			{
				return new Icon(iconStream);
			}
		}

		public static Bitmap LoadBitmap(string name)
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			string bitmapStreamName = App.Name + "." + name + ".bmp";
			// A bitmap needs its stream while it lives, so a copy that needs none is returned.
			using (Stream bitmapStream = assembly.GetManifestResourceStream(bitmapStreamName))
			using (Bitmap bitmap = new Bitmap(bitmapStream))
			{
				return new Bitmap(bitmap);
			}
		}
	}
}
