// Small working replacement of MoreCompany, the mod that the plug-in adds its cosmetics to,
// written from the plug-in's calls: the disabled list, the registry of cosmetics and its menu,
// and a player's CosmeticApplication that wears a cosmetic on the bone of its type. The methods
// that the plug-in patches are never inlined, so that every call reaches the patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace MoreCompany
{
    public static class MainClass
    {
        /// <summary>
        /// Comma-separated ids that the player does not want to see.
        /// </summary>
        public static ConfigEntry<string> disabledCosmetics = new ConfigEntry<string> { Value = "" };

        public static ManualLogSource StaticLogger = new ManualLogSource("MoreCompany");
    }
}

namespace MoreCompany.Cosmetics
{
    public enum CosmeticType { HAT, CHEST, HIP, R_LOWER_ARM }

    public class CosmeticInstance : MonoBehaviour
    {
        public string cosmeticId;
        public CosmeticType cosmeticType;
        public Texture2D icon;
    }

    public static class CosmeticRegistry
    {
        public static Dictionary<string, CosmeticInstance> cosmeticInstances = new Dictionary<string, CosmeticInstance>();

        /// <summary>
        /// The menu's list: the live entries, in id order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<CosmeticInstance> PopulateCosmetics()
        {
            List<string> ids = new List<string>(cosmeticInstances.Keys);
            ids.Sort(StringComparer.Ordinal);
            List<CosmeticInstance> menu = new List<CosmeticInstance>();
            foreach (string id in ids)
                if (cosmeticInstances[id] != null) menu.Add(cosmeticInstances[id]);
            return menu;
        }
    }

    public class CosmeticApplication : MonoBehaviour
    {
        public Transform head, chest, hip, lowerArmRight;
        public readonly List<CosmeticInstance> spawnedCosmetics = new List<CosmeticInstance>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ApplyCosmetic(string cosmeticId, bool startEnabled)
        {
            if (!CosmeticRegistry.cosmeticInstances.TryGetValue(cosmeticId, out CosmeticInstance registered)) return false;
            CosmeticInstance worn = UnityEngine.Object.Instantiate(registered);
            worn.gameObject.SetActive(startEnabled);
            spawnedCosmetics.Add(worn);
            ParentCosmetic(worn);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ParentCosmetic(CosmeticInstance cosmeticInstance)
        {
            Transform bone = cosmeticInstance.cosmeticType == CosmeticType.HAT ? head
                : cosmeticInstance.cosmeticType == CosmeticType.CHEST ? chest
                : cosmeticInstance.cosmeticType == CosmeticType.HIP ? hip : lowerArmRight;
            if (bone == null) return false;
            cosmeticInstance.transform.SetParent(bone, false);
            return true;
        }
    }
}
