/*
 * Tick must run repeatedly. It registers four routed RPCs once per ZRoutedRpc instance,
 * re-registering and resetting when that instance changes. A client then sends Hello, plus Ping
 * until a Pong arrives, and stops polling once the piece list comes back. The host answers Ping
 * with Pong, and Hello with a count followed by the stable hashes of LocalPieces. Allows reads
 * that set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlviLin
{
    // Asks a host running the mod for its enabled-piece list over routed RPCs.
    // Until the list arrives, a host that answered the ping allows only
    // pieces from the first release; a host that never answers allows none.
    internal static class ServerHandshake
    {
        private const string Ping = "AlviLin_Ping";
        private const string Pong = "AlviLin_Pong";
        private const string Hello = "AlviLin_Hello";
        private const string Pieces = "AlviLin_Pieces";

        // Bumps on every change, so callers can recheck earlier answers.
        public static int State { get; private set; }

        /// <summary>
        /// Records the RPC instance that holds the handlers, so a new network session is detected
        /// by reference.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        private static float _nextPing;
        private static HashSet<int> _serverPieces;
        private static bool _serverAnswered;

        // Supplies the host's enabled pieces when a client says hello.
        public static Func<IEnumerable<string>> LocalPieces;

        public static bool ServerHasMod => IsServer || _serverAnswered;

        private static bool IsServer => ZNet.instance && ZNet.instance.IsServer();

        public static bool Allows(string prefab, bool firstRelease)
        {
            if (IsServer) { return true; }
            // Pieces arrive as stable hashes, so the prefab name is hashed the same way before the
            // lookup.
            if (_serverPieces != null) { return _serverPieces.Contains(prefab.GetStableHashCode()); }
            return _serverAnswered && firstRelease;
        }

        public static void Tick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || !ZNet.instance)
            {
                // With no network this resets once, then stays idle until an RPC instance appears.
                if (_registeredOn != null || _serverAnswered) { Reset(); }
                _registeredOn = null;
                return;
            }
            if (!ReferenceEquals(_registeredOn, rpc))
            {
                // Removes any handlers already registered under these names before adding new
                // ones.
                Unregister(rpc);
                rpc.Register(Ping, new Action<long>(OnPing));
                rpc.Register(Pong, new Action<long>(OnPong));
                rpc.Register(Hello, new Action<long>(OnHello));
                rpc.Register<ZPackage>(Pieces, new Action<long, ZPackage>(OnPieces));
                _registeredOn = rpc;
                // Clears answers from an earlier session, so a new host must reply again.
                Reset();
                _nextPing = 0f;
            }

            if (IsServer) { return; }
            if (_serverPieces == null && Time.unscaledTime >= _nextPing)
            {
                // Polls every 5 s until a Pong arrives, then every 15 s; polling stops once a
                // piece list is held.
                _nextPing = Time.unscaledTime + (_serverAnswered ? 15f : 5f);
                ZNetPeer host = ZNet.instance.GetServerPeer();
                if (host != null)
                {
                    rpc.InvokeRoutedRPC(host.m_uid, Hello);
                    if (!_serverAnswered) { rpc.InvokeRoutedRPC(host.m_uid, Ping); }
                }
            }
        }

        public static void Shutdown()
        {
            if (_registeredOn != null) { Unregister(_registeredOn); }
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
            if (IsServer) { ZRoutedRpc.instance.InvokeRoutedRPC(sender, Pong); }
        }

        private static void OnHello(long sender)
        {
            if (!IsServer || LocalPieces == null) { return; }
            var list = new List<string>(LocalPieces());
            var pkg = new ZPackage();
            // Package layout is a count followed by that many int hashes, read back in the same
            // order by OnPieces.
            pkg.Write(list.Count);
            foreach (string p in list) { pkg.Write(p.GetStableHashCode()); }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, Pieces, pkg);
        }

        private static void OnPong(long sender)
        {
            // Repeated Pongs are ignored, so State changes only on the first.
            if (_serverAnswered) { return; }
            _serverAnswered = true;
            State++;
        }

        private static void OnPieces(long sender, ZPackage pkg)
        {
            int count = pkg.ReadInt();
            var set = new HashSet<int>();
            for (int i = 0; i < count; i++) { set.Add(pkg.ReadInt()); }
            _serverPieces = set;
            _serverAnswered = true;
            State++;
        }

        private static void Unregister(ZRoutedRpc rpc)
        {
            // The registration table is reached through reflection and keyed by the stable hash of
            // each RPC name; if the field is not found, nothing is removed.
            var map = AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(rpc)
                as System.Collections.IDictionary;
            if (map == null) { return; }
            foreach (string name in new[] { Ping, Pong, Hello, Pieces })
            {
                map.Remove(name.GetStableHashCode());
            }
        }
    }
}
