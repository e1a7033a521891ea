// The start: a console program that does a COM client's part. As COM would for ProgId GalbeTor.XEMTCProxy, it finds
// the class by its ProgId and creates it with its parameterless constructor, then uses it only through IXEMTCProxy.
// Usage: URL SESSIONID APIPROCNAME IDMTC ENTITY DATAFILE
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using GalbeTor.XEMTCProxy;

Type type = typeof(IXEMTCProxy).Assembly.GetTypes()
    .Single(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == "GalbeTor.XEMTCProxy");
IXEMTCProxy proxy = (IXEMTCProxy)Activator.CreateInstance(type);
proxy.URLAppServer = args[0];
proxy.SessionID = args[1];
proxy.ApiProcName = args[2];
int idmtc = int.Parse(args[3]);

bool Call(string name, bool result)
{
    Console.WriteLine(name + ": " + result);
    if (!result)
    {
        Console.WriteLine("  " + proxy.GetErrorMessage());
    }
    return result;
}

if (!Call("Connect", proxy.Connect()))
{
    return 1;
}
bool ok = Call("SetSaveStatus(" + idmtc + ", true)", proxy.SetSaveStatus(idmtc, true))
    && Call("SendData(" + idmtc + ", " + args[4] + ", " + args[5] + ")", proxy.SendData(idmtc, args[4], File.ReadAllText(args[5])))
    && Call("SetSaveStatus(" + idmtc + ", false)", proxy.SetSaveStatus(idmtc, false));
ok = Call("Disconnect", proxy.Disconnect()) && ok;
return ok ? 0 : 1;
