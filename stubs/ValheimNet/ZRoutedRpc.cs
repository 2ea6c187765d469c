// Stand-in for Valheim's ZRoutedRpc (plain stand-in, no sockets): handlers registered here get the calls addressed to this
// machine or to everybody (0); calls addressed to another peer are recorded in StandInNetwork.Sent.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    public void Register(string name, Action<long> f) { m_functions[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = f; }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        ZNetPeer server = ZNet.instance == null ? null : ZNet.instance.GetServerPeer();
        InvokeRoutedRPC(server == null ? ZDOMan.GetSessionID() : server.m_uid, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        if (targetPeerID != me) StandInNetwork.RecordSent(targetPeerID, methodName, Copy(parameters));
        if (targetPeerID == me || targetPeerID == Everybody) HandleRoutedRPC(me, methodName, parameters);
    }

    internal bool IsRegistered(string name) { return m_functions.ContainsKey(name); }

    internal void HandleRoutedRPC(long sender, string name, object[] args)
    {
        Delegate f;
        if (!m_functions.TryGetValue(name, out f)) return;
        ParameterInfo[] ps = f.GetType().GetMethod("Invoke").GetParameters();
        // Arguments reach the handler as the caller's objects, with only ZPackage arguments
        // copied, and are type-checked here by reflection; the game instead serializes every
        // argument into a package and reads it back for the handler.
        args = Copy(args ?? new object[0]);
        if (args.Length != ps.Length - 1) throw new ArgumentException("RPC " + name + " takes " + (ps.Length - 1) + " argument(s), got " + args.Length);
        object[] call = new object[ps.Length];
        call[0] = sender;
        for (int i = 0; i < args.Length; i++)
        {
            Type t = ps[i + 1].ParameterType;
            if (args[i] == null ? t.IsValueType : !t.IsInstanceOfType(args[i])) throw new ArgumentException("RPC " + name + " argument " + (i + 1) + " must be " + t.Name);
            call[i + 1] = args[i];
        }
        try { f.DynamicInvoke(call); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    static object[] Copy(object[] args)
    {
        object[] copy = (object[])args.Clone();
        for (int i = 0; i < copy.Length; i++) { ZPackage p = copy[i] as ZPackage; if (p != null) { ZPackage c = new ZPackage(p.GetArray()); c.m_shown.AddRange(p.m_shown); copy[i] = c; } }
        return copy;
    }
}
