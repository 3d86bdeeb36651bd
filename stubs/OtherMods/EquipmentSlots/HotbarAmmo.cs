// Stand-in for CDEV.EquipmentSlots, another mod that Tidekeeper looks for by name: over each hotbar
// slot that holds a weapon using ammo it shows a small ammo box. Written from how Tidekeeper's Baits
// calls it; loaded only when the host is told to load it.
using System.Collections;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace CDEV.EquipmentSlots
{
    [BepInPlugin("cdev.equipmentslots", "EquipmentSlots", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private void Update()
        {
            HotkeyBar bar = FindObjectOfType<HotkeyBar>();
            if (bar != null && Player.m_localPlayer != null) HotbarAmmo.Update(bar, Player.m_localPlayer);
        }
    }

    public static class HotbarAmmo
    {
        private static readonly FieldInfo Elements = typeof(HotkeyBar).GetField("m_elements", BindingFlags.Instance | BindingFlags.NonPublic);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Update(HotkeyBar bar, Player player)
        {
            var list = (IList)Elements.GetValue(bar);
            for (int i = 0; i < list.Count; i++)
            {
                GameObject go = ((HotkeyBar.ElementData)list[i]).m_go;
                Transform box = go.transform.Find("CDEV_Ammo");
                if (box == null)
                {
                    box = new GameObject("CDEV_Ammo").transform;
                    box.SetParent(go.transform, false);
                }
                ItemDrop.ItemData item = ItemAt(bar, i);
                box.gameObject.SetActive(item != null && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                    && !string.IsNullOrEmpty(item.m_shared.m_ammoType));
            }
        }

        public static ItemDrop.ItemData ItemAt(HotkeyBar bar, int index)
        {
            return Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory().GetItemAt(index, 0) : null;
        }
    }
}
