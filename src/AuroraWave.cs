using UnityEngine;

namespace AlviLin;

// The aurora curtain as one slowly shimmering surface: its own copy of the mesh, swayed per
// vertex, with a slow texture shift set through a property block.
public sealed class AuroraWave : MonoBehaviour, IBoothPrepare
{
    public MeshFilter Filter;
    public MeshRenderer Renderer;
    private Mesh _mesh;
    private Vector3[] _base, _work;
    private float _height = 1f;
    private MaterialPropertyBlock _mpb;

    private void Start() => Init();
    private void Update() { long t = CosmosPerf.Begin(); Apply(); CosmosPerf.End(t); }
    public void Prepare() { Init(); Apply(); }

    private void Init()
    {
        if (_mesh || !Filter || !Filter.sharedMesh) return;
        _mesh = Object.Instantiate(Filter.sharedMesh);
        _mesh.MarkDynamic();
        Filter.sharedMesh = _mesh;
        _base = _mesh.vertices;
        _work = new Vector3[_base.Length];
        foreach (var v in _base) _height = Mathf.Max(_height, v.y);
        _mpb = new MaterialPropertyBlock();
    }

    private void Apply()
    {
        if (!_mesh) return;
        // Two waves at unrelated periods: the surface never visibly repeats.
        double now = CosmosTime.Now;
        float phaseA = (float)(now * 0.5 % (System.Math.PI * 2.0));
        float phaseB = (float)(now * 0.8 % (System.Math.PI * 2.0));
        for (int i = 0; i < _base.Length; i++)
        {
            Vector3 v = _base[i];
            float fall = 0.25f + 0.75f * (v.y / _height); // full sway at the crown, almost none at the skirt
            float wave = (Mathf.Sin(v.x * 0.9f + phaseA) * 0.35f
                        + Mathf.Sin(v.x * 2.1f - phaseB + v.y) * 0.15f) * fall;
            _work[i] = new Vector3(v.x, v.y, v.z + wave);
        }
        _mesh.vertices = _work;
        _mesh.RecalculateBounds();
        var offset = (float)(now * 0.015 % 1.0);
        _mpb.SetVector("_MainTex_ST", new Vector4(1f, 1f, offset, 0f));
        Renderer.SetPropertyBlock(_mpb);
    }

    private void OnDestroy() { if (_mesh) Object.Destroy(_mesh); }
}
