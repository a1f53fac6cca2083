// Stand-in for the game's ZNet (the session: server or client, peer ids, the world clock).
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    private bool m_isServer = true;
    private ZNetPeer m_serverPeer;
    private double m_netTime;

    // Set by World.Boot right after the component is added.
    internal void Setup(bool isServer, long serverUid)
    {
        m_isServer = isServer;
        m_serverPeer = isServer ? null : new ZNetPeer(serverUid);
    }

    private void Awake() => instance = this;

    private void Update() => m_netTime += Time.deltaTime;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public double GetTimeSeconds() => m_netTime;
    public ZNetPeer GetServerPeer() => m_serverPeer;
}
