// Stand-in for the game's routed RPCs: to this instance or everybody runs the handlers registered here; to a remote peer is recorded on that peer.
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc()
    {
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    // No target: the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(ZNet.instance != null ? ZNet.instance.GetServerUID() : ZDOMan.GetSessionID(), ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        parameters = parameters ?? new object[0];
        long self = ZDOMan.GetSessionID();
        if (targetPeerID != self && ZNet.instance != null)
        {
            bool found = false;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
            {
                if (targetPeerID == Everybody || peer.m_uid == targetPeerID)
                {
                    peer.Record(methodName, targetZDO, parameters);
                    found = true;
                }
            }
            // A client reaches other peers through the server.
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (!found && server != null) server.Record(methodName, targetZDO, parameters);
        }
        if (targetPeerID == self || targetPeerID == Everybody)
        {
            HandleRoutedRPC(self, targetZDO, methodName, parameters);
        }
    }

    // Runs this instance's handler for an RPC that arrived from sender.
    public void HandleRoutedRPC(long sender, ZDOID targetZDO, string methodName, object[] parameters)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) f(sender, parameters);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (view != null) view.HandleRoutedRPC(sender, methodName, parameters);
    }
}

// Turns an RPC's object[] arguments into a typed handler call; packages are handed on as fresh copies read from the start.
internal static class RpcArgs
{
    public static Action<long, object[]> Wrap<T>(Action<long, T> f) => (s, a) => f(s, Arg<T>(a, 0));
    public static Action<long, object[]> Wrap<T, U>(Action<long, T, U> f) => (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1));
    public static Action<long, object[]> Wrap<T, U, V>(Action<long, T, U, V> f) => (s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2));

    /// <summary>
    /// Arguments reach the handler as the objects the caller passed, converted with
    /// Convert.ChangeType where the type differs, and only packages are copied. The game instead
    /// serializes the arguments into a package and reads fresh values back out.
    /// </summary>
    public static T Arg<T>(object[] args, int i)
    {
        if (args == null || i >= args.Length || args[i] == null) return default(T);
        object v = args[i];
        if (v is ZPackage pkg) return (T)(object)new ZPackage(pkg.GetArray());
        if (v is T t) return t;
        return (T)Convert.ChangeType(v, typeof(T));
    }
}
