// Stand-in for the game's items, inventories, recipes, pieces, effects, skills and status effects
// (ItemDrop, Inventory, ObjectDB, Recipe, Piece, CraftingStation, EffectList, Skills, SEMan,
// StatusEffect, SE_Stats, HitData): written from how the mod calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Keeps simple in-memory models of items, grid inventories, recipes, pieces, effects, skills and
/// status effects. An inventory is a flat list of item copies placed by grid position. It is saved
/// to and loaded from a ZPackage by drop-prefab name, which ObjectDB turns back into a prefab
/// through a stable name hash. SEMan ages its effects by the time passed to Update and drops the
/// ones that are done.
/// </summary>
[Serializable]
public struct Vector2i
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // A live copy of a prefab drops as the prefab it came from.
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(name));
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, Bow, Ammo, TwoHandedWeapon, Tool, Fish
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;
        public Vector2i m_gridPos;
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var c = (ItemData)MemberwiseClone();
            c.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return c;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)] : null;
        }

        public bool IsEquipable()
        {
            return m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
                || m_shared.m_itemType == ItemType.Bow || m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.Ammo;
        }

        // What the game shows when the pointer rests on an item.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showDurability = true)
        {
            // Only the description, weight and durability are written here, and qualityLevel,
            // crafting, worldLevel and stackOverride are ignored; the game's tooltip also lists
            // quality and per-type stats such as damage and armor.
            var text = Localization.instance.Localize(item.m_shared.m_description);
            text += "\nWeight: " + item.m_shared.m_weight.ToString("0.0");
            if (showDurability && item.m_shared.m_maxDurability > 0f && item.m_shared.m_useDurability)
                text += "\nDurability: " + Mathf.RoundToInt(item.m_durability) + "/" + Mathf.RoundToInt(item.m_shared.m_maxDurability);
            return text;
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public int m_value;
            public int m_maxQuality = 1;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public Attack m_attack = new Attack();
            public string m_ammoType = "";
            public PieceTable m_buildPieces;
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime;
            public StatusEffect m_consumeStatusEffect;
        }
    }
}

