/*
 * Appends a binary log of application events to stats.dat in the app's data folder. Open creates
 * or reopens the file in append mode, and only when the file is empty does it first write a
 * header: each character of the header string as one byte, then a version byte. Each Track method
 * then writes one record. A record is a type byte, a 4-byte count of seconds since 1970 taken from
 * local time, and any fields for that event. Every public method does nothing until Open has
 * succeeded, and every exception is logged instead of thrown, so a failed Open simply leaves
 * tracking off. Save flushes buffered records, and Close or Dispose releases the file.
 */
using System;
using System.IO;

namespace Valsaza
{
    public class TrackingMgr : IDisposable
    {
        /// <summary>
        /// Each value is cast to a byte and written as the first byte of a record, so renumbering
        /// would change the meaning of records already written.
        /// </summary>
        public enum EventType
        {
            StartApp            = 1,
            StopApp             = 2,
            Sync                = 3,
            UserFound           = 4,
            ChatRequestSent     = 5,
            ChatRequestReceived = 6,
            ChatRequestIgnored  = 7,
            ChatEnded           = 8,
            AvailabilityChanged = 9,
            TagLineChanged      = 10,
        }

        /// <summary>
        /// Written one byte per character at the start of a new file; the byte cast keeps only the
        /// low 8 bits of each char.
        /// </summary>
        private static readonly string FileHeader = "JambDat";
        /// <summary>
        /// Written as a single byte after the header, so it has to stay within 0..255.
        /// </summary>
        private static readonly int FileVersion = 3;
        /// <summary>
        /// Timestamps count seconds from this moment, but they are measured with DateTime.Now, so
        /// they are local-time seconds, not UTC.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0);

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Supplies the data folder, the network mode flag and the current availability that
        /// records include.
        /// </summary>
        private App _app;
        /// <summary>
        /// Non-null only between a successful Open and Close; Close sets it back to null.
        /// </summary>
        private BinaryWriter _fileWriter;
        /// <summary>
        /// Set only after the stream and any header were written without error, and checked by
        /// every writing method.
        /// </summary>
        private bool _isOpen;

        #region Constructors

        //========================================================
        // TrackingMgr           (Public Instance Constructor)
        //========================================================
        public TrackingMgr(App app)
        {
            _app = app;
        }

        #endregion

        #region Public Methods

        //========================================================
        // Dispose               (from IDisposable)
        //========================================================
        public void Dispose()
        {
            // Close returns early on its own when the manager is not open.
            if (_fileWriter != null)
            {
                Close();
            }
        }

        //========================================================
        // Open
        //========================================================
        public void Open()
        {
            // Without this check, a second Open would try to open another stream on the same file
            // while the first one still holds it.
            if (IsOpen)
            {
                return;
            }

            try
            {
                // FileMode.Append creates the file if it is missing and positions at its end, and
                // FileShare.Read lets other readers open the file meanwhile.
                FileStream fileStream = new FileStream(_app.DataMgr.DataFolder + @"\stats.dat", FileMode.Append, FileAccess.Write, FileShare.Read);
                _fileWriter = new BinaryWriter(fileStream);
                // Length is zero only for a new or empty file, so the header is written once per
                // file and never after appended records.
                if (fileStream.Length == 0)
                {
                    for (int i = 0; i < FileHeader.Length; i++)
                    {
                        // The header string has 7 characters, so the file begins with 7 header
                        // bytes plus the version byte, 8 bytes in all.
                        _fileWriter.Write((byte)FileHeader[i]);
                    }
                    _fileWriter.Write((byte)FileVersion);
                }

                _isOpen = true;
            }
            catch (Exception exc)
            {
// Errors are logged, not rethrown, so callers learn whether tracking started only by checking
// IsOpen.
_logger.Error(new ExceptionInfo(exc));
            }
        }

        //========================================================
        // Close
        //========================================================
        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            try
            {
                // Closing the writer flushes its buffered bytes and closes the underlying file
                // stream.
                _fileWriter.Close();
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
            
            // These resets run even if closing threw, so Open can be called again afterwards.
            _fileWriter = null;
            _isOpen = false;
        }

        //========================================================
        // IsOpen
        //========================================================
        public bool IsOpen
        {
            get { return _isOpen; }
        }

