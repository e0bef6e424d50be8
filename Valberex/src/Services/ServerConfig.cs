using UnityEngine;
using Valberex.Core;

namespace Valberex.Services
{
    /// <summary>
    /// Where the account service is and the key this game server shows it, plus server switches.
    /// Loaded from Resources/ServerConfig; Instance is null when the asset is missing.
    /// </summary>
    [CreateAssetMenu(menuName = "Valberex/Server Config")]
    public sealed class ServerConfig : ScriptableObject
    {
        public const string ResourcePath = "ServerConfig";

        [SerializeField] private string _accountServiceUrl = "";
        [SerializeField] private string _serverKey = "";
        [SerializeField] private int _botCount = BotRules.DefaultCount;
        [SerializeField] private bool _weaponTree;

        private static ServerConfig _instance;
        public static ServerConfig Instance => _instance != null ? _instance : _instance = Resources.Load<ServerConfig>(ResourcePath);

        public string AccountServiceUrl => _accountServiceUrl;
        public string ServerKey => _serverKey;
        public int BotCount => _botCount;
        public bool WeaponTree => _weaponTree;
    }
}
