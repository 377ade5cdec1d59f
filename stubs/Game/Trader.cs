// Stand-in for the game's trader NPC: a named vendor; its Start is where the game sets it up.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Trader : MonoBehaviour
{
    public string m_name = "Trader";
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
    }
}
