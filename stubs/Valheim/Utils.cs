// Stand-in for the game's Utils (small helpers).
using UnityEngine;

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}
