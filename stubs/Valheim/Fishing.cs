// Stand-in for the game's own plain fishing (Projectile, FishingFloat, Fish, LineConnect,
// WaterVolume): written from how the mod calls and patches it. The drawn rod throws a projectile
// that lands on the water as a float; fish in range that take its bait nibble it; blocking soon
// after a nibble hooks the fish; reeling brings the float or the fish in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public float m_gravity = 5f;
    public float m_drag;
    public float m_rayRadius;
    public bool m_canHitWater = true;
    public float m_ttl = 10f;
    public bool m_spawnOnTtl;
    public GameObject m_spawnOnHit;

    private static int s_rayMaskSolids;
    private Character m_owner;
    private Vector3 m_vel;
    private float m_hitNoise;
    private HitData m_hitData;
    private ItemDrop.ItemData m_spawnItem;
    private ItemDrop.ItemData m_ammo;
    private bool m_didSetup;
    private bool m_first;
    private Vector3 m_prev;
    private readonly RaycastHit[] m_hits = new RaycastHit[32];

    private void Awake()
    {
        if (s_rayMaskSolids == 0)
            s_rayMaskSolids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain",
                "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitNoise = hitNoise;
        m_hitData = hitData;
        m_spawnItem = item;
        m_ammo = ammo;
        m_didSetup = true;
        m_first = true;
        // The first sweep runs level from the thrower's centre to where the throw starts.
        m_prev = owner != null ? owner.GetCenterPoint() : transform.position;
        m_prev.y = transform.position.y;
    }

    private void FixedUpdate()
    {
        if (!m_didSetup) return;
        float dt = Time.fixedDeltaTime;
        Vector3 prev = m_first ? m_prev : transform.position;
        Vector3 pos = transform.position;
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel += -m_vel.normalized * (m_vel.sqrMagnitude * m_drag * dt);
        pos += m_vel * dt;
        if (m_canHitWater && pos.y < Floating.GetLiquidLevel(pos, 1f, LiquidType.All))
        {
            Land(pos);
            return;
        }
        Vector3 moved = pos - prev;
        float d = moved.magnitude;
        if (d > 0.0001f)
        {
            Vector3 from = m_first ? prev : prev - moved * 0.5f;
            int n = m_rayRadius == 0f
                ? Physics.RaycastNonAlloc(from, moved / d, m_hits, d * 1.5f, s_rayMaskSolids)
                : Physics.SphereCastNonAlloc(from, m_rayRadius, moved / d, m_hits, d, s_rayMaskSolids);
            float best = float.MaxValue;
            Vector3? at = null;
            for (int i = 0; i < n; i++)
            {
                Collider c = m_hits[i].collider;
                if (c == null || c.isTrigger || (m_owner != null && c.transform.IsChildOf(m_owner.transform))) continue;
                if (m_hits[i].distance >= best) continue;
                best = m_hits[i].distance;
                at = best == 0f ? from : m_hits[i].point;
            }
            if (at.HasValue)
            {
                Land(at.Value);
                return;
            }
        }
        m_first = false;
        transform.position = pos;
        if (m_ttl > 0f)
        {
            m_ttl -= dt;
            if (m_ttl <= 0f)
            {
                if (m_spawnOnTtl) Land(pos);
                else Destroy(gameObject);
            }
        }
    }

    // Where the throw ends, what it carries is born: for a rod, the float.
    private void Land(Vector3 at)
    {
        m_didSetup = false;
        if (m_spawnOnHit != null)
        {
            GameObject go = Instantiate(m_spawnOnHit, at, Quaternion.identity);
            FishingFloat ff = go.GetComponent<FishingFloat>();
            if (ff != null) ff.Setup(m_owner, m_vel, m_hitNoise, m_hitData, m_spawnItem, m_ammo);
        }
        Destroy(gameObject);
    }
}

public class FishingFloat : MonoBehaviour
{
    private static readonly List<FishingFloat> s_all = new List<FishingFloat>();

    public float m_maxDistance = 30f;
    public float m_moveForce = 10f;
    public float m_pullLineSpeed = 2f;
    public float m_pullLineSpeedMaxSkill = 4f;
    public float m_range = 10f;
    public float m_catchDistance = 2.5f;
    public float m_fishingSkillImproveHookedMultiplier = 2f;
    public float m_maxLineSlack = 0.3f;
    public EffectList m_nibbleEffect = new EffectList();
    public EffectList m_lineBreakEffect = new EffectList();

