// Stand-in for the game's characters and what they hold (Character, Humanoid, Player,
// PlayerController, VisEquipment, Attack, Hoverable, Interactable, GameCamera, Demister, Ship):
// written from how the mod calls and patches them. The local player reads the host's input.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Character : MonoBehaviour
{
    public EffectList m_slideEffects = new EffectList();

    protected Rigidbody m_body;
    protected ZNetView m_nview;
    protected Skills m_skills;
    protected GameObject m_visual;
    protected readonly SEMan m_seman = new SEMan();
    private bool m_sliding = false;
    private float m_nextSlideEffect;
    protected bool m_blocking;
    protected bool m_dead;
    protected float m_attackUntil;

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_skills = GetComponent<Skills>();
        Transform v = transform.Find("Visual");
        m_visual = v != null ? v.gameObject : gameObject;
    }

    protected virtual void FixedUpdate()
    {
        UpdateContinousEffects();
        m_seman.Update(Time.fixedDeltaTime);
    }

    // The dust and scrape of sliding, while the character slides.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContinousEffects()
    {
        if (!m_sliding || Time.time < m_nextSlideEffect) return;
        m_nextSlideEffect = Time.time + 0.5f;
        m_slideEffects.Create(transform.position, Quaternion.identity, transform);
    }

    // A push into the air the world gives, such as a wave or a slope.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceJump(Vector3 vel)
    {
        if (m_body != null) m_body.linearVelocity = vel;
    }

    public bool IsDead() { return m_dead; }
    public bool InAttack() { return Time.time < m_attackUntil; }
    public virtual bool IsDrawingBow() { return false; }
    public bool IsBlocking() { return m_blocking && !InAttack(); }
    public Vector3 GetVelocity() { return m_body != null ? m_body.linearVelocity : Vector3.zero; }
    public bool IsOnGround() { return transform.position.y <= VanillaWorld.GroundHeight(transform.position) + 0.05f; }
    /// <summary>
    /// Always false here, so any branch on swimming never runs, while in the game it reports
    /// whether the character is in water.
    /// </summary>
    public bool IsSwimming() { return false; }
    public SEMan GetSEMan() { return m_seman; }
    public GameObject GetVisual() { return m_visual; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    public float GetSkillFactor(Skills.SkillType skill) { return m_skills != null ? m_skills.GetSkillFactor(skill) : 0f; }
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (m_skills != null) m_skills.RaiseSkill(skill, value); }

    /// <summary>The character's health has run out: it is dead from now on.</summary>
    public void OnDeath() { m_dead = true; }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_ammoItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected VisEquipment m_visEquipment;
    protected Vector3 m_lookDir = Vector3.forward;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
        m_lookDir = transform.forward;
    }

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }
    public ItemDrop.ItemData GetAmmoItem() { return m_ammoItem; }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
        {
            if (m_ammoItem != null) m_ammoItem.m_equipped = false;
            m_ammoItem = item;
        }
        else
        {
            if (m_rightItem != null) m_rightItem.m_equipped = false;
            m_rightItem = item;
            if (m_visEquipment != null) m_visEquipment.SetRightItem(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        item.m_equipped = false;
        if (item == m_ammoItem) m_ammoItem = null;
        if (item != m_rightItem) return;
        m_rightItem = null;
        if (m_visEquipment != null) m_visEquipment.SetRightItem("");
    }

    // Puts the hand items away, or takes them out again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HideHandItems()
    {
        if (m_rightItem != null)
        {
            m_hiddenRightItem = m_rightItem;
            UnequipItem(m_rightItem);
            return true;
        }
        if (m_hiddenRightItem != null && m_inventory.ContainsItem(m_hiddenRightItem))
        {
            EquipItem(m_hiddenRightItem);
            m_hiddenRightItem = null;
            return true;
        }
        return false;
    }

    internal Vector3 GetAimDir(Vector3 fromPoint) { return m_lookDir.normalized; }

    /// <summary>Where the character looks, for the host to aim a cast.</summary>
    public void SetLookDir(Vector3 dir) { m_lookDir = dir.normalized; }
}

