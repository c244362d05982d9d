// Stand-in for the Bonjour/mDNSResponder responder and its .NET binding (Rendezvous.DNSService):
// not the real responder or binding; written for Valsaza's callers (PresenceMgr), working on this
// machine only. No multicast is sent: each registration is a file in a folder under the temp
// directory, which every process on this machine reads, and browse, resolve and record queries
// are answered from those files and from the system resolver.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Rendezvous
{
	public class DNSService
	{
		#region Fields and Types

		// Registrations, one file each, seen by every process on this machine.
		private static readonly string Folder = Path.Combine(Path.GetTempPath(), "valsaza-rendezvous");
		private static readonly string FileExtension = ".reg";
		private static readonly string DefaultDomain = "local.";
		// Everything here is on this machine, so every answer names the loopback interface.
		private static readonly int LocalInterfaceIndex = 1;
		private static readonly int PollMillis = 500;
		private static readonly int AddressTtl = 120;

		[Flags]
		public enum ServiceFlags { None = 0, Add = 2 };

		public enum ErrorCode { NoError = 0, NameConflict = 1, NoSuchRecord = 2, BadReference = 3 };

		public delegate void RegisterReply(ServiceRef sdRef, ServiceFlags flags, ErrorCode errorCode, string name, string regtype, string domain);
		public delegate void BrowseReply(ServiceRef sdRef, ServiceFlags flags, int interfaceIndex, ErrorCode errorCode, string serviceName, string regtype, string replyDomain);
		public delegate void ResolveReply(ServiceRef sdRef, ServiceFlags flags, int interfaceIndex, ErrorCode errorCode, string fullName, string hostTarget, ushort port, byte[] txtRecord);
		public delegate void QueryRecordReply(ServiceRef sdRef, ServiceFlags flags, int interfaceIndex, ErrorCode errorCode, string fullName, int rrtype, int rrclass, byte[] rdata, int ttl);

		// The handle of one operation; disposing it ends the operation (its poll thread stops, its
		// registration file is deleted).
		public class ServiceRef : IDisposable
		{
			internal volatile bool _disposed = false;
			internal string _path;
			internal readonly string _id = Guid.NewGuid().ToString();

			public void Dispose()
			{
				if (_disposed)
				{
					return;
				}
				_disposed = true;
				if (_path != null)
				{
					// A newer registration of the same name (another ServiceRef) is left alone.
					Registration registration = Registration.Read(_path);
					if (registration != null && registration.Ref == _id)
					{
						File.Delete(_path);
					}
				}
			}
		}

		// Extra records of a registration. None are added here: UpdateRecord is given null, which
		// means the registration's own TXT record.
		public class RecordRef
		{
		}

		public class DNSServiceException : Exception
		{
			private ErrorCode _errorCode;

			public DNSServiceException(ErrorCode errorCode) : base("DNSService error " + errorCode)
			{
				_errorCode = errorCode;
			}

			public ErrorCode ErrorCode
			{
				get { return _errorCode; }
			}
		}

		// The content of one registration file: key=value lines.
		private class Registration
		{
			public string Name;
			public string Type;
			public string Domain;
			public ushort Port;		// host order in the file
			public byte[] TxtRecord;
			public int Owner;
			public string Ref;

			public static Registration Read(string path)
			{
				Hashtable values = new Hashtable();
				try
				{
					foreach (string line in File.ReadAllLines(path))
					{
						int eq = line.IndexOf('=');
						if (eq > 0)
						{
							values[line.Substring(0, eq)] = line.Substring(eq + 1);
						}
					}
					Registration registration = new Registration();
					registration.Name = (string)values["name"];
					registration.Type = (string)values["type"];
					registration.Domain = (string)values["domain"];
					registration.Port = UInt16.Parse((string)values["port"]);
					registration.TxtRecord = Convert.FromBase64String((string)values["txt"]);
					registration.Owner = Int32.Parse((string)values["owner"]);
					registration.Ref = (string)values["ref"];
					return registration;
				}
				catch (Exception)
				{
					// Gone, or not a registration.
					return null;
				}
			}

			public void Write(string path)
			{
				// Written beside and then moved over the old file, so readers never see half of it.
				string temp = path + "." + Process.GetCurrentProcess().Id + ".tmp";
				File.WriteAllText(temp,
					"name=" + Name + "\n" +
					"type=" + Type + "\n" +
					"domain=" + Domain + "\n" +
					"port=" + Port + "\n" +
					"txt=" + Convert.ToBase64String(TxtRecord) + "\n" +
					"owner=" + Owner + "\n" +
					"ref=" + Ref + "\n");
				if (File.Exists(path))
				{
					File.Replace(temp, path, null);
				}
				else
				{
					File.Move(temp, path);
				}
			}

			public string FullName
			{
				get { return Name + "." + Type + "." + Domain; }
			}
		}

		#endregion

		#region Operations

		public static ServiceRef Register(int flags, int interfaceIndex, string name, string regtype, string domain, string host, ushort port, byte[] txtRecord, RegisterReply callBack)
		{
			Directory.CreateDirectory(Folder);
			domain = domain ?? DefaultDomain;
			ServiceRef sdRef = new ServiceRef();
			string path = PathFor(name, regtype, domain);
			Registration existing = Registration.Read(path);
			ErrorCode errorCode = ErrorCode.NoError;
			if (existing != null && IsAlive(existing.Owner))
			{
				errorCode = ErrorCode.NameConflict;
			}
			else
			{
				Registration registration = new Registration();
				registration.Name = name;
				registration.Type = regtype;
				registration.Domain = domain;
				registration.Port = (ushort)IPAddress.NetworkToHostOrder((short)port);
				registration.TxtRecord = txtRecord ?? new byte[0];
				registration.Owner = Process.GetCurrentProcess().Id;
				registration.Ref = sdRef._id;
				registration.Write(path);
				sdRef._path = path;
			}
			return Start(sdRef, delegate
			{
				if (!sdRef._disposed)
				{
					callBack(sdRef, ServiceFlags.None, errorCode, name, regtype, domain);
				}
			});
		}

		public static void UpdateRecord(ServiceRef sdRef, RecordRef recordRef, int flags, byte[] rdata, int ttl)
		{
			Registration registration = null;
			if (sdRef != null && !sdRef._disposed && sdRef._path != null && recordRef == null)
			{
				registration = Registration.Read(sdRef._path);
			}
			if (registration == null || registration.Ref != sdRef._id)
			{
				throw new DNSServiceException(ErrorCode.BadReference);
			}
			registration.TxtRecord = rdata;
			registration.Write(sdRef._path);
		}

		public static ServiceRef Browse(int flags, int interfaceIndex, string regtype, string domain, BrowseReply callBack)
		{
			Directory.CreateDirectory(Folder);
			domain = domain ?? DefaultDomain;
			ServiceRef sdRef = new ServiceRef();
			return Start(sdRef, delegate
			{
				// Registration ref -> registration, as last seen.
				Hashtable known = new Hashtable();
				while (!sdRef._disposed)
				{
					// The first answers come a poll later, as the responder's come after a round
					// trip: the caller has finished starting by then.
					Thread.Sleep(PollMillis);
					Hashtable seen = new Hashtable();
					foreach (string path in Directory.GetFiles(Folder, "*" + FileExtension))
					{
						Registration registration = Registration.Read(path);
						if (registration == null || registration.Type != regtype || registration.Domain != domain)
						{
							continue;
						}
						if (!IsAlive(registration.Owner))
						{
							File.Delete(path);
							continue;
						}
						seen[registration.Ref] = registration;
					}
					foreach (Registration registration in known.Values)
					{
						if (!seen.ContainsKey(registration.Ref) && !sdRef._disposed)
						{
							callBack(sdRef, ServiceFlags.None, LocalInterfaceIndex, ErrorCode.NoError, registration.Name, regtype, domain);
						}
					}
					foreach (Registration registration in seen.Values)
					{
						if (!known.ContainsKey(registration.Ref) && !sdRef._disposed)
						{
							callBack(sdRef, ServiceFlags.Add, LocalInterfaceIndex, ErrorCode.NoError, registration.Name, regtype, domain);
						}
					}
					known = seen;
				}
			});
		}

		public static ServiceRef Resolve(int flags, int interfaceIndex, string name, string regtype, string domain, ResolveReply callBack)
		{
			domain = domain ?? DefaultDomain;
			ServiceRef sdRef = new ServiceRef();
			string path = PathFor(name, regtype, domain);
			return Start(sdRef, delegate
			{
				// Answers when the registration is found and again whenever its port or TXT
				// record changes, until disposed (PresenceMgr keeps the resolve running to
				// follow the other side's presence).
				string last = null;
				while (!sdRef._disposed)
				{
					Registration registration = Registration.Read(path);
					if (registration != null && IsAlive(registration.Owner))
					{
						string state = registration.Port + " " + Convert.ToBase64String(registration.TxtRecord);
						if (state != last)
						{
							last = state;
							callBack(sdRef, ServiceFlags.None, LocalInterfaceIndex, ErrorCode.NoError, registration.FullName, "localhost", (ushort)IPAddress.HostToNetworkOrder((short)registration.Port), registration.TxtRecord);
						}
					}
					else
					{
						last = null;
					}
					Thread.Sleep(PollMillis);
				}
			});
		}

		public static ServiceRef QueryRecord(ServiceFlags flags, int interfaceIndex, string fullName, int rrtype, int rrclass, QueryRecordReply callBack)
		{
			ServiceRef sdRef = new ServiceRef();
			return Start(sdRef, delegate
			{
				// Only A records (type 1, class IN 1) are held: the first IPv4 address the system
				// resolver gives for the host.
				byte[] rdata = null;
				if (rrtype == 1 && rrclass == 1)
				{
					try
					{
						foreach (IPAddress address in Dns.GetHostAddresses(fullName.TrimEnd('.')))
						{
							if (address.AddressFamily == AddressFamily.InterNetwork)
							{
								rdata = address.GetAddressBytes();
								break;
							}
						}
					}
					catch (SocketException)
					{
					}
				}
				if (!sdRef._disposed)
				{
					callBack(sdRef, rdata != null ? ServiceFlags.Add : ServiceFlags.None, LocalInterfaceIndex, rdata != null ? ErrorCode.NoError : ErrorCode.NoSuchRecord, fullName, rrtype, rrclass, rdata ?? new byte[0], AddressTtl);
				}
			});
		}

		#endregion

		#region Helpers

		// Replies come on a background thread of the stand-in, as the responder's do.
		private static ServiceRef Start(ServiceRef sdRef, ThreadStart work)
		{
			Thread thread = new Thread(work);
			thread.IsBackground = true;
			thread.Name = "DNSService";
			thread.Start();
			return sdRef;
		}

		private static string PathFor(string name, string regtype, string domain)
		{
			return Path.Combine(Folder, Uri.EscapeDataString(name + "." + regtype + "." + domain) + FileExtension);
		}

		private static bool IsAlive(int processID)
		{
			try
			{
				return !Process.GetProcessById(processID).HasExited;
			}
			catch (Exception)
			{
				return false;
			}
		}

		#endregion
	}
}