    private ZNetView m_nview;
    private Rigidbody m_body;
    private LineConnect m_rodLine;
    private Character m_owner;
    private Fish m_catch;
    private Fish m_nibbler;
    private float m_nibbleTime;
    private float m_lineLength;
    private float m_lineStress;
    private bool m_baitDone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_rodLine = GetComponentInChildren<LineConnect>();
        s_all.Add(this);
    }

    private void OnDestroy() { s_all.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_nview.GetZDO().Set(ZDOVars.s_bait, ammo != null && ammo.m_dropPrefab != null ? ammo.m_dropPrefab.name : "");
        Transform top = owner != null ? GetRodTop(owner) : null;
        m_lineLength = top != null ? Vector3.Distance(top.position, transform.position) : 0f;
        if (m_rodLine != null) m_rodLine.m_peer = top;
    }

    public Character GetOwner() { return m_owner; }

    public Fish GetCatch() { return m_catch; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCatch(Fish fish) { m_catch = fish; }

    private string GetBait() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_bait, "") : ""; }

    // The rod's tip on the model in the owner's hand.
    private Transform GetRodTop(Character owner)
    {
        VisEquipment ve = owner.GetComponent<VisEquipment>();
        GameObject rod = ve != null ? (GameObject)typeof(VisEquipment).GetField("m_rightItemInstance",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(ve) : null;
        return rod != null ? Utils.FindChild(rod.transform, "_RodTop") : null;
    }

    public static FishingFloat FindFloat(Character owner) { return s_all.FirstOrDefault(f => f != null && f.m_owner == owner); }

    public void Message(string msg, bool prioritized)
    {
        if (m_owner != null) m_owner.Message(MessageHud.MessageType.Center, msg);
    }

    // The bait taken for the cast goes back to the bag when the line comes back empty.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReturnBait()
    {
        if (m_baitDone) return;
        m_baitDone = true;
        string bait = GetBait();
        GameObject prefab = bait.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(bait) : null;
        if (prefab != null && m_owner is Humanoid h) h.GetInventory().AddItem(prefab, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Nibble(long sender, ZDOID fishID, bool correctBait)
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(fishID) : null;
        Fish fish = go != null ? go.GetComponent<Fish>() : null;
        if (fish == null || !correctBait || m_catch != null) return;
        m_nibbler = fish;
        m_nibbleTime = Time.time;
        m_nibbleEffect.Create(transform.position, Quaternion.identity, transform);
    }

    // Blocking within half a second of a nibble sets the hook; later, the fish is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void TryToHook()
    {
        Fish fish = m_nibbler;
        m_nibbler = null;
        if (fish == null || m_catch != null) return;
        if (Time.time - m_nibbleTime >= 0.5f)
        {
            Message("$msg_fishing_missed", true);
            return;
        }
        SetCatch(fish);
        fish.OnHooked(this);
        m_baitDone = true;
        m_owner.RaiseSkill(Skills.SkillType.Fishing, m_fishingSkillImproveHookedMultiplier);
        Message("$msg_fishing_hooked", true);
    }

    // The catch goes into the owner's bag; what it says is shown to them.
    private static string Catch(Fish fish, Character owner)
    {
        fish.OnHooked(null);
        ItemDrop drop = fish.GetComponent<ItemDrop>();
        if (owner is Humanoid h && drop != null)
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            if (h.GetInventory().AddItem(item)) Destroy(fish.gameObject);
        }
        owner.RaiseSkill(Skills.SkillType.Fishing, 1f);
        return "$msg_fishing_catched " + fish.GetHoverName();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float dt = Time.fixedDeltaTime;
        Transform top = m_owner != null ? GetRodTop(m_owner) : null;
        if (m_owner == null || top == null || m_owner.IsDead())
        {
            m_nview.Destroy();
            return;
        }
        Fish fish = GetCatch();
        if (m_owner.InAttack() || m_owner.IsDrawingBow())
        {
            ReturnBait();
            if (fish != null) fish.OnHooked(null);
            m_nview.Destroy();
            return;
        }
        float pull = Mathf.Lerp(m_pullLineSpeed, m_pullLineSpeedMaxSkill, m_owner.GetSkillFactor(Skills.SkillType.Fishing));
        bool reeling = m_owner.IsBlocking();
        if (reeling && m_nibbler != null) TryToHook();
        if (m_nibbler != null && Time.time - m_nibbleTime > 3f) m_nibbler = null;
        fish = GetCatch();
        Vector3 home = m_owner.transform.position;
        if (fish != null)
        {
            // The game's own fight: the line draws the fish in while the player reels, and a fish
            // that surges against a reeling line strains it until it breaks.
            Rigidbody fb = fish.GetComponent<Rigidbody>();
            bool surging = fish.IsEscaping();
            m_lineStress = surging && reeling ? m_lineStress + dt : Mathf.Max(0f, m_lineStress - dt);
            if (reeling && !surging) Utils.Pull(fb, new Vector3(home.x, fish.transform.position.y, home.z), 1f, pull, 1f, 1f, true);
            Utils.Pull(m_body, fish.transform.position, 0.2f, m_moveForce, 1f, 0.3f);
            m_lineLength = Vector3.Distance(top.position, transform.position);
            if (m_lineStress > 4f || m_lineLength > m_maxDistance)
            {
                Message("$msg_fishing_linebroke", true);
                m_lineBreakEffect.Create(transform.position, Quaternion.identity);
                fish.OnHooked(null);
                m_nview.Destroy();
                return;
            }
            Vector3 f = fish.transform.position;
            if (new Vector2(f.x - home.x, f.z - home.z).magnitude < m_catchDistance)
            {
                Message(Catch(fish, m_owner), true);
                SetCatch(null);
                m_nview.Destroy();
            }
            return;
        }
        // An empty line: the float rides the water and reeling draws it in.
        Vector3 p = transform.position;
        Vector3 flat = new Vector3(home.x - p.x, 0f, home.z - p.z);
        if (flat.magnitude < 1.5f)
        {
            ReturnBait();
            m_nview.Destroy();
            return;
        }
        if (reeling) p += flat.normalized * Mathf.Min(pull * dt, flat.magnitude);
        p.y = Mathf.Max(VanillaWorld.GroundHeight(p), Floating.GetLiquidLevel(p));
        m_body.linearVelocity = Vector3.zero;
        transform.position = p;
        m_lineLength = Vector3.Distance(top.position, p);
        if (m_rodLine != null) m_rodLine.SetSlack(reeling ? 0f : m_maxLineSlack);
    }

    internal static IEnumerable<FishingFloat> All() { return s_all.Where(f => f != null); }

    internal bool Waiting() { return m_catch == null && m_nibbler == null && m_owner != null; }
}

