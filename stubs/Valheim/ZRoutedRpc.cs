// Stand-in for the game's ZRoutedRpc (named calls routed to a peer; delivered in-process).
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; private set; }

    private abstract class RoutedMethodBase { public abstract void Invoke(long sender, object[] args); }

    private sealed class RoutedMethod : RoutedMethodBase
    {
        private readonly Action<long> m_action;
        public RoutedMethod(Action<long> action) { m_action = action; }
        public override void Invoke(long sender, object[] args) => m_action(sender);
    }

    private sealed class RoutedMethod<T> : RoutedMethodBase
    {
        private readonly Action<long, T> m_action;
        public RoutedMethod(Action<long, T> action) { m_action = action; }
        public override void Invoke(long sender, object[] args) => m_action(sender, (T)Pass(args[0]));
    }

    // Names' stable hashes to handlers. Registering a name twice throws, as Dictionary.Add does.
    private readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    private readonly long m_id;

    // The local peer's id. A client of a server that runs no mod reaches nobody but itself:
    // what it sends to the server goes unanswered.
    internal ZRoutedRpc(long localId)
    {
        m_id = localId;
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod(f));

    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name.GetStableHashCode(), new RoutedMethod<T>(f));

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only this process is here: a call reaches a handler when it is addressed to this peer.
        if (targetPeerID != m_id) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var method))
            method.Invoke(m_id, parameters);
    }

    // A package travels as bytes: the receiver reads its own copy from the start.
    private static object Pass(object arg) => arg is ZPackage pkg ? new ZPackage(pkg.GetArray()) : arg;

    internal static void Close() => instance = null;
}
