/*
 * Runs synchronization with a server over HTTPS on a background thread, staging all changes in a
 * sibling ".new" folder beside the data folder. Sync starts the thread, BeginSync copies data into
 * the staging folder and builds the first XML request, and the loop then posts each request and
 * applies the response's property and file commands to the staging copy. These commands also build
 * the next request, and the loop repeats until the server sets the request property to "end" or
 * "quit". EndSync records times, stores a master hash or discards the staging folder, and reports
 * through OnProgress. A Windows Forms timer, created by Open, triggers background syncs, and
 * InstallNewDataFolder swaps the staged folder into place.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using log4net;

 namespace Valsaza
{
	public class SyncMgr :IDisposable
	{
		/// <summary>
		/// InProgress keeps the request loop in RequestThread running; HandleResponse moves it to
		/// Succeeded or Failed from the server's request property.
		/// </summary>
		public enum SyncState
		{
			SyncInProgress,
			SyncFailed,
			SyncSucceeded		
		}	
	
		public enum SyncType
		{
			Status,
			Data
		}
		
		/// <summary>
		/// Names of entries in the staging properties file; SyncRequestProp carries the command
		/// exchanged with the server ("sync" or "syncStatus" outgoing, "end" or "quit" ending the
		/// loop).
		/// </summary>
		public static readonly string SyncRequestProp = "sync.request";
		public static readonly string SyncStatusProp = "sync.status";
		public static readonly string SyncServerHasNewDataProp = "sync.serverHasNewData";
		
		public static readonly string LastSyncStatusTimeProp = "sync.lastSyncStatusTime";		
		public static readonly string LastSyncTimeProp = "sync.lastSyncTime";
		public static readonly string LastSuccessfulSyncTimeProp = "sync.lastSuccessfulSyncTime";
		public static readonly string SyncStatusIntervalMinsProp = "sync.statusIntervalMins";
		public static readonly string SuccessfulSyncIntervalMinsProp = "sync.successfulIntervalMins";
		public static readonly string UnsuccessfulSyncIntervalMinsProp = "sync.unsuccessfulIntervalMins";
		
		/// <summary>
		/// Holds the base64 text of CalcMasterHash, written only after a successful Data sync while
		/// IsDataEncrypted is set.
		/// </summary>
		public static readonly string MasterHashProp = "sync.masterHash";

		
		private static readonly ILog _logger = LogManager.GetLogger(typeof(SyncMgr));

		public delegate void ProgressHandler(SyncType type, SyncState state, string status);
		/// <summary>
		/// When non-null, sent as the "version" request property in place of App.Version.
		/// </summary>
		public static string DebugSyncVersion;		
		/// <summary>
		/// Called through DoOnProgress from the request thread, so handlers run off the UI thread;
		/// their exceptions are logged and swallowed.
		/// </summary>
		public static SyncMgr.ProgressHandler OnProgress;
		
		private App _app;
		private Properties _properties;
		private SyncState _state;
		/// <summary>
		/// Replaced for every round by ParseResponse; the get handlers append to it and
		/// RequestThread adds the fixed fields before posting.
		/// </summary>
		private XmlDocument _requestDoc;
		/// <summary>
		/// Non-null exactly while a sync runs; EndSync clears it under the lock, which is what
		/// IsSyncing reports.
		/// </summary>
		private Thread _requestThread;
		private System.Windows.Forms.Timer _backgroundSyncTimer;
		private bool _isOpen;
		private bool _isCancelled;
		private bool _isDataEncrypted = true;
		
		private bool _serverHasNewData;
		/// <summary>
		/// -1 means no interval is waiting for the timer to be enabled.
		/// </summary>
		private int _forcedBackgroundSyncTimerInterval = -1;
		
		private SyncType _syncType;
		
		public SyncMgr(App app)
		{
			_app = app;
		}
		
		#region IDisposable methods
		
		/// <summary>
		/// Releases only the timer; a running sync thread is not cancelled here.
		/// </summary>
		public void Dispose()
		{
			if(_backgroundSyncTimer != null)
			{
				_backgroundSyncTimer.Dispose();
				_backgroundSyncTimer = null;
			}	    
		}
		
		#endregion
		
		public void Open()
		{
			if(IsOpen)
				return;
			    
			// The timer is created disabled; IsBackgroundSyncEnabled and
			// ForcedBackgroundSyncTimerInterval dereference it, so they need Open first and fail
			// after Close.
			_backgroundSyncTimer = new System.Windows.Forms.Timer();
			_backgroundSyncTimer.Tick += new System.EventHandler(OnBackgroundSyncTimer);
			
			_isOpen = true;
		}
		
		public void Close()
		{
			if(!IsOpen)
				return;
			
			_backgroundSyncTimer.Dispose();			
			_backgroundSyncTimer = null;
			
			// A sync still running is interrupted so it does not outlive the closed manager.
			if(IsSyncing)
				CancelSync();

      _serverHasNewData = false;
      
			_isOpen = false;
		}
			
		public bool IsOpen
		{
			get	{ return _isOpen; }
		}
	
		public bool IsSyncing
		{
			get { return (_requestThread != null); }
		}
		
		public bool IsBackgroundSyncEnabled
		{
			get { return _backgroundSyncTimer.Enabled; }
			
			// A pending forced interval is used once and reset to -1; otherwise the interval is
			// computed from the last sync times.
			set 
			{ 
				if(value == true)
				{
					if(_forcedBackgroundSyncTimerInterval != -1)
					{
						_backgroundSyncTimer.Interval = _forcedBackgroundSyncTimerInterval;
						_forcedBackgroundSyncTimerInterval = -1;
					}
					else
					{
						_backgroundSyncTimer.Interval = BackgroundSyncTimerInterval;
					}
					
					_backgroundSyncTimer.Enabled = true;
				  _logger.Debug("next sync check at "+DateTime.Now.AddMilliseconds(_backgroundSyncTimer.Interval));
			  }
				else
					_backgroundSyncTimer.Enabled = false; 
			}
		}
		
		/// <summary>
		/// Example: last sync 10:00 equal to the last successful sync and a successful interval of
		/// 60 gives 11:00; if they differ the unsuccessful interval applies. A never-set time (zero
		/// ticks) or one in the future gives now.
		/// </summary>
		public DateTime NextBackgroundSyncTime 
		{
			get 
			{ 
				DateTime now = DateTime.Now;				
				DateTime lastSyncTime = _app.DataMgr.LastSyncTime;
				
				if((lastSyncTime.Ticks == 0) || (lastSyncTime > now))
					return now;
				
				if(_app.DataMgr.LastSyncTime.Equals(_app.DataMgr.LastSuccessfulSyncTime))
					return lastSyncTime.AddMinutes(_app.DataMgr.SuccessfulSyncIntervalMins);
				
				return lastSyncTime.AddMinutes(_app.DataMgr.UnsuccessfulSyncIntervalMins);				
			}
		}
		
		public int ForcedBackgroundSyncTimerInterval
		{		
			// Marks the server as having new data so the next tick runs a Data sync; a running
			// timer is retimed at once, otherwise the value waits for the timer to be enabled.
			set 
			{ 
			  _serverHasNewData = true;
			  
			  if(IsBackgroundSyncEnabled)
				  _backgroundSyncTimer.Interval = value;
				else
					_forcedBackgroundSyncTimerInterval = value; 
			}
		}		
		
		public bool ServerHasNewData
		{
			get { return _serverHasNewData; }
		}
		
		public void Sync(SyncType syncType)
		{
			// The lock and IsSyncing check keep a single request thread; a call made while one
			// runs is ignored.
			lock(this)
			{
				if(IsSyncing)
					return;
				else
				{  
					_syncType = syncType;
					_isCancelled = false;
					_requestThread = new Thread(new ThreadStart(RequestThread));
					// A background thread does not keep the process alive on exit.
					_requestThread.IsBackground = true;					
					_requestThread.Start();
				}
			}
		}

		public bool IsDataEncrypted
		{
		  get { return _isDataEncrypted; }
		  set { _isDataEncrypted = value; }
  	}
		
		public void CancelSync()
		{
			lock(this)
			{
				// Interrupt only takes effect when the thread blocks in a wait, sleep or join; the
				// flag lets a WebException raised during cancellation be reported as a cancel.
				_isCancelled = true;
				
				if(_requestThread != null)
					_requestThread.Interrupt();
			}
		}
		
		/// <summary>
		/// Deletes any previous ".old" folder, moves the live folder to ".old" and the staged
		/// folder into its place; Directory.Move throws if ".new" is missing.
		/// </summary>
		public void InstallNewDataFolder()
		{
			if(Directory.Exists(OldDataFolder))
				Directory.Delete(OldDataFolder, true);
				
			if(Directory.Exists(_app.DataMgr.DataFolder))
				Directory.Move(_app.DataMgr.DataFolder, OldDataFolder);
				
			Directory.Move(NewDataFolder, _app.DataMgr.DataFolder);
		}
		
		/// <summary>
		/// Hashes the UTF-8 ID followed by each file name and its hash, in sorted path order; files
		/// whose hash comes back null are left out. Example: ID 42 and one file "a.xml" with a
		/// 20-byte hash gives a 2 + 5 + 20 = 27-byte buffer.
		/// </summary>
		public byte[] CalcMasterHash(string dirPath, int valsazaID)
		{
		  string[] paths = Directory.GetFiles(dirPath);
		  Hashtable files = new Hashtable();
		  
		  //sort the files to be safe
		  Array.Sort(paths);
		  
		  int byteCount = valsazaID.ToString().Length;
		  
		  foreach(string path in paths)
		  {
		    byte[] hash = CryptoUtils.GetEncryptedFileHash(path);
		    
		    if(hash == null)
		      continue;
		    
		    string file = Path.GetFileName(path);
		    
		    // Keyed by file name so the second pass reuses hashes instead of computing them again.
		    files[file] = hash;
		    byteCount += file.Length + hash.Length;
		  }
		  
		  byte[] buffer = new byte[byteCount];
      int offset = 0;
      
		  string valsazaIDStr = valsazaID.ToString();
		  Encoding.UTF8.GetBytes(valsazaIDStr, 0, valsazaIDStr.Length, buffer, 0);
		  offset += valsazaIDStr.Length;
		  
		  foreach(string path in paths)
		  {
	      string file = Path.GetFileName(path);
  	    byte[] hash = (byte[])files[file];
  	    
  	    if(hash == null)
  	      continue;
  	    
	      byte[] fileBuffer = Encoding.UTF8.GetBytes(file);
	      
	      Buffer.BlockCopy(fileBuffer, 0, buffer, offset, fileBuffer.Length);
	      offset += fileBuffer.Length;
	      
	      Buffer.BlockCopy(hash, 0, buffer, offset, hash.Length);
	      offset += hash.Length;
		  }
		  
		  return CryptoUtils.CalcHash(buffer);
		}
	
		private string NewDataFolder
		{
			get { return _app.DataMgr.DataFolder + ".new"; }	
		}
		
		private string OldDataFolder
		{
			get { return _app.DataMgr.DataFolder + ".old"; }	
		}
			
		private void RequestThread()
		{
			// The server address comes from settings on every sync, so a changed setting applies
			// to the next run.
			string syncServer = "https://" + _app.SettingsMgr.SyncServer +
				"/sync-site/" + "sync";

			try
			{
				BeginSync();
				
				do
				{					
					// Shows the status the server put in the previous round, or "Connecting." on
					// the first.
					String status = _properties.GetProp(SyncStatusProp);
					DoOnProgress(SyncState.SyncInProgress, status);
					
					AddRequestProperty("platform", "Windows");
					
					if(DebugSyncVersion != null)
						AddRequestProperty("version", DebugSyncVersion);
					else
						AddRequestProperty("version", App.Version.ToString());
					
					AddRequestProperty("username", _app.SettingsMgr.Username);
					AddRequestProperty("password", _app.SettingsMgr.Password);
					
					StringWriter stringWriter = new StringWriter();
					// The request is serialized to a string and sent as UTF-8 with an explicit
					// content length.
					_requestDoc.WriteTo(new XmlTextWriter(stringWriter));
					
				  byte[] buffer = Encoding.UTF8.GetBytes(stringWriter.ToString());
				  
					WebRequest request = WebRequest.Create(syncServer);
					request.Method = "POST";
					request.ContentType ="text/xml";
					request.ContentLength = buffer.Length;
										
					Stream stream = request.GetRequestStream();
					stream.Write(buffer, 0, buffer.Length);
					stream.Close();
					
					XmlDocument responseDoc = new XmlDocument();
					// With no resolver, external references in the response are not fetched while
					// loading.
					responseDoc.XmlResolver = null;
					using(WebResponse response = request.GetResponse())
					{
						responseDoc.Load(response.GetResponseStream());
					}
					
					HandleResponse(responseDoc);
    		}
    		while(_state == SyncState.SyncInProgress);
				
				EndSync(_properties.GetProp(SyncStatusProp));
			}	
			catch(ThreadInterruptedException)
			{
				_state = SyncState.SyncFailed;
				EndSync("Sync cancelled.");
			}
			catch(WebException webException)
			{	
			  _logger.Debug(new ExceptionInfo(webException));
				_state = SyncState.SyncFailed;
				EndSync(_isCancelled ? "Sync cancelled." : "Valsaza could not connect to the server. Please try again later.");
			}
			catch(Exception exception)
			{	
			  _logger.Error(new ExceptionInfo(exception));
				_state = SyncState.SyncFailed;
				EndSync("An error occurred. Please try again later.");
			}
		}
		
		private void BeginSync()
		{
			// Open managers are saved first so the copy made into the staging folder holds current
			// data.
			lock(this)
			{
				if(_app.TrackingMgr.IsOpen)
					_app.TrackingMgr.Save();
					
				if(_app.DataMgr.IsOpen)
					_app.DataMgr.Save();
					
				CreateNewDataFolder();
					
				// Every server property command acts on this staged copy, never on the live
				// properties.
				_properties = new Properties(NewDataFolder + "\\properties.xml");
				_properties.Open();
				
				if(_syncType == SyncType.Data)
					_properties.PutProp(SyncRequestProp, "sync");
				else
					_properties.PutProp(SyncRequestProp, "syncStatus");
					
				_properties.PutProp(SyncStatusProp, "Connecting.");
				
				_state = SyncState.SyncInProgress;
				
				_requestDoc = new XmlDocument();
				_requestDoc.AppendChild(_requestDoc.CreateElement("request"));
	  		// The first request carries only the request type; the loop adds platform, version and
	  		// credentials.
	  		AddRequestProperty(SyncRequestProp, _properties.GetProp(SyncRequestProp));
			}
		}
		
		private void EndSync(string status)
		{
			DateTime syncTime = DateTime.Now;
			// Culture-dependent short date plus long time, stored as text in the properties file.
			string syncTimeStr = syncTime.ToShortDateString() + " " + syncTime.ToLongTimeString();
			
			lock(this)
			{			  
				// Cleared before the progress callback, so handlers already see IsSyncing as
				// false.
				_requestThread = null;
				_requestDoc = null;
				
				if(_state == SyncState.SyncSucceeded)
				{
				  if(_syncType == SyncType.Data)
				  {
					  _properties.PutProp(LastSyncTimeProp, syncTimeStr);
					  _properties.PutProp(LastSuccessfulSyncTimeProp, syncTimeStr);
					  
					  if(_app.SyncMgr.IsDataEncrypted)
					  {
					    // Falls back to User.InvalidUserID when the client ID property is missing.
					    int valsazaID = _properties.GetIntProp(DataMgr.ClientIDProp, User.InvalidUserID);
					    byte[] hash = CalcMasterHash(NewDataFolder, valsazaID);
					    string base64 = Convert.ToBase64String(hash, 0, hash.Length);
					  
					    _properties.PutProp(MasterHashProp, base64);
				    }
				  
					  _properties.Save();
				  }
				  else
				  {
				    _serverHasNewData = _properties.GetBoolProp(
					    SyncServerHasNewDataProp, false);
				  }
				}
				else
				{
					// Any failure or cancel discards the staged changes.
					if(Directory.Exists(NewDataFolder))
						Directory.Delete(NewDataFolder, true);
				}
				
				// The sync time is recorded whether or not the sync succeeded.
				if(_app.DataMgr.IsOpen)
				{
				  if(_syncType == SyncType.Data)
					  _app.DataMgr.LastSyncTime = syncTime;
					else
					  _app.DataMgr.LastSyncStatusTime = syncTime;
				}
						
				_properties = null;
			}			
			
			DoOnProgress(_state, status);
		}
		
		private void HandleResponse(XmlDocument doc)
		{
			// Serializing the whole response is done only when debug logging is on.
			if(_logger.IsDebugEnabled)
			{
  			StringBuilder builder = new StringBuilder();
  			doc.Save(new StringWriter(builder));
  			_logger.Debug(builder.ToString());
			}
		  
			ParseResponse(doc);
			
			string propVal = _properties.GetProp(SyncRequestProp);
			
			if(propVal.Equals("end"))
				_state = SyncState.SyncSucceeded;
			else if(propVal.Equals("quit"))
				_state = SyncState.SyncFailed;
		}
		
		/// <summary>
		/// Non-element nodes, unknown element names and unknown actions are ignored, so only what
		/// this response asks for is sent back.
		/// </summary>
		private void ParseResponse(XmlDocument doc)
		{
			_requestDoc = new XmlDocument();
			_requestDoc.AppendChild(_requestDoc.CreateElement("request"));
			
			foreach(XmlNode node in doc.DocumentElement)
			{
				if(node.NodeType == XmlNodeType.Element)
				{
					XmlElement element = (XmlElement)node;
					
					if(element.Name.Equals("property"))
					{
						ParseProperty(element);
					}
					else if(element.Name.Equals("file"))
					{
						ParseFile(element);
					}
				}
			}
		}
		
		private void ParseProperty(XmlElement elem)
		{
			string action = elem.GetAttribute("action");
			
			if(action.Equals("get"))
				ParseGetProperty(elem);
			else if(action.Equals("put"))
				ParsePutProperty(elem);
			else if(action.Equals("delete"))
				ParseDeleteProperty(elem);
		}
		
		/// <summary>
		/// Each name GetNames matches is echoed back with its value, or an empty string when it has
		/// none.
		/// </summary>
		private void ParseGetProperty(XmlElement elem)
		{
			string name = elem.GetAttribute("name");
			ICollection names = _properties.GetNames(name);
			
			foreach(string matchingName in names)
			{
				string matchingValue = _properties.GetStringProp(matchingName, "");
				AddRequestProperty(matchingName, matchingValue);
			}
		}

		private void ParsePutProperty(XmlElement elem)
		{
			string name = elem.GetAttribute("name");
			string value = elem.GetAttribute("value");
			_properties.PutProp(name, value);
		}			
		
		private void ParseDeleteProperty(XmlElement elem)
		{
			string name = elem.GetAttribute("name");
			
			ICollection names = _properties.GetNames(name);
			
			foreach(string matchingName in names)
				_properties.DeleteProp(matchingName);
		}
		
		private void ParseFile(XmlElement elem)
		{
			string action = elem.GetAttribute("action");
			
			if(action.Equals("get"))
				ParseGetFile(elem);
			else if(action.Equals("put"))
				ParsePutFile(elem);
			else if(action.Equals("delete"))
				ParseDeleteFile(elem);
		}

		/// <summary>
		/// The name is a Directory.GetFiles search pattern, so "*.xml" returns every matching file,
		/// each base64 encoded; a file ReadFile returns null for is sent as an empty element.
		/// </summary>
		private void ParseGetFile(XmlElement elem)
		{
			string name = elem.GetAttribute("name");			
			string[] paths = Directory.GetFiles(NewDataFolder, name);
			
			foreach(string path in paths)
			{
				XmlElement fileNode = _requestDoc.CreateElement("file");
				_requestDoc.DocumentElement.AppendChild(fileNode);
				
				XmlAttribute nameAttr = _requestDoc.CreateAttribute("name");				
				nameAttr.Value = Path.GetFileName(path);
				fileNode.Attributes.SetNamedItem(nameAttr);
				
				XmlAttribute formatAttr = _requestDoc.CreateAttribute("format");				
				formatAttr.Value = "base64";
				fileNode.Attributes.SetNamedItem(formatAttr);
				
				byte[] buffer = FileUtils.ReadFile(path);
				
				if(buffer != null)
					fileNode.InnerText = Convert.ToBase64String(buffer, 0, buffer.Length);						
			}
		}
		
		/// <summary>
		/// Formats other than "xml" and "base64" are ignored.
		/// </summary>
		private void ParsePutFile(XmlElement elem)
		{
			string format = elem.GetAttribute("format");
			
			if(format.Equals("xml"))
				ParsePutXmlFile(elem);
			else if(format.Equals("base64"))
				ParsePutBase64File(elem);
		}
		
		/// <summary>
		/// The element's inner XML is written as UTF-8 text; it is encrypted only when the element
		/// has encrypt="true" and IsDataEncrypted is set.
		/// </summary>
		private void ParsePutXmlFile(XmlElement elem)
		{
			string name = elem.GetAttribute("name");
			string path = GetNewDataFilePath(name);
			
			byte[] buffer = Encoding.UTF8.GetBytes(elem.InnerXml);
			
			if("true".Equals(elem.GetAttribute("encrypt")) && IsDataEncrypted)
				CryptoUtils.WriteFile(path, buffer);
			else
				FileUtils.WriteFile(path, buffer);
		}
		
		private void ParsePutBase64File(XmlElement elem)
		{
			string name = elem.GetAttribute("name");
			string path = GetNewDataFilePath(name);
			
			byte[] buffer = Convert.FromBase64String(elem.InnerText);

			if("true".Equals(elem.GetAttribute("encrypt")) && IsDataEncrypted)
				CryptoUtils.WriteFile(path, buffer);
			else
				FileUtils.WriteFile(path, buffer);
		}
		
		/// <summary>
		/// Rejects names whose full path lies outside the staging folder or is the folder itself.
		/// Example: "a.xml" passes, while "..\x" resolves to the parent and throws. The trailing
		/// separator stops a sibling such as "Data.new2" from passing the prefix check.
		/// </summary>
		private string GetNewDataFilePath(string name)
		{
			string path = NewDataFolder + "\\" + name;
			string folder = Path.GetFullPath(NewDataFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			
			if(!fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || fullPath.Length == folder.Length)
				throw new ArgumentException("Invalid file name: " + name);
			
			return path;
		}
		
		/// <summary>
		/// Deletes every file matching the search pattern; a pattern with no matches deletes
		/// nothing.
		/// </summary>
		private void ParseDeleteFile(XmlElement elem)
		{
			string name = elem.GetAttribute("name");			
			string[] paths = Directory.GetFiles(NewDataFolder, name);
			
			foreach(string path in paths)
				File.Delete(path);
		}
		
		/// <summary>
		/// Appends to the current request's root; repeated names are sent as separate elements.
		/// </summary>
		private void AddRequestProperty(string name, string value)
		{
			XmlElement element = _requestDoc.CreateElement("property");
			_requestDoc.DocumentElement.AppendChild(element);
			
			XmlAttribute nameAttr = _requestDoc.CreateAttribute("name");
			nameAttr.Value = name;
			element.Attributes.SetNamedItem(nameAttr);
			
			XmlAttribute valueAttr = _requestDoc.CreateAttribute("value");
			valueAttr.Value = value;
			element.Attributes.SetNamedItem(valueAttr);
		}
		
		private void CreateNewDataFolder()
		{
			// Any staging folder left from an earlier run is wiped first.
			if(Directory.Exists(NewDataFolder))
				Directory.Delete(NewDataFolder, true);
				
			Directory.CreateDirectory(NewDataFolder);
		
			if(Directory.Exists(_app.DataMgr.DataFolder))
			{
			  // A Data sync copies every top-level file; a Status sync copies only properties.xml,
			  // and File.Copy throws if that file is missing, failing the sync.
			  if(_syncType == SyncType.Data)
			  {
  				string[] paths = Directory.GetFiles(_app.DataMgr.DataFolder);
  				string newPath;
    			foreach(string path in paths)
    			{
    				newPath = NewDataFolder + "\\" + Path.GetFileName(path);
    				File.Copy(path, newPath);
    			}
  		  }
  		  else
  		  {
  		    string path = _app.DataMgr.DataFolder + "\\properties.xml";
					string newPath = NewDataFolder + "\\" + Path.GetFileName(path);
					File.Copy(path, newPath);
  		  }
			}
		}
		
	  private void DoOnProgress(SyncState state, string status)
	  {
      try
      {
        if(OnProgress != null)
          OnProgress(_syncType, state, status);
      }
      catch(Exception exception)
      {
        _logger.Debug(new ExceptionInfo(exception));
      }
	  }
		
		/// <summary>
		/// Runs on the UI thread. The timer is switched off before syncing so it cannot fire during
		/// the run. When the adapter condition is not met, it stays enabled and retries in 600000
		/// ms, or 10 minutes.
		/// </summary>
		private void OnBackgroundSyncTimer(Object state, EventArgs eventArgs)
		{
		  if(_app.NdisMgr.HasSeparateHotspotAndProximityAdapters || !_app.NdisMgr.IsAdHocMode)
		  {
  			_backgroundSyncTimer.Enabled = false;
  			Sync(ServerHasNewData ? SyncType.Data : SyncType.Status);
			}
			else
			{
			  _backgroundSyncTimer.Interval = 600000;
			}
		}
		
		/// <summary>
		/// Example for a Status check: last status 10:00 with a 30-minute interval at 10:20 gives
		/// 10:30, or 600000 ms. The later of LastSyncTime and LastSyncStatusTime is the base, and
		/// results under 1000 ms, including times already past, become 1000.
		/// </summary>
		private int BackgroundSyncTimerInterval
		{
			get 
			{
			  DateTime now = DateTime.Now;
			  DateTime nextSyncTime;
			  
			  if(ServerHasNewData)
			  {
          DateTime lastSyncTime = _app.DataMgr.LastSyncTime;
          
          if((lastSyncTime.Ticks == 0) || (lastSyncTime > now))
            nextSyncTime = now;
          else if(_app.DataMgr.LastSyncTime.Equals(_app.DataMgr.LastSuccessfulSyncTime))
            nextSyncTime = lastSyncTime.AddMinutes(_app.DataMgr.SuccessfulSyncIntervalMins);
          else
					  nextSyncTime = lastSyncTime.AddMinutes(_app.DataMgr.UnsuccessfulSyncIntervalMins);
			  }
			  else
			  {
			    DateTime lastSyncStatusTime = _app.DataMgr.LastSyncStatusTime;
			    
			    if(_app.DataMgr.LastSyncTime > lastSyncStatusTime)
			      lastSyncStatusTime = _app.DataMgr.LastSyncTime;
			      
          if((lastSyncStatusTime.Ticks == 0) || (lastSyncStatusTime > now))
            nextSyncTime = now;
          else
	          nextSyncTime = lastSyncStatusTime.AddMinutes(
		          _app.DataMgr.SyncStatusIntervalMins);
			  }
			  
			  int deltaMillis = (int)nextSyncTime.Subtract(now).TotalMilliseconds;
			    
			  if(deltaMillis < 1000)
			    return 1000;
			    
			  return deltaMillis;				    
			}
		}
	}
}
