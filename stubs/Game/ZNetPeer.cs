// Stand-in for the game's ZNetPeer: a connected remote peer (uid, player name, host name, character ZDO, reference position), recording what this instance sent it.
using System.Collections.Generic;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int FarSimulationDistance;
    public int TotalSimulationDistance => NearSimulationDistance + FarSimulationDistance;
}

public class ZNetPeer
{
    public class Socket : ISocket
    {
        public string m_hostName;
        public string GetHostName() => m_hostName;
    }

    // One routed RPC addressed to this peer: method name, target object (None for none) and arguments.
    public class SentRpc
    {
        public string m_method;
        public ZDOID m_target;
        public object[] m_args;
        public override string ToString() => m_method + "(" + string.Join(", ", m_args) + ")";
    }

    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_server;
    public bool m_ready = true;
    public ISocket m_socket;
    public SimulationDistance m_simulationDistance;

    public readonly List<SentRpc> m_sentRpcs = new List<SentRpc>();
    public readonly List<string> m_messages = new List<string>();
    public readonly List<ZDOID> m_sentZDOs = new List<ZDOID>();

    public bool IsReady() => m_ready;
    public Vector3 GetRefPos() => m_refPos;

    internal void Record(string method, ZDOID target, object[] args)
    {
        object[] copy = (object[])args.Clone();
        for (int i = 0; i < copy.Length; i++)
        {
            if (copy[i] is ZPackage pkg) copy[i] = new ZPackage(pkg.GetArray());
        }
        m_sentRpcs.Add(new SentRpc { m_method = method, m_target = target, m_args = copy });
        // The game's "Message" RPC (type, text, amount) shows its text on the character it targets.
        if (method == "Message" && (target.IsNone() || target == m_characterID) && copy.Length > 1)
        {
            m_messages.Add(copy[1] as string);
        }
    }
}
