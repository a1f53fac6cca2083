// Stand-in for the game's ZNetPeer (a connected peer; here only the server a client is joined to).
public class ZNetPeer
{
    public long m_uid;

    internal ZNetPeer(long uid) { m_uid = uid; }
}
