// Stand-in for the ServerSync library: ConfigSync and CustomSyncedValue<T>. A server sends its synced config entries and custom values over the game stand-in's routed RPCs (the full state to a joining peer, each change to every peer); a client applies what its server sends.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public bool SynchronizedConfig = true;
        internal string m_localValue;       // a client's own value, kept while the server's value is applied

        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }

        public override ConfigEntryBase BaseConfig => SourceConfig;

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }
    }

    public abstract class CustomSyncedValueBase
    {
        public readonly string Identifier;
        public readonly Type Type;
        internal ConfigSync.Registry m_registry;

        public event Action ValueChanged;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type)
        {
            Identifier = identifier;
            Type = type;
            configSync.AddCustomValue(this);
        }

        internal abstract object BoxedValue { get; set; }

        protected void OnChanged()
        {
            ValueChanged?.Invoke();
            m_registry?.SendChange(Identifier, TomlTypeConverter.ConvertToString(BoxedValue, Type));
        }
    }

    public sealed class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        private T m_value;

        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default) : base(configSync, identifier, typeof(T))
        {
            m_value = value;
        }

        public T Value
        {
            get => m_value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                OnChanged();
            }
        }

        internal override object BoxedValue
        {
            get => m_value;
            set => Value = (T)value;
        }
    }

    public class ConfigSync
    {
        // All ConfigSync instances of one name share one registry, so values bound by an earlier load of a plug-in stay synced.
        internal sealed class Registry
        {
            public string Name;
            public readonly Dictionary<ConfigDefinition, OwnConfigEntryBase> Entries = new Dictionary<ConfigDefinition, OwnConfigEntryBase>();
            public readonly Dictionary<string, CustomSyncedValueBase> Customs = new Dictionary<string, CustomSyncedValueBase>();
            public readonly Dictionary<ConfigDefinition, string> ServerValues = new Dictionary<ConfigDefinition, string>();
            public OwnConfigEntryBase Locking;
            public bool? ServerAdmin;
            public bool Receiving;

            public string RpcName => Name + " ConfigSync";

            public bool IsLocked
            {
                get
                {
                    if (Locking == null) return false;
                    object v = Locking.BaseConfig.BoxedValue;
                    return v is IConvertible c && c.ToInt32(System.Globalization.CultureInfo.InvariantCulture) != 0;
                }
            }

            public void Register()
            {
                ZRoutedRpc.instance?.Register<ZPackage>(RpcName, Receive);
            }

            // On a server: the change goes to every peer.
            public void SendChange(string key, string value)
            {
                if (Receiving || ZNet.instance == null || !ZNet.instance.IsServer()) return;
                foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray())
                {
                    Send(peer, new Dictionary<string, string> { [key] = value });
                }
            }

            public void SendFullState(ZNetPeer peer)
            {
                var all = new Dictionary<string, string>();
                foreach (OwnConfigEntryBase e in Entries.Values)
                {
                    if (e.SynchronizedConfig || e == Locking) all[EntryKey(e.BaseConfig.Definition)] = e.BaseConfig.GetSerializedValue();
                }
                foreach (CustomSyncedValueBase c in Customs.Values)
                {
                    all[c.Identifier] = TomlTypeConverter.ConvertToString(c.BoxedValue, c.Type);
                }
                Send(peer, all);
            }

            private void Send(ZNetPeer peer, Dictionary<string, string> values)
            {
                if (ZRoutedRpc.instance == null) return;
                bool admin = peer.m_socket != null && ZNet.instance.IsAdmin(peer.m_socket.GetHostName());
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcName, Pack(admin, values));
            }

            // On a client: what the server sent.
            private void Receive(long sender, ZPackage pkg)
            {
                if (ZNet.instance == null || ZNet.instance.IsServer() || sender != ZNet.instance.GetServerUID() || pkg == null) return;
                Receiving = true;
                try
                {
                    Dictionary<string, string> values = Unpack(pkg, out bool admin);
                    ServerAdmin = admin;
                    foreach (KeyValuePair<string, string> kv in values)
                    {
                        ConfigDefinition def = ParseEntryKey(kv.Key);
                        if (def != null && Entries.ContainsKey(def))
                        {
                            ServerValues[def] = kv.Value;
                        }
                        else if (Customs.TryGetValue(kv.Key, out CustomSyncedValueBase custom))
                        {
                            custom.BoxedValue = TomlTypeConverter.ConvertToValue(kv.Value, custom.Type);
                        }
                    }
                    ApplyServerValues();
                }
                finally
                {
                    Receiving = false;
                }
            }

            // The server's lock value always applies; the other synced entries take the server's values while it is locked and
            // return to the client's own values when it is not.
            private void ApplyServerValues()
            {
                if (Locking != null && ServerValues.TryGetValue(Locking.BaseConfig.Definition, out string lockValue)) Apply(Locking, lockValue);
                bool locked = IsLocked || Locking == null;
                foreach (OwnConfigEntryBase e in Entries.Values)
                {
                    if (e == Locking || !e.SynchronizedConfig || !ServerValues.TryGetValue(e.BaseConfig.Definition, out string v)) continue;
                    if (locked) Apply(e, v);
                    else Restore(e);
                }
            }

            private static void Apply(OwnConfigEntryBase e, string value)
            {
                if (e.m_localValue == null) e.m_localValue = e.BaseConfig.GetSerializedValue();
                Set(e.BaseConfig, value);
            }

            public static void Restore(OwnConfigEntryBase e)
            {
                if (e.m_localValue == null) return;
                string local = e.m_localValue;
                e.m_localValue = null;
                Set(e.BaseConfig, local);
            }

            // A value set from the server is not written to the client's file.
            private static void Set(ConfigEntryBase entry, string value)
            {
                bool save = entry.ConfigFile.SaveOnConfigSet;
                entry.ConfigFile.SaveOnConfigSet = false;
                try { entry.SetSerializedValue(value); }
                finally { entry.ConfigFile.SaveOnConfigSet = save; }
            }
        }

        private static readonly Dictionary<string, Registry> s_registries = new Dictionary<string, Registry>();

        static ConfigSync()
        {
            WorldHost.WorldStarting += () =>
            {
                foreach (Registry r in s_registries.Values)
                {
                    foreach (OwnConfigEntryBase e in r.Entries.Values) Registry.Restore(e);
                    r.ServerValues.Clear();
                    r.ServerAdmin = null;
                    r.Register();
                }
            };
            WorldHost.PeerJoined += peer =>
            {
                foreach (Registry r in s_registries.Values) r.SendFullState(peer);
            };
        }

        private readonly Registry m_registry;

        public readonly string Name;
        public string DisplayName;
        /// <summary>
        /// These three version fields are only stored in this stub and nothing reads them, while
        /// ServerSync compares the versions a peer reports when it connects and can refuse a peer
        /// below MinimumRequiredVersion, or one without the mod when ModRequired is set.
        /// </summary>
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;

        public ConfigSync(string name)
        {
            Name = name;
            if (!s_registries.TryGetValue(name, out m_registry))
            {
                m_registry = new Registry { Name = name };
                s_registries[name] = m_registry;
            }
            m_registry.Register();
        }

        // Server (or no world): the local side is the source of truth. Client: its server is.
        public bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();

        // Server: the local side is admin. Client: the server said whether this client is on its admin list.
        public bool IsAdmin => ZNet.instance != null && (ZNet.instance.IsServer() || m_registry.ServerAdmin == true);

        /// <summary>
        /// The stub reports the lock value alone; ServerSync's IsLocked is also false for a client
        /// its server marks as admin, so admins there are not locked out.
        /// </summary>
        public bool IsLocked => m_registry.IsLocked;

        // Host API: the RPC that carries this name's values.
        public string RpcName => m_registry.RpcName;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            Track(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            // Here a second call with the same definition just replaces the lock entry, and the
            // check spans every ConfigSync sharing this name; ServerSync throws on any second call
            // on one ConfigSync.
            if (m_registry.Locking != null && m_registry.Locking.BaseConfig.Definition != lockingConfig.Definition)
            {
                throw new Exception("Cannot initialize locking ConfigEntry twice");
            }
            var synced = new SyncedConfigEntry<T>(lockingConfig);
            m_registry.Locking = synced;
            Track(synced);
            return synced;
        }

        private void Track(OwnConfigEntryBase synced)
        {
            ConfigEntryBase entry = synced.BaseConfig;
            m_registry.Entries[entry.Definition] = synced;
            entry.SettingChanged += (s, e) =>
            {
                if (m_registry.Entries.TryGetValue(entry.Definition, out OwnConfigEntryBase current) && current == synced
                    && (synced.SynchronizedConfig || synced == m_registry.Locking))
                {
                    m_registry.SendChange(EntryKey(entry.Definition), entry.GetSerializedValue());
                }
            };
        }

        internal void AddCustomValue(CustomSyncedValueBase value)
        {
            value.m_registry = m_registry;
            m_registry.Customs[value.Identifier] = value;
        }

        // Host API: the wire form. Keys are a custom value's identifier or "[Section] Key" for a config entry.
        public static string EntryKey(ConfigDefinition def) => "[" + def.Section + "] " + def.Key;

        private static ConfigDefinition ParseEntryKey(string key)
        {
            int end = key.IndexOf("] ", StringComparison.Ordinal);
            return key.StartsWith("[") && end > 0 ? new ConfigDefinition(key.Substring(1, end - 1), key.Substring(end + 2)) : null;
        }

        public static ZPackage Pack(bool isAdmin, IDictionary<string, string> values)
        {
            var pkg = new ZPackage();
            pkg.Write(isAdmin);
            pkg.Write(values.Count);
            foreach (KeyValuePair<string, string> kv in values)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            return pkg;
        }

        public static Dictionary<string, string> Unpack(ZPackage pkg, out bool isAdmin)
        {
            pkg.SetPos(0);
            isAdmin = pkg.ReadBool();
            int n = pkg.ReadInt();
            var values = new Dictionary<string, string>();
            for (int i = 0; i < n; i++)
            {
                string key = pkg.ReadString();
                values[key] = pkg.ReadString();
            }
            return values;
        }
    }
}
