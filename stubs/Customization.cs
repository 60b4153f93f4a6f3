// Stand-in for the optional enemy-customization plug-in that EECUtil finds by its GUID: it answers
// HasCustomization from the customizations that the host's part registers per enemy type.
using System.Collections.Generic;
using BepInEx;
using BepInEx.IL2CPP;

namespace EnemyCustomization
{
    [BepInPlugin("GTFO.EECustomization", "EnemyCustomization", "1.0.0")]
    public class CustomizationPlugin : BasePlugin
    {
        public override void Load()
        {
        }
    }

    public static class CustomizationAPI
    {
        private static readonly Dictionary<uint, HashSet<string>> customizations = new Dictionary<uint, HashSet<string>>();

        public static void Register(uint enemyID, string customizationTypeName)
        {
            if (!customizations.ContainsKey(enemyID))
                customizations[enemyID] = new HashSet<string>();
            customizations[enemyID].Add(customizationTypeName);
        }

        public static bool HasCustomization(uint enemyID, string customizationTypeName) =>
            customizations.TryGetValue(enemyID, out var names) && names.Contains(customizationTypeName);
    }
}
