/*
 * Reads and writes files as byte arrays; the reads give null on failure, while write errors
 * propagate.
 */
using System;
using System.IO;

using log4net;

namespace Valsaza
{
	public class FileUtils
	{
		private static readonly ILog _logger = LogManager.GetLogger(typeof(FileUtils));

		/// <summary>
		/// Opens with FileShare.ReadWrite so a file held open by another writer can still be read;
		/// ReadBytes returns fewer bytes than length if the file ends first.
		/// </summary>
		public static byte[] ReadFile(string path, int offset, int length)
		{
			FileStream file = null;
			BinaryReader reader = null;
			byte[] data = null;
			try
			{
				file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				file.Position = offset;

				reader = new BinaryReader(file);
				data = reader.ReadBytes(length);
			}
			catch (Exception exc)
			{
    			// Failures are logged only at debug level and give null; if opening failed, reader
    			// is still null and the close below throws into its empty catch.
    			_logger.Debug(new ExceptionInfo(exc));
			}
			finally
			{
				try { reader.Close(); } catch {}
			}

			return data;
		}

		public static byte[] ReadFile(string path)
		{
			try
			{
				return ReadFile(path, 0, (int)new FileInfo(path).Length);
			}
			catch
			{
				return null;
			}
		}

		public static void WriteFile(string path, byte[] data, int offset, int length)
		{
			BinaryWriter writer = null;

			try
			{
				// FileMode.Create truncates an existing file.
				FileStream file = new FileStream(path, FileMode.Create);
				writer = new BinaryWriter(file);
				writer.Write(data, offset, length);
			}
			finally
			{
				try { writer.Close(); } catch {}
			}
		}

		public static void WriteFile(string path, byte[] data)
		{
			WriteFile(path, data, 0, data.Length);
		}
	}
}