public class Fish : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance = 1f;
    }

    public string m_name = "Fish";
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public float m_minDepth = 0.5f;
    public float m_maxDepth = 6f;
    public float m_speed = 2f;
    public float m_hookForce = 5f;
    public float m_staminaUse = 1f;
    public float m_escapeStaminaUse = 2f;
    public float m_escapeMin = 1.5f;
    public float m_escapeMax = 3f;
    public float m_escapeMaxPerLevel = 0.5f;
    public float m_escapeWaitMin = 3f;
    public float m_escapeWaitMax = 6f;
    public float m_baseHookChance = 0.1f;
    public float m_wpDurationMin = 1f;
    public float m_wpDurationMax = 2f;
    public float m_swimRange = 12f;
    public DropTable m_extraDrops = new DropTable();
    public EffectList m_jumpEffects = new EffectList();

    private static float s_time;
    private static float s_stepped = -1f;
    private Rigidbody m_body;
    private ZNetView m_nview;
    private FishingFloat m_hookedTo;
    private float m_nextEscape;
    private float m_escapeTime;
    private Vector3 m_home;
    private Vector3 m_waypoint;
    private float m_waypointUntil;
    private FishingFloat m_heading;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_nview = GetComponent<ZNetView>();
        m_home = m_waypoint = transform.position;
    }

    private void FixedUpdate() { CustomFixedUpdate(Time.fixedDeltaTime); }

    public string GetHoverName() { return m_name; }
    public string GetHoverText() { return m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup"; }
    public bool Interact(Humanoid user, bool hold, bool alt) { return !hold && Pickup(user); }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

    // A fish in the hand goes into the bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(Humanoid character)
    {
        ItemDrop drop = GetComponent<ItemDrop>();
        if (drop == null || !character.GetInventory().AddItem(drop.m_itemData.Clone())) return false;
        Destroy(gameObject);
        return true;
    }

    // Whether the fish takes the float's bait, at that bait's chance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestBate(FishingFloat ff)
    {
        string bait = (string)typeof(FishingFloat).GetMethod("GetBait", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ff, null);
        foreach (BaitSetting b in m_baits)
            if (b.m_bait != null && b.m_bait.name == bait) return UnityEngine.Random.value < b.m_chance;
        return false;
    }

    internal void OnHooked(FishingFloat ff)
    {
        m_hookedTo = ff;
        m_heading = null;
        m_escapeTime = 0f;
        m_nextEscape = s_time + UnityEngine.Random.Range(m_escapeWaitMin, m_escapeWaitMax) * 0.5f;
    }

    internal bool IsEscaping() { return m_hookedTo != null && s_time < m_escapeTime; }

    private float GetPointDepth(Vector3 p) { return Floating.GetLiquidLevel(p) - VanillaWorld.GroundHeight(p); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (s_stepped != Time.fixedTime)
        {
            s_stepped = Time.fixedTime;
            s_time += fixedDeltaTime;
        }
        if (m_nview == null || !m_nview.IsValid() || m_body.isKinematic) return;
        if (m_hookedTo != null)
        {
            // A hooked fish surges from m_nextEscape for a while, then rests before the next.
            if (!IsEscaping() && s_time >= m_nextEscape)
            {
                int level = GetComponent<ItemDrop>()?.m_itemData.m_quality ?? 1;
                m_escapeTime = s_time + UnityEngine.Random.Range(m_escapeMin, m_escapeMax + m_escapeMaxPerLevel * (level - 1));
                m_nextEscape = m_escapeTime + UnityEngine.Random.Range(m_escapeWaitMin, m_escapeWaitMax);
            }
            m_nview.GetZDO().Set(ZDOVars.s_escape, IsEscaping() ? 1 : 0);
            Character owner = m_hookedTo != null ? m_hookedTo.GetOwner() : null;
            if (IsEscaping() && owner != null)
            {
                Vector3 away = transform.position - owner.transform.position;
                away.y = 0f;
                Swim(transform.position + away.normalized * 3f, m_speed);
            }
            return;
        }
        if (m_heading != null && !m_heading.Waiting()) m_heading = null;
        if (Time.time >= m_waypointUntil) NewWaypoint();
        if (m_heading != null)
        {
            Vector3 f = m_heading.transform.position;
            if (new Vector2(f.x - transform.position.x, f.z - transform.position.z).magnitude < 0.6f)
            {
                m_heading.RPC_Nibble(0L, m_nview.GetZDO().m_uid, TestBate(m_heading));
                m_heading = null;
                m_waypointUntil = Time.time + UnityEngine.Random.Range(m_wpDurationMin, m_wpDurationMax);
            }
            else m_waypoint = f;
        }
        Swim(m_waypoint, m_speed);
    }

    // At each new waypoint a fish near a waiting float may head for it; else it swims about its home.
    private void NewWaypoint()
    {
        m_waypointUntil = Time.time + UnityEngine.Random.Range(m_wpDurationMin, m_wpDurationMax);
        FishingFloat near = FishingFloat.All().Where(f => f.Waiting() && Vector3.Distance(f.transform.position, transform.position) <= f.m_range)
            .OrderBy(f => Vector3.Distance(f.transform.position, transform.position)).FirstOrDefault();
        if (near != null && UnityEngine.Random.value < m_baseHookChance)
        {
            m_heading = near;
            m_waypoint = near.transform.position;
            return;
        }
        Vector2 r = UnityEngine.Random.insideUnitCircle * m_swimRange * 0.3f;
        Vector3 w = m_home + new Vector3(r.x, 0f, r.y);
        if (GetPointDepth(w) > m_minDepth) m_waypoint = w;
    }

    // Toward a point, kept between the fish's depths below the surface and off the floor.
    private void Swim(Vector3 to, float speed)
    {
        Vector3 p = transform.position;
        Vector3 d = to - p;
        d.y = 0f;
        Vector3 v = d.magnitude > 0.2f ? d.normalized * speed : Vector3.zero;
        float surface = Floating.GetLiquidLevel(p), floor = VanillaWorld.GroundHeight(p);
        float want = Mathf.Clamp(surface - Mathf.Min(m_minDepth + 0.5f, m_maxDepth), floor + 0.2f, surface - 0.2f);
        v.y = Mathf.Clamp((want - p.y) * 2f, -1f, 1f);
        m_body.linearVelocity = v;
    }
}

public class LineConnect : MonoBehaviour
{
    public Transform m_peer;
    private LineRenderer m_lineRenderer;
    private float m_slack;

    private void Awake() { m_lineRenderer = GetComponent<LineRenderer>(); }

    public void SetSlack(float slack) { m_slack = slack; }

    // The line hangs from the peer (the rod's tip) to here, sagging by the slack.
    private void LateUpdate()
    {
        if (m_lineRenderer == null || m_peer == null) return;
        const int n = 8;
        m_lineRenderer.positionCount = n;
        Vector3 a = m_peer.position, b = transform.position;
        for (int i = 0; i < n; i++)
        {
            float t = i / (n - 1f);
            m_lineRenderer.SetPosition(i, Vector3.Lerp(a, b, t) + Vector3.down * (Mathf.Sin(t * Mathf.PI) * m_slack));
        }
    }
}

/// <summary>
/// An empty class in this stub, unlike the game's WaterVolume, which holds the water surface and
/// works out its level and waves.
/// </summary>
public class WaterVolume : MonoBehaviour { }
