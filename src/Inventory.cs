/*
 * Reads and changes a vessel's inventory, where weapons and ammo are stored as cargo parts in
 * ModuleInventoryPart containers. Count, Consume and Give each walk every container on the vessel
 * through Containers. Owns checks a weapon index against the Weapons list.
 */
using System.Collections.Generic;
using UnityEngine;
namespace KerbalDoom
{
    public static class DoomInventory
    {
        public static readonly string[] Weapons = { "kdPistol", "kdShotgun", "kdSuperShotgun", "kdChaingun", "kdRocketLauncher", "kdPlasma", "kdChainsaw", "kdBfg" };
        public static readonly string[] Ammo = { "kdBullets", "kdShells", "kdRockets", "kdCells" };
        /// <summary>
        /// Entry i belongs to Ammo[i], so kdShells has pack 20 and cap 100.
        /// </summary>
        public static readonly int[] PackAmounts = { 100, 20, 5, 100 };
        public static readonly int[] AmmoCaps = { 400, 100, 50, 600 };
        public static IEnumerable<ModuleInventoryPart> Containers(Vessel vessel)
        {
            if (vessel == null) yield break;
            foreach (Part part in vessel.parts)
            {
                if (part == null) continue;
                foreach (ModuleInventoryPart module in part.FindModulesImplementing<ModuleInventoryPart>()) yield return module;
            }
        }
        public static int Count(Vessel vessel, string item) { int count = 0; foreach (ModuleInventoryPart module in Containers(vessel)) count += module.TotalAmountOfPartStored(item); return count; }
        /// <summary>
        /// Removes one unit from the first container that holds the item, and returns false when
        /// none does.
        /// </summary>
        public static bool Consume(Vessel vessel, string item) { foreach (ModuleInventoryPart module in Containers(vessel)) if (module.ContainsPart(item)) return module.RemoveNPartsFromInventory(item, 1, false); return false; }
        public static bool Give(Vessel vessel, string item)
        {
            foreach (ModuleInventoryPart module in Containers(vessel))
            {
                AvailablePart info = PartLoader.getPartInfoByName(item); if (info == null) return false;
                // Adds to an existing stack first, then to the first empty slot, before trying the
                // next container. Unknown part names and vessels without containers return false.
                for (int slot = 0; slot < module.InventorySlots; slot++) if (!module.IsSlotEmpty(slot) && module.CanStackInSlot(info, "", slot) && module.HasStackingSpace(slot) && module.CheckPartStorage(item, slot)) return module.UpdateStackAmountAtSlot(slot, module.GetStackAmountAtSlot(slot) + 1, "");
                int empty = module.FirstEmptySlot(); if (empty >= 0 && module.CheckPartStorage(item, empty)) return module.StoreCargoPartAtSlot(item, empty);
            }
            return false;
        }
        public static bool Owns(Vessel vessel, int weapon) => weapon >= 0 && weapon < Weapons.Length && Count(vessel, Weapons[weapon]) > 0;
        public static string KerbalKey(Vessel vessel)
        {
            if (vessel == null) return "";
            // A vessel that is not EVA is keyed by its vessel id. An EVA kerbal is keyed by the
            // first crew name found, falling back to the vessel name.
            if (!vessel.isEVA) return "IVA:" + vessel.id;
            foreach (Part part in vessel.parts) if (part != null && part.protoModuleCrew.Count > 0) return part.protoModuleCrew[0].name;
            return vessel.vesselName;
        }
    }
    /// <summary>
    /// Holds four ammo counts, the same length as DoomInventory.Ammo.
    /// </summary>
    public sealed class MarineState { public int Health = 100, Armor, Weapon; public int[] Ammo = new int[4]; }
}
