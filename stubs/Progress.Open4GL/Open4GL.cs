// Stand-in for the Progress Open4GL .NET client, which no registry here serves: only the members that src/ calls,
// written from those calls. It talks to the stand-in AppServer (AppServer.cs) over TCP on the URL's host and port,
// one JSON line a message, each answered by the line "ok" or by an error text.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;

namespace Progress.Open4GL
{
    public static class RunTimeProperties
    {
        private static Dictionary<string, int> _properties = new Dictionary<string, int>();

        public static int TcpClientRetry { get; set; }

        /// <summary>Milliseconds a socket waits for the server; 0 waits without end.</summary>
        public static int SocketTimeout { get; set; }

        /// <summary>
        /// The value is only stored in a dictionary that nothing in this stub reads, so unlike the
        /// Progress client, setting a property here changes nothing about how connections behave.
        /// </summary>
        public static void SetIntProperty(string name, int value)
        {
            _properties[name] = value;
        }
    }
}

namespace Progress.Open4GL.Proxy
{
    /// <summary>
    /// This stub defines only INPUT, whereas the Progress enum also offers OUTPUT and INPUT_OUTPUT.
    /// </summary>
    public enum ParamArrayMode
    {
        INPUT
    }

    public class Connection
    {
        public Connection(string url, string user, string password, string info)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Host == "" || uri.Port <= 0)
            {
                throw new ArgumentException("Bad AppServer URL '" + url + "': it needs a host and a port, e.g. AppServer://localhost:5162/");
            }
            Host = uri.Host;
            Port = uri.Port;
            User = user;
            Password = password;
            Info = info;
        }

        internal string Host { get; }
        internal int Port { get; }
        internal string User { get; }
        internal string Password { get; }
        internal string Info { get; }
    }

    public class OpenAppObject : IDisposable
    {
        private TcpClient _client;
        private StreamReader _reader;
        private StreamWriter _writer;

        public OpenAppObject(Connection connection, string appServiceName)
        {
            _client = new TcpClient(connection.Host, connection.Port);
            _client.ReceiveTimeout = _client.SendTimeout = RunTimeProperties.SocketTimeout;
            _reader = new StreamReader(_client.GetStream());
            _writer = new StreamWriter(_client.GetStream()) { AutoFlush = true };
            Send(new { user = connection.User, password = connection.Password, info = connection.Info, service = appServiceName });
        }

        public void RunProc(string procName, ParamArray paramArray)
        {
            Send(new { proc = procName, @params = paramArray.Values });
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        private void Send(object message)
        {
            _writer.WriteLine(JsonSerializer.Serialize(message));
            string answer = _reader.ReadLine();
            if (answer != "ok")
            {
                throw new IOException(answer ?? "The AppServer closed the connection");
            }
        }
    }

    public class ParamArray
    {
        internal object[] Values;

        public ParamArray(int size)
        {
            Values = new object[size];
        }

        /// <summary>
        /// The mode argument is ignored in every Add method here, so RunProc never hands values
        /// back into the array as output parameters would in the Progress client.
        /// </summary>
        public void AddCharacter(int position, string value, ParamArrayMode mode)
        {
            Values[position] = value;
        }

        public void AddInteger(int position, int value, ParamArrayMode mode)
        {
            Values[position] = value;
        }

        public void AddLogical(int position, bool value, ParamArrayMode mode)
        {
            Values[position] = value;
        }

        /// <summary>The table travels as its rows, each field under the name its metadata gives.</summary>
        public void AddTable(int position, DataTable table, ParamArrayMode mode, TempTableMetaData metaData)
        {
            Values[position] = new
            {
                table = metaData.Name,
                rows = table.Rows.Cast<DataRow>()
                    .Select(row => metaData.Fields.ToDictionary(field => field.Value, field => row[field.Key - 1]))
                    .ToList()
            };
        }
    }

    public class TempTableMetaData
    {
        internal string Name;
        internal SortedDictionary<int, string> Fields = new SortedDictionary<int, string>();

        public TempTableMetaData(string name, string typeName, int fieldCount, bool flag, int indexCount,
            string indexes, string xmlNamespace, string xmlPrefix)
        {
            Name = name;
        }

        /// <summary>Names the field at a position counted from 1.</summary>
        public void SetFieldMetaData(int position, string name, int extent, int type, int option1, int option2)
        {
            Fields[position] = name;
        }
    }
}