// The player reads its input before other scripts' Update, so a window a script closes this frame
// still holds back the key that closed it.
[DefaultExecutionOrder(-100)]
public class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public EffectList m_skillLevelupEffects = new EffectList();
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;

    private Vector3 m_moveDir;
    private bool m_run;
    private bool m_drawing;
    private float m_drawTime;
    private Ship m_controlledShip;
    private float m_stamina = 100f;

    public override bool IsDrawingBow() { return m_drawing; }

    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData w = GetCurrentWeapon();
        if (!m_drawing || w == null) return 0f;
        float need = w.m_shared.m_attack.m_drawDurationMin;
        return need > 0f ? Mathf.Clamp01(m_drawTime / need) : 1f;
    }

    public float GetStamina() { return m_stamina; }

    public Ship GetControlledShip() { return m_controlledShip; }

    /// <summary>The player takes the helm of a ship, or lets go of it with null.</summary>
    public void SetControlledShip(Ship ship) { m_controlledShip = ship; }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // What the controller says the player does this frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        m_blocking = blockHold;
        if (jump && IsOnGround() && m_body != null) m_body.linearVelocity = new Vector3(m_body.linearVelocity.x, 6f, m_body.linearVelocity.z);
        if (dodge && IsOnGround() && m_body != null) m_body.linearVelocity += transform.forward * 6f;
        ItemDrop.ItemData w = GetCurrentWeapon();
        if (w != null && w.m_shared.m_attack.m_bowDraw)
        {
            if (attackHold && !InAttack())
            {
                if (!m_drawing && Attack.HaveAmmo(this, w) && Attack.EquipAmmoItem(this, w))
                {
                    m_drawing = true;
                    m_drawTime = 0f;
                }
            }
            else if (m_drawing)
            {
                float pct = GetAttackDrawPercentage();
                m_drawing = false;
                StartAttack(w, pct);
            }
        }
        else if (attack && !InAttack())
        {
            StartAttack(w, 0f);
        }
    }

    private void StartAttack(ItemDrop.ItemData weapon, float drawPct)
    {
        if (weapon == null) return;
        Attack a = weapon.m_shared.m_attack.Clone();
        a.m_character = this;
        a.m_weapon = weapon;
        m_stamina = Mathf.Max(0f, m_stamina - a.GetAttackStamina());
        m_attackUntil = Time.time + 0.6f;
        a.Fire(drawPct);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !Menu.IsVisible() && !InventoryGui.IsVisible();
    }

    private void Update()
    {
        if (this != m_localPlayer || !TakeInput()) return;
        if (ZInput.GetButtonDown("Use")) Interact(FindHover(), false, false);
        if (ZInput.GetButtonDown("Hide")) HideHandItems();
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.fixedDeltaTime;
        if (m_drawing) m_drawTime += dt;
        Vector3 p = transform.position;
        float ground = VanillaWorld.GroundHeight(p);
        Vector3 v = m_body.linearVelocity;
        if (p.y <= ground && v.y <= 0f)
        {
            transform.position = new Vector3(p.x, ground, p.z);
            v.y = 0f;
        }
        else v.y -= 9.81f * dt;
        Vector3 walk = Vector3.ClampMagnitude(m_moveDir, 1f) * (m_run ? m_runSpeed : m_walkSpeed);
        m_body.linearVelocity = new Vector3(walk.x, v.y, walk.z);
    }

    // The nearest thing within reach that shows a hover text.
    public GameObject FindHover()
    {
        GameObject best = null;
        float bestD = 3f;
        foreach (MonoBehaviour m in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
        {
            if (!(m is Hoverable) || m.gameObject == gameObject) continue;
            float d = Vector3.Distance(m.transform.position, transform.position);
            if (d < bestD) { bestD = d; best = m.gameObject; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null) return;
        Interactable i = go.GetComponentInParent<Interactable>();
        if (i != null) i.Interact(this, hold, alt);
    }

    // A station of the recipe's kind within reach, at the level the recipe needs.
    private CraftingStation StationFor(Recipe recipe)
    {
        if (recipe.m_craftingStation == null) return null;
        return FindObjectsByType<CraftingStation>(FindObjectsSortMode.None).FirstOrDefault(s =>
            s.m_name == recipe.m_craftingStation.m_name && s.m_level >= recipe.m_minStationLevel
            && Vector3.Distance(s.transform.position, transform.position) < 5f);
    }

    private bool Pay(Piece.Requirement[] needs)
    {
        if (needs.Any(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount)) return false;
        foreach (Piece.Requirement r in needs) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        return true;
    }

    /// <summary>Makes an open recipe's item at a station nearby, from its resources in the bag.</summary>
    public bool Craft(Recipe recipe)
    {
        CraftingStation station = StationFor(recipe);
        if (!recipe.m_enabled || station == null || !m_inventory.CanAddItem(recipe.m_item.gameObject, recipe.m_amount)
            || !Pay(recipe.m_resources)) return false;
        m_inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        station.m_craftItemDoneEffects.Create(station.transform.position, Quaternion.identity);
        return true;
    }

    /// <summary>Builds a piece from the hammer's table: paid from the bag, an instance of its prefab.</summary>
    public GameObject PlacePiece(GameObject prefab, Vector3 at, Quaternion rot)
    {
        PieceTable table = m_rightItem != null ? m_rightItem.m_shared.m_buildPieces : null;
        if (table == null || !table.m_pieces.Contains(prefab) || !Pay(prefab.GetComponent<Piece>().m_resources)) return null;
        return Instantiate(prefab, at, rot);
    }

    /// <summary>Eats a food: its status effect runs for its time.</summary>
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect);
        inventory.RemoveItem(item, 1);
        return true;
    }

    /// <summary>The character as the game stores it: custom data and the bag.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
    }
}

