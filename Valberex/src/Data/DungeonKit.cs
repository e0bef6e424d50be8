using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using Valberex.Core;

namespace Valberex.Data
{
    /// <summary>
    /// Zindan modüler parça seti: bir tema için zemin/duvar/prop prefab'ları, renkler ve yaratıklar.
    /// Resources/Dungeons/&lt;tema&gt; altından <see cref="Load"/> ile yüklenir.
    /// </summary>
    [CreateAssetMenu(menuName = "Valberex/Dungeon Kit")]
    public sealed class DungeonKit : ScriptableObject
    {
        /// <summary>
        /// Kits are looked up by this folder plus the theme's enum name, so each asset file must be
        /// named exactly after its theme.
        /// </summary>
        public const string ResourceFolder = "Dungeons";
        public DungeonTheme Theme;
        public string DisplayName = "";
        /// <summary>Parçalar.</summary>
        public GameObject[] Floors = new GameObject[0];
        public GameObject[] Walls = new GameObject[0];
        public GameObject[] Props = new GameObject[0];
        [Tooltip("Multiplies the pieces' colour (white = as modelled).")]
        public Color Tint = Color.white;
        public Color LightColor = new(1f, 0.7f, 0.4f);
        /// <summary>Sıradan yaratıklar ve ara boss'lar.</summary>
        public NetworkObject[] Monsters = new NetworkObject[0];
        public NetworkObject[] MiniBosses = new NetworkObject[0];
        public NetworkObject Boss;
        public GameObject Pillar;
        public GameObject Torch;


        /// <summary>
        /// This returns null when no kit asset exists for the theme, and callers must handle that.
        /// </summary>
        public static DungeonKit Load(DungeonTheme theme) => Resources.Load<DungeonKit>($"{ResourceFolder}/{theme}");
    }
}
