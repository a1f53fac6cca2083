using UnityEngine;

namespace AlviLin;

// A particle cloud emitted once at fixed positions, colours, sizes and rotations, so it stays
// put instead of drifting.
public sealed class FixedParticles : MonoBehaviour, IBoothPrepare
{
    public ParticleSystem System;
    public Vector3[] Positions = new Vector3[0];
    public Color[]   Colors    = new Color[0];
    public float[]   Sizes     = new float[0];
    public float[]   Rotations = new float[0];
    private bool _filled;

    private void Start() => Prepare();

    // Takes the new colours and emits the cloud again.
    public void Recolor(Color[] colors)
    {
        if (colors == null || colors.Length != Positions.Length) return;
        Colors = colors;
        _filled = false;
        Prepare();
    }

    // An already-filled cloud is left alone.
    public void Prepare()
    {
        if (_filled || !System) return;
        _filled = true;
        System.Clear();
        var emitParams = new ParticleSystem.EmitParams
        {
            applyShapeToPosition = false, velocity = Vector3.zero, startLifetime = 1_000_000f,
        };
        for (int i = 0; i < Positions.Length; i++)
        {
            emitParams.position = Positions[i];
            emitParams.startColor = Colors[i];
            emitParams.startSize = Sizes[i];
            if (i < Rotations.Length) emitParams.rotation = Rotations[i];
            System.Emit(emitParams, 1);
        }
    }
}
