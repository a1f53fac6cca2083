namespace AlviLin
{
    /// <summary>
    /// A piece part that undoes what it did to the world when the game removes its piece (the hammer,
    /// or the piece breaking): the plugin's prefix on ZNetScene.Destroy calls OnRemoved on every
    /// IRemoved in the removed object, before it goes.
    /// </summary>
    public interface IRemoved { void OnRemoved(); }
}
