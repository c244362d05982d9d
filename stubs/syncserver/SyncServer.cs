// Stand-in for the Valsaza sync server (https://<server>/sync-site/sync): not the real server;
// written for Valsaza's callers (SyncMgr.RequestThread, and the data files DataMgr reads).
// It serves the accounts kept in its data folder, one folder for each username holding
// "password" (one line), "account.xml" (client ID, full name, sync intervals in minutes) and the
// account's data files, and answers each request from them over HTTPS on 127.0.0.1.
//
// Usage: mono SyncServer.exe [port (443)] [data folder (data)] [PKCS#12 certificate (localhost.p12)]

using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace Valsaza.Stubs
{
	public class SyncServer
	{
		// Property names of SyncMgr and DataMgr.
		private const string RequestProp = "sync.request";
		private const string StatusProp = "sync.status";
		private const string ServerHasNewDataProp = "sync.serverHasNewData";
		private const string ClientIDProp = "sync.clientID";
		private const string FullNameProp = "sync.fullName";
		private const string ConfirmedFriendsProp = "sync.confirmedFriends";
		private const string NotConfirmedFriendsProp = "sync.notConfirmedFriends";
		private const string BlockedUsersProp = "sync.blockedUsers";
		private const string UnblockedUsersProp = "sync.unblockedUsers";
		private static readonly string[] IntervalProps = { "sync.statusIntervalMins", "sync.successfulIntervalMins", "sync.unsuccessfulIntervalMins" };
		private static readonly string[] IntervalAttributes = { "statusIntervalMins", "successfulIntervalMins", "unsuccessfulIntervalMins" };

		// The stand-in's own names: the account's change stamp at the client's last data sync (it
		// stays in the client's properties.xml), and the second step of a data sync and of a status
		// check, put into sync.request (any value but "end" and "quit" keeps SyncMgr's exchange
		// going, and SyncMgr sends it back when asked).
		private const string DataStampProp = "sync.serverDataStamp";
		private const string DataStep = "syncData";
		private const string StatusCheckStep = "syncStatusCheck";

		private const string CertificatePassword = "valsaza";

		// The client's data files by kind. SyncMgr writes an encrypted file only where none exists
		// (CryptoUtils.WriteFile creates a new file), so all of them are deleted before the
		// account's files are put; files the account no longer has are gone with them.
		private static readonly string[] DataFilePatterns = { "*.profile.xml", "*.matches.dat", "*.nomatches.dat", "friends.xml", "*.jpg" };

		private string _dataFolder;

		public SyncServer(string dataFolder)
		{
			_dataFolder = dataFolder;
		}

		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? Int32.Parse(args[0]) : 443;
			string dataFolder = args.Length > 1 ? args[1] : "data";
			string certificatePath = args.Length > 2 ? args[2] : "localhost.p12";

			X509Certificate2 certificate = new X509Certificate2(certificatePath, CertificatePassword);
			SyncServer server = new SyncServer(dataFolder);

			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Log("listening on https://127.0.0.1:" + port + "/sync-site/sync, accounts in " + Path.GetFullPath(dataFolder));

			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				try
				{
					server.Serve(client, certificate);
				}
				catch (Exception e)
				{
					Log("connection ended: " + e.GetType().Name + ": " + e.Message);
				}
				finally
				{
					client.Close();
				}
			}
		}

		#region HTTP

		private void Serve(TcpClient client, X509Certificate2 certificate)
		{
			client.ReceiveTimeout = 10000;
			client.SendTimeout = 10000;

			SslStream stream = new SslStream(client.GetStream(), false);
			stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);

			string[] requestLine = ReadLine(stream).Split(' ');
			Hashtable headers = new Hashtable(StringComparer.OrdinalIgnoreCase);
			string line;
			while ((line = ReadLine(stream)).Length != 0)
			{
				int colon = line.IndexOf(':');
				if (colon > 0)
				{
					headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
				}
			}

			// HttpWebRequest may ask before it sends the body.
			if ("100-continue".Equals((string)headers["Expect"], StringComparison.OrdinalIgnoreCase))
			{
				WriteBytes(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
			}

			byte[] body = new byte[headers.Contains("Content-Length") ? Int32.Parse((string)headers["Content-Length"]) : 0];
			for (int offset = 0, count; offset < body.Length; offset += count)
			{
				if ((count = stream.Read(body, offset, body.Length - offset)) == 0)
				{
					throw new IOException("the body ended early");
				}
			}

			if (requestLine.Length < 2 || requestLine[0] != "POST" || requestLine[1] != "/sync-site/sync")
			{
				Log(String.Join(" ", requestLine) + ": not found");
				Reply(stream, "404 Not Found", "text/plain", Encoding.ASCII.GetBytes("Not found"));
				return;
			}

			XmlDocument request = new XmlDocument();
			request.XmlResolver = null;
			try
			{
				request.Load(new MemoryStream(body));
			}
			catch (XmlException e)
			{
				Log("bad request: " + e.Message);
				Reply(stream, "400 Bad Request", "text/plain", Encoding.ASCII.GetBytes("Bad request"));
				return;
			}

			MemoryStream output = new MemoryStream();
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			using (XmlWriter writer = XmlWriter.Create(output, settings))
			{
				HandleRequest(request).Save(writer);
			}

			Reply(stream, "200 OK", "text/xml; charset=utf-8", output.ToArray());
		}

		private static string ReadLine(Stream stream)
		{
			StringBuilder line = new StringBuilder();
			int c;
			while ((c = stream.ReadByte()) != '\n')
			{
				if (c == -1)
				{
					throw new IOException("the connection closed");
				}

				if (c != '\r')
				{
					line.Append((char)c);
				}
			}

			return line.ToString();
		}

		private static void Reply(Stream stream, string status, string contentType, byte[] body)
		{
			WriteBytes(stream, Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + contentType +
				"\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
			WriteBytes(stream, body);
		}

		private static void WriteBytes(Stream stream, byte[] bytes)
		{
			stream.Write(bytes, 0, bytes.Length);
			stream.Flush();
		}

		#endregion

		#region Protocol

		private XmlDocument HandleRequest(XmlDocument request)
		{
			Hashtable props = new Hashtable();
			foreach (XmlElement elem in request.DocumentElement.SelectNodes("property"))
			{
				props[elem.GetAttribute("name")] = elem.GetAttribute("value");
			}

			string username = (string)props["username"];
			string step = (string)props[RequestProp];
			string accountFolder = GetAccountFolder(username);
			string note = "";

			XmlDocument response = new XmlDocument();
			response.AppendChild(response.CreateElement("response"));

			if (accountFolder == null || !ReadPassword(accountFolder).Equals(props["password"]))
			{
				PutProperty(response, StatusProp, "Invalid username or password.");
				PutProperty(response, RequestProp, "quit");
			}
			else if ("sync".Equals(step))
			{
				// A data sync, first step: ask for the changes the client keeps for the server.
				PutProperty(response, RequestProp, DataStep);
				PutProperty(response, StatusProp, "Receiving your data.");
				AddProperty(response, "get", RequestProp, null);
				AddProperty(response, "get", ConfirmedFriendsProp, null);
				AddProperty(response, "get", NotConfirmedFriendsProp, null);
				AddProperty(response, "get", BlockedUsersProp, null);
				AddProperty(response, "get", UnblockedUsersProp, null);
			}
			else if (DataStep.Equals(step))
			{
				// Second step: apply the client's changes to the account, then send the account.
				note = ApplyChanges(accountFolder, props);
				AddProperty(response, "delete", ConfirmedFriendsProp, null);
				AddProperty(response, "delete", NotConfirmedFriendsProp, null);
				AddProperty(response, "delete", BlockedUsersProp, null);
				AddProperty(response, "delete", UnblockedUsersProp, null);
				note += PutAccount(response, accountFolder);
				PutProperty(response, StatusProp, "Sync complete.");
				PutProperty(response, RequestProp, "end");
			}
			else if ("syncStatus".Equals(step))
			{
				// A status check, first step: ask for the stamp of the client's last data sync.
				PutProperty(response, RequestProp, StatusCheckStep);
				PutProperty(response, StatusProp, "Checking for new data.");
				AddProperty(response, "get", RequestProp, null);
				AddProperty(response, "get", DataStampProp, null);
			}
			else if (StatusCheckStep.Equals(step))
			{
				bool hasNewData = !GetDataStamp(accountFolder, GetBlockerIDs(accountFolder)).Equals(props[DataStampProp]);
				PutProperty(response, ServerHasNewDataProp, hasNewData ? "true" : "false");
				PutProperty(response, StatusProp, hasNewData ? "New data is waiting on the server." : "Your data is up to date.");
				PutProperty(response, RequestProp, "end");
			}
			else
			{
				PutProperty(response, StatusProp, "The server did not understand the request.");
				PutProperty(response, RequestProp, "quit");
			}

			Log("user " + username + ", " + RequestProp + " " + step + " -> " +
				response.SelectSingleNode("/response/property[@action='put' and @name='" + RequestProp + "']/@value").Value + note);
			return response;
		}

		private string GetAccountFolder(string username)
		{
			if (username == null || username.Length == 0 || username.StartsWith(".") || username.IndexOfAny(new char[] { '/', '\\' }) != -1)
			{
				return null;
			}

			string folder = Path.Combine(_dataFolder, username);
			return File.Exists(Path.Combine(folder, "password")) ? folder : null;
		}

		private static string ReadPassword(string accountFolder)
		{
			string[] lines = File.ReadAllLines(Path.Combine(accountFolder, "password"));
			return lines.Length != 0 ? lines[0] : "";
		}

		/// <summary>
		/// The account's change stamp: the newest write time of its folder (files added or removed)
		/// and of its files, and the accounts that block it (GetBlockerIDs).
		/// </summary>
		private static string GetDataStamp(string accountFolder, string[] blockerIDs)
		{
			long stamp = Directory.GetLastWriteTimeUtc(accountFolder).Ticks;
			foreach (string path in Directory.GetFiles(accountFolder))
			{
				stamp = Math.Max(stamp, File.GetLastWriteTimeUtc(path).Ticks);
			}

			return stamp + " " + String.Join(" ", blockerIDs);
		}

		/// <summary>
		/// The client IDs of the other accounts whose friends.xml blocks this account: a block
		/// hides both users from each other, so the account is served a block of each of them.
		/// </summary>
		private string[] GetBlockerIDs(string accountFolder)
		{
			string clientID = ReadAccount(accountFolder).GetAttribute("clientID");
			ArrayList ids = new ArrayList();
			foreach (string folder in Directory.GetDirectories(_dataFolder))
			{
				string path = Path.Combine(folder, "friends.xml");
				if (Path.GetFileName(folder) == Path.GetFileName(accountFolder) || !File.Exists(path) || !File.Exists(Path.Combine(folder, "account.xml")))
				{
					continue;
				}

				XmlDocument friends = new XmlDocument();
				friends.Load(path);
				if (friends.DocumentElement.SelectSingleNode("block[@id='" + clientID + "']") != null)
				{
					ids.Add(ReadAccount(folder).GetAttribute("clientID"));
				}
			}

			ids.Sort();
			return (string[])ids.ToArray(typeof(string));
		}

		private static XmlElement ReadAccount(string accountFolder)
		{
			XmlDocument account = new XmlDocument();
			account.Load(Path.Combine(accountFolder, "account.xml"));
			return account.DocumentElement;
		}

		/// <summary>
		/// Applies the client's pending lists (space-separated user IDs) to the account's
		/// friends.xml: confirmed friends lose their confirm flag, friends not confirmed are
		/// removed, blocked users get a block element and unblocked users lose theirs.
		/// </summary>
		private static string ApplyChanges(string accountFolder, Hashtable props)
		{
			string path = Path.Combine(accountFolder, "friends.xml");
			XmlDocument friends = new XmlDocument();
			if (File.Exists(path))
			{
				friends.Load(path);
			}
			else
			{
				friends.AppendChild(friends.CreateElement("friends"));
			}

			XmlElement root = friends.DocumentElement;
			StringBuilder note = new StringBuilder();
			XmlElement node;
			foreach (int id in GetIDs(props, ConfirmedFriendsProp, note))
			{
				while ((node = (XmlElement)root.SelectSingleNode("friend[@id='" + id + "' and @confirm='true']")) != null)
				{
					node.RemoveAttribute("confirm");
				}
			}

			foreach (int id in GetIDs(props, NotConfirmedFriendsProp, note))
			{
				while ((node = (XmlElement)root.SelectSingleNode("friend[@id='" + id + "' and @confirm='true']")) != null)
				{
					root.RemoveChild(node);
				}
			}

			foreach (int id in GetIDs(props, BlockedUsersProp, note))
			{
				AddBlock(friends, id.ToString());
			}

			foreach (int id in GetIDs(props, UnblockedUsersProp, note))
			{
				while ((node = (XmlElement)root.SelectSingleNode("block[@id='" + id + "']")) != null)
				{
					root.RemoveChild(node);
				}
			}

			if (note.Length != 0)
			{
				friends.Save(path);
			}

			return note.ToString();
		}

		/// <summary>Adds a block element for the user ID to friends.xml, unless it has one.</summary>
		private static void AddBlock(XmlDocument friends, string id)
		{
			if (friends.DocumentElement.SelectSingleNode("block[@id='" + id + "']") == null)
			{
				XmlElement block = friends.CreateElement("block");
				block.SetAttribute("id", id);
				friends.DocumentElement.AppendChild(block);
			}
		}

		private static ArrayList GetIDs(Hashtable props, string name, StringBuilder note)
		{
			ArrayList ids = new ArrayList();
			string value = (string)props[name];
			if (value != null)
			{
				foreach (string s in value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				{
					int id;
					if (Int32.TryParse(s, out id))
					{
						ids.Add(id);
					}
				}
			}

			if (ids.Count != 0)
			{
				note.Append(", " + name + " " + value.Trim());
			}

			return ids;
		}

		/// <summary>
		/// Puts the account's properties and files: XML and .dat files for the client to encrypt,
		/// pictures plain; friends.xml also blocks the accounts that block this one.
		/// </summary>
		private string PutAccount(XmlDocument response, string accountFolder)
		{
			XmlElement accountElem = ReadAccount(accountFolder);
			string[] blockerIDs = GetBlockerIDs(accountFolder);
			PutProperty(response, ClientIDProp, accountElem.GetAttribute("clientID"));
			PutProperty(response, FullNameProp, accountElem.GetAttribute("fullName"));
			for (int i = 0; i < IntervalProps.Length; i++)
			{
				if (accountElem.HasAttribute(IntervalAttributes[i]))
				{
					PutProperty(response, IntervalProps[i], accountElem.GetAttribute(IntervalAttributes[i]));
				}
				else
				{
					AddProperty(response, "delete", IntervalProps[i], null);
				}
			}

			PutProperty(response, DataStampProp, GetDataStamp(accountFolder, blockerIDs));

			foreach (string pattern in DataFilePatterns)
			{
				AddFile(response, "delete", pattern);
			}

			int count = 0;
			foreach (string pattern in DataFilePatterns)
			{
				string[] paths = Directory.GetFiles(accountFolder, pattern);
				Array.Sort(paths);
				foreach (string path in paths)
				{
					XmlElement file = AddFile(response, "put", Path.GetFileName(path));
					if (path.EndsWith(".xml"))
					{
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.Load(path);
						if (Path.GetFileName(path) == "friends.xml")
						{
							foreach (string id in blockerIDs)
							{
								AddBlock(doc, id);
							}
						}

						file.SetAttribute("format", "xml");
						file.SetAttribute("encrypt", "true");
						file.AppendChild(response.ImportNode(doc.DocumentElement, true));
					}
					else
					{
						file.SetAttribute("format", "base64");
						if (path.EndsWith(".dat"))
						{
							file.SetAttribute("encrypt", "true");
						}

						file.InnerText = Convert.ToBase64String(File.ReadAllBytes(path));
					}

					count++;
				}
			}

			return ", " + count + " files sent";
		}

		private static void PutProperty(XmlDocument response, string name, string value)
		{
			AddProperty(response, "put", name, value);
		}

		private static void AddProperty(XmlDocument response, string action, string name, string value)
		{
			XmlElement elem = response.CreateElement("property");
			elem.SetAttribute("action", action);
			elem.SetAttribute("name", name);
			if (value != null)
			{
				elem.SetAttribute("value", value);
			}

			response.DocumentElement.AppendChild(elem);
		}

		private static XmlElement AddFile(XmlDocument response, string action, string name)
		{
			XmlElement elem = response.CreateElement("file");
			elem.SetAttribute("action", action);
			elem.SetAttribute("name", name);
			response.DocumentElement.AppendChild(elem);
			return elem;
		}

		#endregion

		private static void Log(string text)
		{
			Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text);
		}
	}
}