public class PlayerController : MonoBehaviour
{
    private Player m_character;

    private void Awake() { m_character = GetComponent<Player>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !Menu.IsVisible() && !InventoryGui.IsVisible();
    }

    private void Update()
    {
        if (m_character != Player.m_localPlayer) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move += m_character.transform.forward;
        if (ZInput.GetButton("Backward")) move -= m_character.transform.forward;
        if (ZInput.GetButton("Right")) move += m_character.transform.right;
        if (ZInput.GetButton("Left")) move -= m_character.transform.right;
        m_character.SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"), false, false,
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"), false,
            ZInput.GetButton("Run"), false, false);
    }
}

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Projectile }

    public AttackType m_attackType = AttackType.Horizontal;
    public float m_attackStamina = 10f;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy;
    public float m_projectileAccuracyMin;
    public AnimationCurve m_drawVelocityCurve;
    public float m_launchAngle;
    public float m_attackHeight = 1f;
    public float m_attackRange = 0.5f;
    public float m_attackOffset;
    public GameObject m_attackProjectile;
    public string m_attackOriginJoint = "";
    public bool m_randomVelocity;
    public bool m_useCharacterFacing;
    public bool m_useCharacterFacingYAim;
    [NonSerialized] internal Humanoid m_character;
    [NonSerialized] internal ItemDrop.ItemData m_weapon;

    public Attack Clone() { return (Attack)MemberwiseClone(); }

    public float GetAttackStamina() { return m_attackStamina; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return null;
        ItemDrop.ItemData worn = character.GetAmmoItem();
        if (worn != null && character.GetInventory().ContainsItem(worn) && worn.m_shared.m_ammoType == weapon.m_shared.m_ammoType) return worn;
        return character.GetInventory().GetAllItems().FirstOrDefault(i =>
            i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && i.m_shared.m_ammoType == weapon.m_shared.m_ammoType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        return FindAmmo(character, weapon) != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType)) return true;
        ItemDrop.ItemData ammo = FindAmmo(character, weapon);
        return ammo != null && (character.GetAmmoItem() == ammo || character.EquipItem(ammo));
    }

    // The ammo a throw takes, used up from the bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ammoItem = FindAmmo(m_character, m_weapon);
        if (ammoItem == null) return false;
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        return true;
    }

    // A projectile attack throws from the joint in the hand, along the character's aim, at a speed the
    // draw sets.
    internal void Fire(float drawPct)
    {
        if (m_attackProjectile == null || !UseAmmo(out ItemDrop.ItemData ammo)) return;
        GameObject proj = m_attackProjectile;
        float vel = m_projectileVel, velMin = m_projectileVelMin;
        AnimationCurve curve = m_drawVelocityCurve;
        Attack ammoAttack = ammo != null ? ammo.m_shared.m_attack : null;
        if (ammoAttack != null && ammoAttack.m_attackProjectile != null)
        {
            proj = ammoAttack.m_attackProjectile;
            vel += ammoAttack.m_projectileVel;
            velMin += ammoAttack.m_projectileVelMin;
            curve = ammoAttack.m_drawVelocityCurve;
        }
        Transform t = m_character.transform;
        Transform origin = string.IsNullOrEmpty(m_attackOriginJoint) || m_character.GetVisual() == null ? null
            : Utils.FindChild(m_character.GetVisual().transform, m_attackOriginJoint, Utils.IterativeSearchType.DepthFirst);
        Vector3 pos = (origin != null ? origin.position : t.position) + t.up * m_attackHeight + t.forward * m_attackRange + t.right * m_attackOffset;
        Vector3 dir = m_character.GetAimDir(pos);
        if (m_useCharacterFacing)
        {
            Vector3 local = Vector3.forward;
            if (m_useCharacterFacingYAim) local.y = dir.y;
            dir = t.TransformDirection(local);
        }
        if (m_launchAngle != 0f) dir = Quaternion.AngleAxis(m_launchAngle, Vector3.Cross(Vector3.up, dir)) * dir;
        float speed = m_bowDraw ? Mathf.Lerp(velMin, vel, curve != null ? curve.Evaluate(drawPct) : drawPct) : vel;
        if (m_randomVelocity) speed = UnityEngine.Random.Range(velMin, speed);
        float spread = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, drawPct);
        if (spread > 0f) dir = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f) * dir;
        GameObject go = UnityEngine.Object.Instantiate(proj, pos, Quaternion.LookRotation(dir));
        go.GetComponent<Projectile>().Setup(m_character, dir * speed, -1f, null, m_weapon, ammo);
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    private string m_rightItem = "";
    private int m_currentRightItemHash;
    private GameObject m_rightItemInstance;

    public void SetRightItem(string name) { m_rightItem = name ?? ""; }

    private void LateUpdate() { SetRightHandEquipped(m_rightItem.Length > 0 ? m_rightItem.GetStableHashCode() : 0); }

    // The model of the item in the right hand; true when it changed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash) return false;
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = null;
        m_currentRightItemHash = hash;
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(m_rightItem) : null;
        Transform attach = prefab != null ? prefab.transform.Find("attach") : null;
        if (attach != null)
        {
            m_rightItemInstance = Instantiate(attach.gameObject, m_rightHand != null ? m_rightHand : transform, false);
            m_rightItemInstance.SetActive(true);
        }
        return true;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 10f;
    private float m_shakeIntensity;

    private void Awake() { instance = this; }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * 2f, m_minDistance, m_maxDistance);
        GetCameraPosition(Time.deltaTime, out Vector3 pos, out Quaternion rot);
        transform.position = pos;
        transform.rotation = rot;
        m_shakeIntensity = Mathf.MoveTowards(m_shakeIntensity, 0f, Time.deltaTime * 3f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Hide();
    }

    // Behind and above the local player, looking past them; a shake jitters it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            pos = transform.position;
            rot = transform.rotation;
            return;
        }
        Vector3 eye = p.transform.position + Vector3.up * 1.8f;
        pos = eye - p.transform.forward * m_distance + Vector3.up * 0.6f;
        rot = Quaternion.LookRotation(eye + p.transform.forward * 3f - pos);
        if (m_shakeIntensity > 0f) pos += (Vector3)(UnityEngine.Random.insideUnitCircle * 0.02f * m_shakeIntensity);
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        if (Vector3.Distance(point, transform.position) > range) return;
        m_shakeIntensity = Mathf.Max(m_shakeIntensity, strength);
    }
}

public class Demister : MonoBehaviour
{
    public ParticleSystemForceField m_forceField;

    private void Awake() { if (m_forceField == null) m_forceField = GetComponent<ParticleSystemForceField>(); }
}

public class Ship : MonoBehaviour
{
    public float m_sailForceFactor = 1f;
    private Rigidbody m_body;

    private void Awake() { m_body = GetComponent<Rigidbody>(); }

    // The wind in a full sail pushes the ship along its heading.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetSailForce(float sailSize, float dt)
    {
        return transform.forward * (sailSize * m_sailForceFactor);
    }

    private void FixedUpdate()
    {
        if (m_body != null) m_body.AddForce(GetSailForce(1f, Time.fixedDeltaTime), ForceMode.Acceleration);
    }
}
