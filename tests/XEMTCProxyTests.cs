using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Progress.Open4GL;
using Xunit;

namespace GalbeTor.XEMTCProxy.Tests
{
    // One class, as the process holds one MTCAppServer; every test leaves the connection count at zero.
    public class XEMTCProxyTests
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port. The field is static, so one server serves every
        /// test, and _url reads the port back from it.
        /// </summary>
        private static AppServer _server = new AppServer(0);
        private static string _url = "AppServer://localhost:" + _server.Port + "/";
        private XEMTCProxy _proxy = new XEMTCProxy();

        /// <summary>
        /// Needed because URLAppServer, SessionID and ApiProcName are shared by every instance.
        /// Without this, a test that sets a bad URL (GetErrorMessageGivesTheReasonOfABadUrl) would
        /// break the tests that run after it.
        /// </summary>
        public XEMTCProxyTests()
        {
            _proxy.URLAppServer = _url;
            _proxy.SessionID = "S1";
            _proxy.ApiProcName = "api.p";
        }

        /// <summary>
        /// Only connection messages have an info property, which tells them apart from procedure
        /// calls.
        /// </summary>
        private static JsonElement[] Connections => _server.Received.Where(m => m.TryGetProperty("info", out _)).ToArray();

        /// <summary>
        /// Tests call this after Disconnect, so they rely on Disconnect adding no message to
        /// Received.
        /// </summary>
        private static JsonElement[] LastCall(string procName)
        {
            JsonElement call = _server.Received.Last();
            Assert.Equal(procName, call.GetProperty("proc").GetString());
            return call.GetProperty("params").EnumerateArray().ToArray();
        }

        [Fact]
        public void SettingsAreSharedByEveryInstance()
        {
            XEMTCProxy other = new XEMTCProxy();
            _proxy.ApiProcName = "other.p";
            _proxy.SessionID = "S2";
            _proxy.URLAppServer = "AppServer://host:1/";
            Assert.Equal(("other.p", "S2", "AppServer://host:1/"), (other.ApiProcName, other.SessionID, other.URLAppServer));
        }

        [Fact]
        public void ConnectOpensOneConnectionWithTheSessionId()
        {
            // A second Connect, even from another instance, must add no connection. The count goes
            // up by exactly one, and two Disconnect calls are needed to bring it back to zero.
            int before = Connections.Length;
            Assert.True(_proxy.Connect());
            Assert.True(new XEMTCProxy().Connect());
            JsonElement open = Connections.Last();
            Assert.Equal(before + 1, Connections.Length);
            Assert.Equal(("", "", "sid=S1"),
                (open.GetProperty("user").GetString(), open.GetProperty("password").GetString(), open.GetProperty("info").GetString()));
            Assert.True(_proxy.Disconnect());
            Assert.True(_proxy.Disconnect());
        }

        [Fact]
        public void DisconnectReleasesTheConnectionAtZero()
        {
            // After two Connects, the first Disconnect keeps the connection open, so SetSaveStatus
            // still succeeds. The second Disconnect releases it, so the next SetSaveStatus fails.
            _proxy.Connect();
            _proxy.Connect();
            Assert.True(_proxy.Disconnect());
            Assert.True(_proxy.SetSaveStatus(1, true));
            Assert.True(_proxy.Disconnect());
            Assert.False(_proxy.SetSaveStatus(1, true));
        }

        [Fact]
        public void SendDataSendsRowsOfAtMost8000CharactersWithTheLength()
        {
            // 20000 characters cycling a to z, expected as rows of 8000, 8000 and 4000. Parameter
            // 3 holds the total length and parameter 4 holds a table whose rows each carry a data
            // field.
            string data = string.Concat(Enumerable.Range(0, 20000).Select(i => (char)('a' + i % 26)));
            _proxy.Connect();
            Assert.True(_proxy.SendData(7, "customer", data));
            _proxy.Disconnect();
            JsonElement[] p = LastCall("sys/apps/xegetdata.p");
            Assert.Equal(("api.p", 7, "customer", 20000), (p[0].GetString(), p[1].GetInt32(), p[2].GetString(), p[3].GetInt32()));
            string[] rows = p[4].GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("data").GetString()).ToArray();
            Assert.Equal(new[] { 8000, 8000, 4000 }, rows.Select(r => r.Length));
            Assert.Equal(data, string.Concat(rows));
        }

        [Fact]
        public void SetSaveStatusRunsItsProcedure()
        {
            _proxy.Connect();
            Assert.True(_proxy.SetSaveStatus(7, true));
            _proxy.Disconnect();
            JsonElement[] p = LastCall("sys/apps/xesavestat.p");
            Assert.Equal(("api.p", 7, true), (p[0].GetString(), p[1].GetInt32(), p[2].GetBoolean()));
        }

        [Fact]
        public void GetErrorMessageGivesTheReasonOfABadUrl()
        {
            _proxy.URLAppServer = "localhost:5162";
            Assert.False(_proxy.Connect());
            Assert.Contains("'localhost:5162'", _proxy.GetErrorMessage());
        }

        [Fact]
        public void ConnectWhereNothingListensFailsAndLeavesTheCountUnchanged()
        {
            // Starting and then stopping a listener on port 0 yields a port where nothing listens,
            // so Connect is refused. Restoring the URL then checks that one Connect and one
            // Disconnect still succeed.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            _proxy.URLAppServer = "AppServer://localhost:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            Assert.False(_proxy.Connect());
            Assert.Contains("refused", _proxy.GetErrorMessage());
            _proxy.URLAppServer = _url;
            Assert.True(_proxy.Connect());
            Assert.True(_proxy.SetSaveStatus(1, false));
            Assert.True(_proxy.Disconnect());
        }

        [Fact]
        public void SendDataFailsWithoutAConnectionOrData()
        {
            // With no connection, SendData fails with a null-reference message. With null data it
            // fails before sending anything, so the Received count stays the same.
            Assert.False(_proxy.SendData(1, "customer", "x"));
            Assert.Contains("Object reference", _proxy.GetErrorMessage());
            _proxy.Connect();
            int before = _server.Received.Count;
            Assert.False(_proxy.SendData(1, "customer", null));
            _proxy.Disconnect();
            Assert.Equal(before, _server.Received.Count);
        }

        [Fact]
        public void SendDataOfEmptyDataSendsNoRows()
        {
            // Empty data gives a length of 0 and a table with no rows.
            _proxy.Connect();
            Assert.True(_proxy.SendData(1, "customer", ""));
            _proxy.Disconnect();
            JsonElement[] p = LastCall("sys/apps/xegetdata.p");
            Assert.Equal((0, 0), (p[3].GetInt32(), p[4].GetProperty("rows").GetArrayLength()));
        }
    }
}
