// Stand-in for the game's WearNTear (a built piece's wear; here its removal with the hammer).
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    // The hammer's remove: this client takes the piece, what recovers drops where it stood, and it leaves the world.
    public void Remove()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view) view.ClaimOwnership();
        Piece piece = GetComponent<Piece>();
        if (piece) piece.DropResources();
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
