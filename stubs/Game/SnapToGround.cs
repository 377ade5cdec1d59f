// Stand-in for the game's SnapToGround: objects that put themselves onto the ground when they appear; the zone system snaps the waiting ones each frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SnapToGround : MonoBehaviour
{
    private static List<SnapToGround> m_allSnappers = new List<SnapToGround>();

    // Height kept above the ground.
    public float m_offset;

    private bool m_inList;

    private void Awake()
    {
        m_allSnappers.Add(this);
        m_inList = true;
    }

    private void OnDestroy()
    {
        if (!m_inList) return;
        m_allSnappers.Remove(this);
        m_inList = false;
    }

    public static int PendingCount => m_allSnappers.Count;

    public bool IsPending() => m_inList;

    // Onto the built ground under it; with no ground there it stays where it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Snap()
    {
        if (ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        if (!ZoneSystem.instance.GetGroundHeight(p, out float ground)) return;
        p.y = ground + m_offset;
        transform.position = p;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SnappAll()
    {
        if (m_allSnappers.Count == 0) return;
        foreach (SnapToGround snapper in m_allSnappers)
        {
            if (snapper == null) continue;
            snapper.Snap();
            snapper.m_inList = false;
        }
        m_allSnappers.Clear();
    }
}
