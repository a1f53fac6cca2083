// Stand-in for the game's BaseAI: a creature's senses and its idle wandering round where it started.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    public float m_hearRange = 10f;
    public float m_randomMoveRange = 10f;
    public float m_randomMoveInterval = 5f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;

    Character m_character;
    ZNetView m_nview;
    Vector3 m_spawnPoint;
    Vector3 m_target;
    float m_nextMove;

    void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    void Start()
    {
        m_spawnPoint = m_target = transform.position;
        m_nextMove = Time.time + Random.Range(0f, m_randomMoveInterval);
    }

    // Every interval a new spot within the range; it walks there and stops.
    void Update()
    {
        if (!m_character || (m_nview && (!m_nview.IsValid() || !m_nview.IsOwner()))) return;
        if (Time.time >= m_nextMove)
        {
            m_nextMove = Time.time + m_randomMoveInterval;
            float a = Random.Range(0f, Mathf.PI * 2f), r = Random.Range(0f, m_randomMoveRange);
            m_target = m_spawnPoint + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
        }
        Vector3 to = m_target - transform.position;
        to.y = 0f;
        m_character.SetMoveDir(to.magnitude > 0.5f ? to.normalized : Vector3.zero);
    }
}
