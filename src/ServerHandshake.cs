/*
 * Tracks, per network session, whether the server runs the mod and which piece prefabs it lists,
 * over Valheim's routed RPC. Tick must be called repeatedly: it registers the four handlers on
 * each new ZRoutedRpc instance, and on a client it keeps sending Hello and Ping to the server peer
 * until answers arrive. The server answers Ping with Pong and Hello with the stable hashes of
 * LocalPieces, the client stores them, Allows reads the result, and every change bumps State.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Asks the server whether it has the mod, and what pieces it allows, on dedicated servers too.
    /// A server answers for itself; a client pings the server until it answers, and asks for the
    /// list of pieces the server allows.
    /// </summary>
    internal static class ServerHandshake
    {
        private const string Ping = "AlviLin_Ping";
        private const string Pong = "AlviLin_Pong";
        private const string Hello = "AlviLin_Hello";
        private const string Pieces = "AlviLin_Pieces";

        /// <summary>
        /// Raised on every reset or answer, so a value saved earlier no longer matches once
        /// anything has changed.
        /// </summary>
        public static int State { get; private set; }

        public static bool ServerHasMod => IsServer || _serverAnswered;

        // what the server allows: its list once it sent one; before that, a piece of the first
        // release counts as allowed once the server has answered at all
        public static bool Allows(string prefab, bool firstRelease)
        {
            if (IsServer) return true;
            // Prefabs are compared by stable hash, the form in which the server sends them.
            if (_serverPieces != null) return _serverPieces.Contains(prefab.GetStableHashCode());
            return _serverAnswered && firstRelease;
        }

        /// <summary>
        /// Supplies the server's allowed prefab names; while it is null the server ignores Hello
        /// and clients never receive a list.
        /// </summary>
        public static Func<IEnumerable<string>> LocalPieces;

        private static ZRoutedRpc _registeredOn;
        private static float _nextPing;
        private static HashSet<int> _serverPieces;
        private static bool _serverAnswered;

        private static bool IsServer => ZNet.instance && ZNet.instance.IsServer();

        public static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || !ZNet.instance)
            {
                // Without an rpc or ZNet the session is over, so earlier answers are dropped.
                if (_registeredOn != null || _serverAnswered) Reset();
                _registeredOn = null;
                return;
            }

            // A new rpc instance means a new session: handlers left under these names are removed
            // first so Register does not throw, and the first ping goes out at once.
            if (_registeredOn != rpc)
            {
                Unregister(rpc);
                rpc.Register(Ping, OnPing);
                rpc.Register(Pong, OnPong);
                rpc.Register(Hello, OnHello);
                rpc.Register<ZPackage>(Pieces, OnPieces);
                _registeredOn = rpc;
                Reset();
                _nextPing = 0f;
            }

            if (IsServer) return;
            if (_serverPieces == null && Time.unscaledTime >= _nextPing)
            {
                // Hello repeats every 5 seconds until the server answers, then every 15 until the
                // list arrives; Ping is sent only before any answer.
                _nextPing = Time.unscaledTime + (_serverAnswered ? 15f : 5f);
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server != null)
                {
                    rpc.InvokeRoutedRPC(server.m_uid, Hello);
                    if (!_serverAnswered) rpc.InvokeRoutedRPC(server.m_uid, Ping);
                }
            }
        }

        public static void Shutdown()
        {
            if (_registeredOn != null) Unregister(_registeredOn);
            _registeredOn = null;
            Reset();
        }

        private static void Reset()
        {
            _serverAnswered = false;
            _serverPieces = null;
            State++;
        }

        private static void OnPing(long sender)
        {
            if (IsServer) ZRoutedRpc.instance.InvokeRoutedRPC(sender, Pong);
        }

        // the server says which pieces it allows; what it does not send, no client builds
        private static void OnHello(long sender)
        {
            if (!IsServer || LocalPieces == null) return;
            List<string> pieces = new List<string>(LocalPieces());
            ZPackage pkg = new ZPackage();
            pkg.Write(pieces.Count);
            // Count first, then one hash per piece; OnPieces reads them back in that order.
            foreach (string p in pieces) pkg.Write(p.GetStableHashCode());
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Pieces, pkg);
        }

        private static void OnPong(long sender)
        {
            // Only the first Pong bumps State.
            if (!_serverAnswered) { _serverAnswered = true; State++; }
        }

        private static void OnPieces(long sender, ZPackage pkg)
        {
            int n = pkg.ReadInt();
            HashSet<int> pieces = new HashSet<int>();
            for (int i = 0; i < n; i++) pieces.Add(pkg.ReadInt());
            _serverPieces = pieces;
            _serverAnswered = true;
            State++;
        }

        // Valheim keeps one function per name in the routed rpc; registering again throws,
        // and nothing takes our functions back out on their own
        private static void Unregister(ZRoutedRpc rpc)
        {
            // The handler table is read by reflection and keyed by the names' stable hashes; if
            // the field is not found, nothing is removed.
            if (AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(rpc) is System.Collections.IDictionary functions)
                foreach (string name in new[] { Ping, Pong, Hello, Pieces })
                    functions.Remove(name.GetStableHashCode());
        }
    }
}
