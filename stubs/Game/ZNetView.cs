// Stand-in for the game's ZNetView: ties a GameObject to its ZDO (handed over by ZNetScene or created new), applies the ZDO's per-component fields, and carries per-object RPCs.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    // Set by ZNetScene around an Instantiate so the clone's Awake takes that ZDO.
    public static ZDO m_initZDO;
    public static bool m_useInitZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private Vector3 m_syncedPos;
    private Quaternion m_syncedRot;
    private Dictionary<int, Action<long, object[]>> m_functions;
    private Dictionary<int, Action<long, object[]>> Functions => m_functions ?? (m_functions = new Dictionary<int, Action<long, object[]>>());

    private void Awake()
    {
        m_zdo = null;
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        // With no ZDOMan, the view stays on its object without a ZDO in this stub, while the game
        // destroys the ZNetView in that case.
        if (m_zdo == null) return;
        m_syncedPos = transform.position;
        m_syncedRot = transform.rotation;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
        LoadFields();
    }

    // "HasFields" + "HasFields<Component>" turn on the ZDO's "<Component>.<field>" values for that component.
    private void LoadFields()
    {
        if (!m_zdo.GetBool("HasFields")) return;
        foreach (Component c in GetComponents<Component>())
        {
            if (c == null || c == this) continue;
            string type = c.GetType().Name;
            if (!m_zdo.GetBool("HasFields" + type)) continue;
            foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                int key = (type + "." + f.Name).GetStableHashCode();
                if (f.FieldType == typeof(bool) && m_zdo.m_ints.TryGetValue(key, out int b)) f.SetValue(c, b != 0);
                else if (f.FieldType == typeof(int) && m_zdo.m_ints.TryGetValue(key, out int i)) f.SetValue(c, i);
                else if (f.FieldType == typeof(float) && m_zdo.m_floats.TryGetValue(key, out float fl)) f.SetValue(c, fl);
                else if (f.FieldType == typeof(long) && m_zdo.m_longs.TryGetValue(key, out long l)) f.SetValue(c, l);
                else if (f.FieldType == typeof(string) && m_zdo.m_strings.TryGetValue(key, out string s)) f.SetValue(c, s);
                else if (f.FieldType == typeof(Vector3) && m_zdo.m_vec3.TryGetValue(key, out Vector3 v)) f.SetValue(c, v);
            }
        }
    }

    // The owner writes its moves into the ZDO; a ZDO changed elsewhere is left as it is.
    private void LateUpdate() => SyncTransform();

    internal void SyncTransform()
    {
        if (m_zdo == null || !m_zdo.IsValid() || !m_zdo.IsOwner()) return;
        if (transform.position != m_syncedPos)
        {
            m_syncedPos = transform.position;
            m_zdo.SetPosition(m_syncedPos);
        }
        if (transform.rotation != m_syncedRot)
        {
            m_syncedRot = transform.rotation;
            m_zdo.SetRotation(m_syncedRot);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ResetZDO() => m_zdo = null;

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => Functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => Functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (m_functions != null && m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(sender, parameters);
    }
}
