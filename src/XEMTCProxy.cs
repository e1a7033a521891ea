/*
 * Exposes the AppServer client to COM callers as a dual interface with fixed dispatch ids. Every
 * member of the class forwards to the shared MTCAppServer instance, so all COM objects in one
 * process share one connection, one connection count and one last error message. Callers set
 * URLAppServer, SessionID and ApiProcName, call Connect, then SendData or SetSaveStatus, and
 * finally Disconnect. On a false result, GetErrorMessage gives the cause.
 */
using System;
using System.Runtime.InteropServices;

namespace GalbeTor.XEMTCProxy
{
    // NOTE: GUID created with Visual Studio's IDE Create GUID tool.  Generate IID_.
    [Guid("DD7948F6-5EA7-4e3f-BE93-0DF69413906A")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IXEMTCProxy
    {
        // NOTE: DispID() mappings are specified - as opposed to implied - in order to
        //       ensure versionability of our interface.
        [DispId(100)]
        string ApiProcName { get; set; }

        [DispId(101)]
        string SessionID { get; set; }

        [DispId(102)]
        string URLAppServer { get; set; }

        [DispId(103)]
        bool Connect();

        [DispId(104)]
        bool Disconnect();

        [DispId(105)]
        string GetErrorMessage();

        /// <summary>
        /// Returns false instead of throwing; the reason is read afterwards through
        /// GetErrorMessage.
        /// </summary>
        [DispId(106)]
        bool SendData(int idmtc, String entity, String data);

        [DispId(107)]
        bool SetSaveStatus(int idmtc, bool saving);
    }

    /// <summary>
    /// ClassInterfaceType.None means COM callers see only IXEMTCProxy and no generated class
    /// interface; the ProgId is the name used for late-bound creation.
    /// </summary>
    [Guid("4C80AF94-1F74-4dc1-85C8-DF48FCA164EB"),
    ProgId("GalbeTor.XEMTCProxy"),
    ClassInterface(ClassInterfaceType.None)]
    public class XEMTCProxy : IXEMTCProxy
    {
        /// <summary>
        /// Holds no state of its own, so several instances all act on the same singleton.
        /// </summary>
        public XEMTCProxy()
        {
            // Do nothing.
        }

        #region IXEMTCProxy Members

        public string ApiProcName
        {
            get
            {
                return MTCAppServer.Instance.ApiProcName;
            }
            set
            {
                MTCAppServer.Instance.ApiProcName = value;
            }
        }

        public string SessionID
        {
            get
            {
                return MTCAppServer.Instance.SessionId;
            }
            set
            {
                MTCAppServer.Instance.SessionId = value;
            }
        }

        public string URLAppServer
        {
            get
            {
                return MTCAppServer.Instance.UrlAppServer;
            }
            set
            {
                MTCAppServer.Instance.UrlAppServer = value;
            }
        }

        /// <summary>
        /// A Connect from any instance raises the shared count, so each one needs its own
        /// Disconnect before the connection is released.
        /// </summary>
        public bool Connect()
        {
            return MTCAppServer.Instance.Connect();
        }

        public bool Disconnect()
        {
            return MTCAppServer.Instance.Disconnect();
        }

        public string GetErrorMessage()
        {
            return MTCAppServer.Instance.GetErrorMessage();
        }

        public bool SendData(int idmtc, String entity, String data)
        {
            return MTCAppServer.Instance.SendData(idmtc, entity, data);
        }

        public bool SetSaveStatus(int idmtc, bool saving)
        {
            return MTCAppServer.Instance.SetSaveStatus(idmtc, saving);
        }

        #endregion
    }
}
