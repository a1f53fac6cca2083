// Stand-in for the game's ZDOMan (the store of ZDOs; here all in memory in one process).
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance { get; private set; }

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    internal ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    internal long GetSessionID() => m_sessionID;

    internal ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), prefabHash, position, Quaternion.identity, m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    internal void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) m_objectsByID.Remove(zdo.m_uid);
    }

    // Stand-in only: World.Shutdown ends the session.
    internal static void Close() => instance = null;
}
