// Stand-in for the modding library's admin sync, localization and custom RPC managers.
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();
        // Whether the server lists the local player as an admin (plumbing setter: the tests say so).
        public bool PlayerIsAdmin { get; set; }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization _localization = new CustomLocalization();
        private Localization _applied;

        public CustomLocalization GetLocalization() => _localization;

        // Copies the English words into the game's Localization when it is new.
        internal void Apply()
        {
            if (Localization.instance == null || Localization.instance == _applied) return;
            _applied = Localization.instance;
            _localization.AddTo(_applied);
        }
    }

    public class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        private readonly Dictionary<string, CustomRPC> _rpcs = new Dictionary<string, CustomRPC>();
        private readonly List<ZRoutedRpc> _routers = new List<ZRoutedRpc>();
        private readonly HashSet<(ZRoutedRpc, string)> _registered = new HashSet<(ZRoutedRpc, string)>();

        private NetworkManager()
        {
            ZRoutedRpc.Created += router =>
            {
                _routers.Add(router);
                foreach (string name in _rpcs.Keys) Register(router, name);
            };
        }

        // Registers the RPC on every router made so far and on each one made later; adding a name
        // again replaces its handlers.
        public CustomRPC AddRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        {
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            _rpcs[name] = rpc;
            if (ZRoutedRpc.instance != null && !_routers.Contains(ZRoutedRpc.instance)) _routers.Add(ZRoutedRpc.instance);
            foreach (ZRoutedRpc router in _routers) Register(router, name);
            return rpc;
        }

        private void Register(ZRoutedRpc router, string name)
        {
            if (_registered.Add((router, name))) router.Register<ZPackage>(name, (sender, package) => _rpcs[name].Receive(sender, package));
        }
    }
}

namespace Jotunn.Entities
{
    public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

    public class CustomLocalization
    {
        private readonly Dictionary<string, string> _english = new Dictionary<string, string>();

        // Tokens come without '$'. English words go into the game's Localization.
        public void AddTranslation(string language, Dictionary<string, string> tokens)
        {
            if (language != "English") return;
            foreach (var token in tokens) _english[token.Key] = token.Value;
            if (Localization.instance != null) AddTo(Localization.instance);
        }

        internal void AddTo(Localization localization)
        {
            foreach (var word in _english) localization.AddWord(word.Key, word.Value);
        }
    }

    public class CustomRPC
    {
        private readonly CoroutineHandler _serverReceive, _clientReceive;

        internal CustomRPC(string name, CoroutineHandler serverReceive, CoroutineHandler clientReceive)
        { Name = name; _serverReceive = serverReceive; _clientReceive = clientReceive; }

        public string Name { get; }

        public void SendPackage(long target, ZPackage package) => ZRoutedRpc.instance.InvokeRoutedRPC(target, Name, package);

        // Each delivery reads its own copy from the start; the handler runs to completion at once.
        internal void Receive(long sender, ZPackage package)
        {
            CoroutineHandler handler = ZNet.instance != null && ZNet.instance.IsServer() ? _serverReceive : _clientReceive;
            if (handler == null) return;
            var wrap = new ZPackage();
            wrap.Write(package);
            wrap.SetPos(0);
            ZPackage copy = wrap.ReadPackage();
            copy.SetPos(0);
            Run(handler(sender, copy));
        }

        private static void Run(IEnumerator routine)
        {
            while (routine != null && routine.MoveNext())
                if (routine.Current is IEnumerator inner) Run(inner);
        }
    }
}
