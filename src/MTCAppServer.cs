/*
 * Holds one process-wide connection to a Progress AppServer through the Open4GL proxy and runs two
 * remote procedures on it. A single instance, created lazily under a shared lock, keeps the URL,
 * session id and procedure name that callers set before calling Connect. Connect and Disconnect
 * keep a reference count, so only the first Connect opens the connection and only the Disconnect
 * that brings the count back to zero disposes it. SendData and SetSaveStatus pass the stored
 * procedure name plus their own arguments to the AppServer. Every failure comes back as false, and
 * the exception text is kept for GetErrorMessage.
 */
using System;
using System.Linq;
using Progress.Open4GL;
using Progress.Open4GL.Proxy;
using System.Data;

namespace GalbeTor.XEMTCProxy
{
    public class MTCAppServer
    {
        /// <summary>
        /// Chunk length for SendData; each temp-table row carries at most this many characters.
        /// </summary>
        private static int PROGRESSMAXSTRINGSIZE = 8000;
        private static MTCAppServer _instance = null;
        /// <summary>
        /// Lock shared by the singleton getter and every locked member; it is the Type object, so
        /// any other code locking on typeof(MTCAppServer) contends with it.
        /// </summary>
        private static Object _lock = typeof(MTCAppServer);


        private Connection _connection = null;
        private string _errorMessage = "";
        /// <summary>
        /// Count of outstanding successful Connect calls; the connection objects exist only while
        /// it is above zero.
        /// </summary>
        private int _nConnections = 0;
        private OpenAppObject _openAppObject = null;
        private string _apiProcName = "";
        private string _sessionId = "";
        private string _urlAppServer = "";
        
        /// <summary>
        /// Private so Instance is the only way to get an object; the Open4GL runtime properties are
        /// process-wide and are set once, when the singleton is first built.
        /// </summary>
        private MTCAppServer()
        {
            RunTimeProperties.TcpClientRetry = 2000;
            RunTimeProperties.SocketTimeout = 0;
            RunTimeProperties.SetIntProperty("PROGRESS.Session.HttpTimeout", 10800); // 3 hours
        }

        public string ApiProcName
        {
            get
            {
                lock (_lock)
                {
                    return _apiProcName;
                }
            }
            set
            {
                lock (_lock)
                {
                    _apiProcName = value;
                }
            }
        }

        public static MTCAppServer Instance
        {
            get
            {
                // Creation happens inside the lock so concurrent first callers all receive the
                // same instance.
                lock (_lock) 
                {
                    if (_instance == null)
                    {
                        _instance = new MTCAppServer();
                    }

                    return _instance;
                }
            }
        }

        public string SessionId
        {
            get
            {
                lock (_lock)
                {
                    return _sessionId;
                }
            }
            set
            {
                lock (_lock)
                {
                    _sessionId = value;
                }
            }
        }

        public string UrlAppServer
        {
            get
            {
                lock (_lock)
                {
                    return _urlAppServer;
                }
            }
            set
            {
                lock (_lock)
                {
                    _urlAppServer = value;
                }
            }
        }

        /// <summary>
        /// Opens the connection only when the count is zero, passing the session id as "sid="
        /// connection info, so UrlAppServer and SessionId must be set before the first call. A
        /// failed open leaves the count unchanged and returns false.
        /// </summary>
        public bool Connect()
        {
            lock (_lock)
            {
                if (_nConnections == 0)
                {
                    try
                    {
                        _connection = new Connection(_urlAppServer, "", "", "sid=" + _sessionId);
                        _openAppObject = new OpenAppObject(_connection, "");
                    }
                    catch (Exception e)
                    {
                        _errorMessage = e.Message;
                        return false;
                    }
                }
                _nConnections ++;

                return true;
            }
        }

        /// <summary>
        /// Decrements the count and releases the OpenAppObject only when it reaches zero, so each
        /// call should pair with an earlier successful Connect.
        /// </summary>
        public bool Disconnect()
        {
            lock (_lock)
            {
                _nConnections--;

                // If Dispose throws, the count is already zero and both fields keep their old
                // references.
                if (_nConnections == 0)
                {
                    try
                    {
                        _openAppObject.Dispose();
                        _openAppObject = null;
                        _connection = null;
                    }
                    catch (Exception e)
                    {
                        _errorMessage = e.Message;
                        return false;
                    }
                }

                return true;
            }
        }

        public string GetErrorMessage()
        {
            lock (_lock)
            {
                return _errorMessage;
            }
        }

        /// <summary>
        /// Uses the OpenAppObject directly, so it needs a prior successful Connect; any exception,
        /// including one from null data, becomes false.
        /// </summary>
        public bool SendData(int idmtc, String entity, String data)
        {
            try
            {
                // Bij een string groter dan 8k kan niet meer met een chararreay gewerkt worden.
                // Dus data wordt naar een tmpset gebracht met records van 8k.
                DataTable tmpData = new DataTable();
                tmpData.Columns.Add("data", typeof(string));
                // Example: 20000 characters give rows of 8000, 8000 and 4000; an empty string
                // gives a table with no rows, while the length parameter still carries 0.
                for (int start = 0; start < data.Length; start += PROGRESSMAXSTRINGSIZE)
                {
                    DataRow record = tmpData.NewRow();
                    record[0] = data.Substring(start, Math.Min(PROGRESSMAXSTRINGSIZE, data.Length - start));
                    tmpData.Rows.Add(record);
                }

                // Describes the one-column temp table to Open4GL; field 1, named data, corresponds
                // to the single column added above.
                TempTableMetaData metaData =
                    new TempTableMetaData("data", "GalbeTor.XEMTCProxy.DataDataTable",
                        1, false, 0, null, null, null);
                metaData.SetFieldMetaData(1, "data", 0, 1, 0, 0);

                // Parameters are positional, so indexes 0 to 4 must follow the order the remote
                // procedure declares them.
                ParamArray pa = new ParamArray(5);
                pa.AddCharacter(0, _apiProcName, ParamArrayMode.INPUT);
                pa.AddInteger(1, idmtc, ParamArrayMode.INPUT);
                pa.AddCharacter(2, entity, ParamArrayMode.INPUT);
                pa.AddInteger(3, data.Length, ParamArrayMode.INPUT);
                pa.AddTable(4, tmpData, ParamArrayMode.INPUT, metaData);
                _openAppObject.RunProc("sys/apps/xegetdata.p", pa);
            }
            catch (Exception e)
            {
                _errorMessage = e.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends idmtc and the saving flag together with the stored procedure name; like SendData
        /// it needs an open connection and reports failure as false.
        /// </summary>
        public bool SetSaveStatus(int idmtc, bool saving)
        {
            try
            {
                ParamArray pa = new ParamArray(3);
                pa.AddCharacter(0, _apiProcName, ParamArrayMode.INPUT);
                pa.AddInteger(1, idmtc, ParamArrayMode.INPUT);
                pa.AddLogical(2, saving, ParamArrayMode.INPUT);
                _openAppObject.RunProc("sys/apps/xesavestat.p", pa);
            }
            catch (Exception e)
            {
                _errorMessage = e.Message;
                return false;
            }

            return true;
        }
    }
}