        //========================================================
        // Save
        //========================================================
        public void Save()
        {
            if (!IsOpen)
            {
                return;
            }

            try
            {
                // Pushes pending records out to the file without closing it, so they survive if
                // the app ends before Close.
                _fileWriter.Flush();
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }

        //========================================================
        // TrackStartAppEvent
        //========================================================
        public void TrackStartAppEvent()
        {
            if (!IsOpen)
            {
                return;
            }
            
            try
            {
                // A StartApp record is just the 5-byte type and timestamp prefix.
                WriteEventTypeAndTimeStamp(EventType.StartApp);
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }

        //========================================================
        // TrackStopAppEvent
        //========================================================
        public void TrackStopAppEvent()
        {
            if (!IsOpen)
            {
                return;
            }
            
            try
            {
                WriteEventTypeAndTimeStamp(EventType.StopApp);
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }

        //========================================================
        // TrackSyncEvent
        //========================================================
        public void TrackSyncEvent(bool isSuccessful)
        {
            if (!IsOpen)
            {
                return;
            }

            try
            {
                WriteEventTypeAndTimeStamp(EventType.Sync);
                // Adds 1 or 0 after the prefix, making a 6-byte record.
                WriteBool(isSuccessful);
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }

        //========================================================
        // TrackUserFoundEvent
        //========================================================
        public void TrackUserFoundEvent(User user)
        {
            if (!IsOpen)
            {
                return;
            }
            
            try
            {
                WriteEventTypeAndTimeStamp(EventType.UserFound);
                // ID is an int, so it is written as 4 bytes, and then one byte gives the current
                // ad hoc mode, for a 10-byte record.
                _fileWriter.Write(user.ID);
                // The network mode is read at the moment of the event, not taken from anything
                // stored on the user.
                WriteBool(_app.NdisMgr.IsAdHocMode);
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }

        //========================================================
        // TrackChatRequestSent
        //========================================================
        public void TrackChatRequestSent(User user)
        {
            if (!IsOpen)
            {
                return;
            }
            
            try
            {
                // Uses the same 10-byte layout as the UserFound record; only the type byte
                // differs.
                WriteEventTypeAndTimeStamp(EventType.ChatRequestSent);
                _fileWriter.Write(user.ID);
                WriteBool(_app.NdisMgr.IsAdHocMode);
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }

        //========================================================
        // TrackChatRequestReceived
        //========================================================
        public void TrackChatRequestReceived(User user)
        {
            if (!IsOpen)
            {
                return;
            }
            
            try
            {
                // Same 10-byte layout as UserFound, with its own type byte.
                WriteEventTypeAndTimeStamp(EventType.ChatRequestReceived);
                _fileWriter.Write(user.ID);
                WriteBool(_app.NdisMgr.IsAdHocMode);
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }

        //========================================================
        // TrackChatRequestIgnored
        //========================================================
        public void TrackChatRequestIgnored(User user)
        {
            if (!IsOpen)
            {
                return;
            }
            
            try
            {
                // Same 10-byte layout as UserFound, with its own type byte.
                WriteEventTypeAndTimeStamp(EventType.ChatRequestIgnored);
                _fileWriter.Write(user.ID);
                WriteBool(_app.NdisMgr.IsAdHocMode);
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }

        //========================================================
        // TrackChatEnded
        //========================================================
        public void TrackChatEnded(User user, int nMsgsSent, int nMsgsReceived)
        {
            if (!IsOpen)
            {
                return;
            }
            
            try
            {
                WriteEventTypeAndTimeStamp(EventType.ChatEnded);
                _fileWriter.Write(user.ID);
                WriteBool(_app.NdisMgr.IsAdHocMode);
                // Both counts are narrowed to 16 bits, making a 14-byte record; a count above
                // 32767 wraps, so 40000 is written as -25536.
                _fileWriter.Write((short)nMsgsSent);
                _fileWriter.Write((short)nMsgsReceived);
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }

        //========================================================
        // TrackAvailabilityChanged
        //========================================================
        public void TrackAvailabilityChanged()
        {
            if (!IsOpen)
            {
                return;
            }

            try
            {
                WriteEventTypeAndTimeStamp(EventType.AvailabilityChanged);
                // The current availability from the presence manager is narrowed to one byte after
                // the prefix.
                _fileWriter.Write((byte)_app.PresenceMgr.Availability);
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }


        //========================================================
        // TrackTagLineChanged
        //========================================================
        public void TrackTagLineChanged()
        {
            if (!IsOpen)
            {
                return;
            }

            try
            {
                // Only the type and timestamp are written; the new tag line text itself is not
                // recorded.
                WriteEventTypeAndTimeStamp(EventType.TagLineChanged);
            }
            catch (Exception exc)
            {
_logger.Error(new ExceptionInfo(exc));
            }
        }

        #endregion

        #region Private Methods

        //========================================================
        // WriteEventTypeAndTimeStamp
        //========================================================
        private void WriteEventTypeAndTimeStamp(EventType eventType)
        {
            // Every record starts with these 5 bytes: the type byte, then the timestamp as a
            // 4-byte little-endian int.
            _fileWriter.Write((byte)eventType);
            // The int cast drops fractional seconds, so an event 1000.9 seconds after the epoch is
            // written as 1000.
            _fileWriter.Write((int)(DateTime.Now.Subtract(Epoch).TotalSeconds));
        }

        //========================================================
        // WriteBool
        //========================================================
        private void WriteBool(bool b)
        {
            // Writes the flag explicitly as a single 1 or 0 byte.
            if (b)
            {
                _fileWriter.Write((byte)1);
            }
            else
            {
                _fileWriter.Write((byte)0);
            }
        }

        #endregion
    }
}