public class Inventory
{
    private readonly int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // The name and background sprite are dropped here, while the game's inventory keeps its
        // name.
        m_width = w;
        m_height = h;
    }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    public int CountItems(string name) { return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }

    private void Changed() { m_onChanged?.Invoke(); }

    private Vector2i? EmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        return a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;
    }

    // Room for this many: free space on stacks of the same item plus empty slots.
    private int Room(ItemDrop.ItemData like)
    {
        int room = m_inventory.Where(i => Stacks(i, like)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        int free = m_width * m_height - m_inventory.Count;
        return room + free * Math.Max(1, like.m_shared.m_maxStackSize);
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        return drop != null && Room(drop.m_itemData) >= (stack < 0 ? drop.m_itemData.m_stack : stack);
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null || Room(drop.m_itemData) < amount) return false;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.m_shared.m_maxDurability;
        return AddItem(item);
    }

    // Tops up stacks of the same item first, then fills empty slots.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (Room(item) < item.m_stack) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => Stacks(i, item)).ToList())
        {
            int n = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += n;
            left -= n;
        }
        while (left > 0)
        {
            Vector2i slot = EmptySlot().Value;
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            part.m_gridPos = slot;
            m_inventory.Add(part);
            left -= part.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (!Stacks(at, item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = amount;
            part.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData i in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int n = Math.Min(amount, i.m_stack);
            RemoveItem(i, n);
            amount -= n;
            if (amount <= 0) break;
        }
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (AddItem(item)) fromInventory.RemoveItem(item);
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (!AddItem(item, amount, x, y)) return false;
        fromInventory.RemoveItem(item, amount);
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack);
            pkg.Write(i.m_durability);
            pkg.Write(i.m_gridPos.x);
            pkg.Write(i.m_gridPos.y);
            pkg.Write(i.m_quality);
            pkg.Write(i.m_customData.Count);
            foreach (var kv in i.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    public void Load(ZPackage pkg)
    {
        var items = new List<ItemDrop.ItemData>();
        int n = pkg.ReadInt();
        for (int k = 0; k < n; k++)
        {
            string prefab = pkg.ReadString();
            GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (p == null) throw new InvalidOperationException("No item prefab '" + prefab + "'");
            ItemDrop.ItemData i = p.GetComponent<ItemDrop>().m_itemData.Clone();
            i.m_dropPrefab = p;
            i.m_stack = pkg.ReadInt();
            i.m_durability = pkg.ReadSingle();
            i.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            i.m_quality = pkg.ReadInt();
            int c = pkg.ReadInt();
            for (int j = 0; j < c; j++) i.m_customData[pkg.ReadString()] = pkg.ReadString();
            items.Add(i);
        }
        m_inventory.Clear();
        m_inventory.AddRange(items);
        Changed();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    // The world's database is filled from the one the game started with.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject g in m_items)
            if (g != null) m_itemByHash[g.name.GetStableHashCode()] = g;
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_itemByHash.TryGetValue(name.GetStableHashCode(), out GameObject g) ? g : null;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_groundOnly;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public int m_level = 1;
    public EffectList m_craftItemDoneEffects = new EffectList();
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public float m_dropChance = 1f;

    public bool IsEmpty() { return m_drops.Count == 0; }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects() { return m_effectPrefabs.Any(e => e.m_enabled && e.m_prefab != null); }

    // Each effect is a short-lived copy of its prefab; its sounds play as it wakes.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID sourceID = default)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null) continue;
            // The variant and sourceID are ignored and every copy is destroyed after five seconds,
            // whereas the game skips effects whose variant does not match.
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale *= scale;
            UnityEngine.Object.Destroy(go, 5f);
            made.Add(go);
        }
        return made.ToArray();
    }

    public static implicit operator bool(EffectList e) { return e != null; }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Pickaxes = 12, WoodCutting = 13, Fishing = 104
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    private readonly Dictionary<SkillType, float> m_progress = new Dictionary<SkillType, float>();

    public void ResetSkills()
    {
        m_levels.Clear();
        m_progress.Clear();
    }

    public float GetSkillLevel(SkillType skill) { return m_levels.TryGetValue(skill, out float l) ? l : 0f; }

    public float GetSkillFactor(SkillType skill) { return Mathf.Clamp01(GetSkillLevel(skill) / 100f); }

    // Ten units of practice make a level.
    public void RaiseSkill(SkillType skill, float factor = 1f)
    {
        // Each level takes a flat ten units here, while the game's requirement grows with the
        // level and the gain is scaled by the skill's own increase step.
        float p = (m_progress.TryGetValue(skill, out float v) ? v : 0f) + factor;
        while (p >= 10f && GetSkillLevel(skill) < 100f)
        {
            p -= 10f;
            m_levels[skill] = GetSkillLevel(skill) + 1f;
        }
        m_progress[skill] = p;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    [NonSerialized] public float m_time;

    public int NameHash() { return name.GetStableHashCode(); }

    public bool IsDone() { return m_ttl > 0f && m_time > m_ttl; }
}

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;
    public float m_healthRegenMultiplier = 1f;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public Skills.SkillType m_raiseSkill;
    public float m_raiseSkillModifier;
    public float m_swimStaminaUseModifier;
    public float m_swimSpeedModifier;
    public float m_fallDamageModifier;
    public Vector3 m_jumpModifier;
}

public class SEMan
{
    private readonly List<StatusEffect> m_effects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect effect)
    {
        StatusEffect have = m_effects.FirstOrDefault(e => e.NameHash() == effect.NameHash());
        if (have != null) { have.m_time = 0f; return have; }
        StatusEffect copy = UnityEngine.Object.Instantiate(effect);
        copy.name = effect.name;
        copy.m_time = 0f;
        m_effects.Add(copy);
        return copy;
    }

    public bool HaveStatusEffect(int nameHash) { return m_effects.Any(e => e.NameHash() == nameHash); }

    public List<StatusEffect> GetStatusEffects() { return m_effects; }

    internal void Update(float dt)
    {
        foreach (StatusEffect e in m_effects) e.m_time += dt;
        m_effects.RemoveAll(e => e.IsDone());
    }
}

public class HitData
{
    public enum DamageType { Blunt, Fire, Frost, Poison }
    public enum DamageModifier { Normal, Resistant }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}
