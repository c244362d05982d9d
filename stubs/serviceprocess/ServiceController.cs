// Stand-in for the Windows service manager's System.ServiceProcess.ServiceController: not the real
// one (Mono's throws NotImplementedException); written for Valsaza's callers (App.StartRendezvousService,
// App.StopRendezvousService, PresenceMgr.RendezvousService) and compiled into the program instead of
// the framework's System.ServiceProcess. The only service is the mDNS responder of the Rendezvous
// stand-in (stubs/rendezvous), listed as "Bonjour Service"; it lives in the program's own process,
// so it is running from the start.

namespace System.ServiceProcess
{
	public enum ServiceControllerStatus
	{
		Stopped,
		Running
	}

	/// <summary>
	/// A service and its state; the state is kept in this object.
	/// </summary>
	public class ServiceController
	{
		private static readonly string ResponderDisplayName = "Bonjour Service";

		private string _displayName;
		private ServiceControllerStatus _status;

		private ServiceController(string displayName, ServiceControllerStatus status)
		{
			_displayName = displayName;
			_status = status;
		}

		/// <summary>
		/// The services on this machine: the stand-in responder.
		/// </summary>
		public static ServiceController[] GetServices()
		{
			return new ServiceController[] { new ServiceController(ResponderDisplayName, ServiceControllerStatus.Running) };
		}

		public string DisplayName
		{
			get { return _displayName; }
		}

		public ServiceControllerStatus Status
		{
			get { return _status; }
		}

		public void Start()
		{
			_status = ServiceControllerStatus.Running;
		}

		public void Stop()
		{
			_status = ServiceControllerStatus.Stopped;
		}

		/// <summary>
		/// Reads the state again; this object is where the state is kept, so it stays as it is.
		/// </summary>
		public void Refresh()
		{
		}
	}
}
