// Stand-in for the game's portal (TeleportWorld): its tag on the ZDO, the connected target, the periodic proximity check that lights it up, its model and vanilla effects (flames, light, target-found marker), and the trip through it.
using System.Runtime.CompilerServices;
using UnityEngine;

public class TeleportWorld : MonoBehaviour, Interactable, Hoverable
{
    public float m_activationRange = 5f;
    public float m_exitDistance = 1f;
    public bool m_allowAllItems;
    public Color m_colorUnconnected = Color.black;
    public Color m_colorTargetfound = new Color(3f, 3f, 3f, 1f);
    public Transform m_proximityRoot;
    public MeshRenderer m_model;
    public GameObject m_target_found;
    public EffectList m_connected = new EffectList();

    private float m_colorAlpha;
    private bool m_hadTarget;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_proximityRoot == null) BuildParts();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<string>("SetTag", RPC_SetTag);
        InvokeRepeating("UpdatePortal", 0.5f, 0.5f);
    }

    // The gate's parts: model (with a collider), proximity point, vanilla flames and light, the target-found marker.
    private void BuildParts()
    {
        GameObject model = Child("model", Vector3.zero);
        m_model = model.AddComponent<MeshRenderer>();
        m_model.material = new Material(Shader.Find("Standard")) { name = "portal_frame" };
        BoxCollider box = model.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1.5f, 0f);
        box.size = new Vector3(2.5f, 3f, 0.5f);
        m_model.localBounds = new Bounds(box.center, box.size);
        m_proximityRoot = Child("proximity", new Vector3(0f, 1f, 0f)).transform;
        GameObject flames = Child("blue flames", new Vector3(0f, 1.5f, 0f));
        flames.AddComponent<ParticleSystem>().Play();
        Child("Point light", new Vector3(0f, 1.5f, 0.5f)).AddComponent<Light>();
        m_target_found = Child("TargetFound", new Vector3(0f, 1.5f, 0f));
        m_target_found.AddComponent<ParticleSystem>().Play();
        m_target_found.SetActive(false);
        Child("trigger", Vector3.zero).AddComponent<TeleportWorldTrigger>();
    }

    private GameObject Child(string name, Vector3 localPos)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = localPos;
        return go;
    }

    // Lights the gate while a player who is not teleporting stands in range and it has a target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePortal()
    {
        if (m_nview == null || !m_nview.IsValid() || m_proximityRoot == null) return;
        Player closest = Player.GetClosestPlayer(m_proximityRoot.position, m_activationRange);
        bool inRange = closest != null && !closest.IsTeleporting();
        bool found = inRange && HaveTarget();
        if (m_target_found != null) m_target_found.SetActive(found);
        if (found && !m_hadTarget) m_connected?.Create(transform.position, transform.rotation);
        m_hadTarget = found;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_colorAlpha = Mathf.MoveTowards(m_colorAlpha, m_hadTarget ? 1f : 0f, Time.deltaTime);
        if (m_model != null) m_model.material.SetColor("_EmissionColor", Color.Lerp(m_colorUnconnected, m_colorTargetfound, m_colorAlpha));
    }

    public bool HaveTarget()
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        ZDOID target = m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        return !target.IsNone() && ZDOMan.instance != null && ZDOMan.instance.GetZDO(target) != null;
    }

    // Sends the player out in front of the connected portal.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (player == null || !HaveTarget()) return;
        if (!player.IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        ZDO target = ZDOMan.instance.GetZDO(m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }

    // Using the portal asks for its tag; the typed text comes back through SetText.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        return true;
    }

    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_tag, "") : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("SetTag", text ?? "");
    }

    private void RPC_SetTag(long sender, string tag)
    {
        if (!m_nview.IsOwner() || GetText() == tag) return;
        m_nview.GetZDO().Set(ZDOVars.s_tag, tag);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return Localization.instance.Localize("$piece_portal $piece_portal_tag:\"" + GetText() + "\"\n[<color=yellow><b>$KEY_Use</b></color>] $piece_portal_settag");
    }

    public string GetHoverName() => "$piece_portal";
}

// The portal's walk-in trigger (the engine raises no trigger events, so entry is checked each frame): the local player stepping into the gate's mouth is sent through.
public class TeleportWorldTrigger : MonoBehaviour
{
    public Vector3 m_size = new Vector3(2f, 3f, 0.6f);
    private bool m_inside;

    private void Update()
    {
        Player player = Player.m_localPlayer;
        bool inside = false;
        if (player != null)
        {
            Vector3 p = transform.InverseTransformPoint(player.transform.position);
            inside = Mathf.Abs(p.x) <= m_size.x / 2f && p.y >= -0.5f && p.y <= m_size.y && Mathf.Abs(p.z) <= m_size.z / 2f;
        }
        if (inside && !m_inside) GetComponentInParent<TeleportWorld>()?.Teleport(player);
        m_inside = inside;
    }
}
