// Stand-in for the game's world: the vanilla prefabs the mod looks up by name, built in code from
// the small tables below, and a stretch of shore: flat land for z <= 0 and a sea floor that falls
// away beyond it under water at a fixed level. Not the game's: what the game provides, in its
// plainest form, so the mod has a world to run in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using ItemType = ItemDrop.ItemData.ItemType;

public static class VanillaWorld
{
    public const float WaterLevel = 30f;
    public const float LandHeight = 30.5f;

    // Materials and ingredients: plain stackable items.
    private static readonly string[] Materials =
    {
        "Wood", "Resin", "LeatherScraps", "DeerHide", "Bronze", "Iron", "Silver", "BlackMetal", "Eitr",
        "LinenThread", "Chain", "FineWood", "BronzeNails", "Entrails", "WolfHairBundle", "JuteBlue", "Guck",
        "FreezeGland", "Tar", "Sap", "ElderBark", "WolfPelt", "LoxPelt", "YggdrasilWood", "BoneFragments",
        "WitheredBone", "Obsidian", "Needle", "Mandible", "Raspberry", "Honey", "Mushroom", "Carrot", "Turnip",
        "Thistle", "BarleyFlour", "Cloudberry", "Chitin", "MushroomMagecap", "MushroomJotunPuffs", "Vineberry",
        "Fiddleheadfern", "Dandelion", "SerpentMeat", "RoyalJelly"
    };

    // Cooked foods: health, stamina, seconds.
    private static readonly (string name, float health, float stamina, float seconds)[] Foods =
    {
        ("FishCooked", 45, 15, 1200), ("CarrotSoup", 15, 45, 1500), ("TurnipStew", 18, 55, 1600),
        ("OnionSoup", 30, 30, 1800), ("FishWraps", 70, 35, 1800), ("SerpentStew", 80, 26, 1800),
        ("FishAndBread", 70, 45, 1800), ("FierySvinstew", 95, 25, 1800), ("MisthareSupreme", 85, 85, 1800)
    };

    private static readonly string[] Baits =
    {
        "FishingBait", "FishingBaitForest", "FishingBaitSwamp", "FishingBaitCave", "FishingBaitPlains",
        "FishingBaitOcean", "FishingBaitMistlands", "FishingBaitAshlands", "FishingBaitDeepNorth"
    };

    // Each fish, its word, the bait it takes and that bait's chance.
    private static readonly (string name, string word, string bait, float chance)[] Fishes =
    {
        ("Fish1", "Perch", "FishingBait", 0.7f), ("Fish2", "Pike", "FishingBait", 0.5f),
        ("Fish5", "Trollfish", "FishingBaitForest", 0.5f), ("Fish6", "Giant herring", "FishingBaitSwamp", 0.5f),
        ("Fish4_cave", "Tetra", "FishingBaitCave", 0.5f), ("Fish7", "Grouper", "FishingBaitPlains", 0.5f),
        ("Fish3", "Tuna", "FishingBaitOcean", 0.5f), ("Fish8", "Coral cod", "FishingBaitOcean", 0.5f),
        ("Fish9", "Anglerfish", "FishingBaitMistlands", 0.5f), ("Fish12", "Pufferfish", "FishingBaitMistlands", 0.5f),
        ("Fish11", "Magmafish", "FishingBaitAshlands", 0.5f), ("Fish10", "Northern salmon", "FishingBaitDeepNorth", 0.5f)
    };

    // Tools swung by hand: the skill each trains.
    private static readonly (string name, Skills.SkillType skill)[] Tools =
    {
        ("PickaxeAntler", Skills.SkillType.Pickaxes), ("AxeStone", Skills.SkillType.WoodCutting), ("SwordBronze", Skills.SkillType.Swords)
    };

    private static readonly string[] Stations = { "piece_workbench", "forge", "blackforge", "piece_cauldron" };

    private static readonly (string key, string word)[] Words =
    {
        ("msg_fishing_linebroke", "The line broke"), ("msg_fishing_lost", "The fish got away"),
        ("msg_fishing_hooked", "Hooked!"), ("msg_fishing_missed", "Missed it"), ("msg_fishing_catched", "Caught:"),
        ("KEY_Use", "E"), ("KEY_Hide", "R"), ("inventory_pickup", "Pick up")
    };

    // The rod's model: boxes along its length (centre, size). Their triangles, twelve a box in this
    // order, are what src/rod_parts.txt and src/rod_handle.txt map.
    internal static readonly (Vector3 at, Vector3 size)[] RodBoxes =
    {
        (new Vector3(0f, 0.02f, 0f), new Vector3(0.05f, 0.04f, 0.05f)),     // butt cap
        (new Vector3(0f, 0.2f, 0f), new Vector3(0.045f, 0.32f, 0.045f)),    // handle
        (new Vector3(0.05f, 0.42f, 0f), new Vector3(0.07f, 0.08f, 0.04f)),  // reel
        (new Vector3(0f, 0.85f, 0f), new Vector3(0.03f, 0.9f, 0.03f)),      // lower shaft
        (new Vector3(0f, 1.65f, 0f), new Vector3(0.02f, 0.7f, 0.02f)),      // upper shaft
        (new Vector3(0.02f, 0.9f, 0f), new Vector3(0.01f, 0.02f, 0.02f)),   // line guide
        (new Vector3(0.015f, 1.5f, 0f), new Vector3(0.01f, 0.02f, 0.02f)),  // line guide
        (new Vector3(0f, 2.03f, 0.01f), new Vector3(0.01f, 0.05f, 0.03f)),  // hook
    };

    public static GameObject Prefabs { get; private set; }
    public static ZNetScene Scene { get; private set; }
    public static ObjectDB DB { get; private set; }
    public static GameObject Main { get; private set; }

    private static Sprite s_blank;
    private static AudioMixerGroup s_sfx;

    public static float GroundHeight(Vector3 p) { return p.z <= 0f ? LandHeight : WaterLevel - Mathf.Clamp(p.z * 0.5f, 0.5f, 8f); }

    private static string Word(string prefab) { return Regex.Replace(prefab, "(?<=[a-z])(?=[A-Z])", " "); }

    /// <summary>Makes every prefab, the shore, the water and the game's screens; nothing wakes yet.</summary>
    public static void Build()
    {
        if (Prefabs != null) return;
        Prefabs = new GameObject("Prefabs");
        Prefabs.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(Prefabs);
        new Font("AveriaSerifLibre-Bold");
        s_sfx = new AudioMixerGroup("Sfx");
        var blank = new Texture2D(16, 16);
        blank.SetPixels(Enumerable.Repeat(new Color(0.5f, 0.5f, 0.5f, 1f), 256).ToArray());
        blank.Apply();
        s_blank = Sprite.Create(blank, new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));
        foreach (var (key, word) in Words) Localization.instance.AddWord(key, word);

        var prefabs = new List<GameObject>();
        var items = new List<GameObject>();
        // Every material gets a stack of 50 and a weight of 0.5 here, while the game gives each
        // item its own values; wood, for one, weighs more in the game.
        foreach (string m in Materials) items.Add(Item(m, Word(m), ItemType.Material, 50, 0.5f));
        foreach (var f in Foods)
        {
            GameObject g = Item(f.name, Word(f.name), ItemType.Consumable, 10, 1f);
            var s = g.GetComponent<ItemDrop>().m_itemData.m_shared;
            s.m_food = f.health;
            s.m_foodStamina = f.stamina;
            s.m_foodBurnTime = f.seconds;
            items.Add(g);
        }
        foreach (string b in Baits)
        {
            GameObject g = Item(b, Word(b), ItemType.Ammo, 100, 0.1f);
            g.GetComponent<ItemDrop>().m_itemData.m_shared.m_ammoType = "FishingBait";
            items.Add(g);
        }

        GameObject fx = Effect("fx_float_hitwater", "splash");
        GameObject swing = Effect("sfx_fishingrod_swing", "fishingrod_swing");
        GameObject craft = Effect("sfx_craft_done", "craft_done");
        GameObject slide = Effect("sfx_slide", "slide");
        GameObject levelup = Effect("fx_skill_levelup", "skill_levelup");
        prefabs.AddRange(new[] { fx, swing, craft, slide, levelup });

        foreach (var f in Fishes) items.Add(FishPrefab(f.name, f.word, items.First(i => i.name == f.bait), f.chance, fx));

        GameObject floatPrefab = Float(fx);
        GameObject projectile = Prefab("fishingrod_projectile");
        var pr = projectile.AddComponent<Projectile>();
        pr.m_gravity = 5f;
        pr.m_rayRadius = 0.05f;
        pr.m_ttl = 20f;
        pr.m_spawnOnHit = floatPrefab;
        prefabs.AddRange(new[] { floatPrefab, projectile });
        items.Add(Rod(projectile));
        foreach (var (name, skill) in Tools)
        {
            GameObject g = Item(name, Word(name), ItemType.OneHandedWeapon, 1, 2f);
            g.GetComponent<ItemDrop>().m_itemData.m_shared.m_skillType = skill;
            items.Add(g);
        }

        var pieces = new List<GameObject>();
        foreach (string s in Stations)
        {
            GameObject g = Prefab(s);
            g.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
            var piece = g.AddComponent<Piece>();
            piece.m_name = "$" + (s.StartsWith("piece_") ? s : "piece_" + s);
            piece.m_icon = s_blank;
            var cs = g.AddComponent<CraftingStation>();
            cs.m_name = piece.m_name;
            cs.m_craftItemDoneEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = craft } };
            pieces.Add(g);
        }
        prefabs.AddRange(pieces);
        GameObject table = Prefab("_HammerPieceTable");
        table.AddComponent<PieceTable>().m_pieces.AddRange(pieces);
        GameObject hammer = Item("Hammer", "Hammer", ItemType.Tool, 1, 2f);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.GetComponent<PieceTable>();
        items.Add(hammer);
        prefabs.AddRange(items);
        prefabs.Add(PlayerPrefab(slide, levelup));

        GameObject sceneGo = new GameObject("_ZNetScene");
        sceneGo.SetActive(false);
        Scene = sceneGo.AddComponent<ZNetScene>();
        Scene.m_prefabs.AddRange(prefabs);
        GameObject dbGo = new GameObject("_ObjectDB");
        dbGo.SetActive(false);
        DB = dbGo.AddComponent<ObjectDB>();
        DB.m_items.AddRange(items);

        Shore();
        Main = Screens();
    }

    /// <summary>The world loads: ZNetScene and ObjectDB wake, then the screens and the camera.</summary>
    public static void Wake()
    {
        Scene.gameObject.SetActive(true);
        DB.gameObject.SetActive(true);
        Main.SetActive(true);
    }

    private static GameObject Prefab(string name)
    {
        var g = new GameObject(name);
        g.transform.SetParent(Prefabs.transform, false);
        return g;
    }

    private static GameObject Item(string name, string word, ItemType type, int stack, float weight)
    {
        GameObject g = Prefab(name);
        string token = "item_" + name.ToLowerInvariant();
        Localization.instance.AddWord(token, word);
        var drop = g.AddComponent<ItemDrop>();
        var s = drop.m_itemData.m_shared;
        s.m_name = "$" + token;
        s.m_description = "$" + token + "_description";
        Localization.instance.AddWord(token + "_description", "A " + word.ToLowerInvariant() + ".");
        s.m_itemType = type;
        s.m_maxStackSize = stack;
        s.m_weight = weight;
        s.m_icons = new[] { s_blank };
        drop.m_itemData.m_dropPrefab = g;
        g.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        return g;
    }

    // A short-lived effect that plays its sound as it wakes, on the game's Sfx bus.
    private static GameObject Effect(string name, string clip)
    {
        GameObject g = Prefab(name);
        var src = g.AddComponent<AudioSource>();
        src.clip = AudioClip.Create(clip, 4410, 1, 44100, false);
        src.playOnAwake = true;
        src.outputAudioMixerGroup = s_sfx;
        return g;
    }

    private static GameObject FishPrefab(string name, string word, GameObject bait, float chance, GameObject splash)
    {
        GameObject g = Item(name, word, ItemType.Fish, 1, 1f);
        g.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality = 5;
        g.AddComponent<ZNetView>();
        g.AddComponent<Rigidbody>().useGravity = false;
        var fish = g.AddComponent<Fish>();
        fish.m_name = "$item_" + name.ToLowerInvariant();
        fish.m_baits.Add(new Fish.BaitSetting { m_bait = bait.GetComponent<ItemDrop>(), m_chance = chance });
        fish.m_jumpEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = splash } };
        return g;
    }

    private static GameObject Float(GameObject splash)
    {
        GameObject g = Prefab("fishingfloat");
        g.AddComponent<ZNetView>();
        g.AddComponent<Rigidbody>().useGravity = false;
        var ff = g.AddComponent<FishingFloat>();
        ff.m_nibbleEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = splash } };
        ff.m_lineBreakEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = splash } };
        var model = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        model.name = "model";
        model.transform.SetParent(g.transform, false);
        model.transform.localScale = Vector3.one * 0.1f;
        UnityEngine.Object.DestroyImmediate(model.GetComponent<Collider>());
        model.GetComponent<MeshRenderer>().sharedMaterial.color = new Color(0.8f, 0.2f, 0.1f);
        var line = new GameObject("line");
        line.transform.SetParent(g.transform, false);
        line.AddComponent<LineRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "fishingline" };
        line.AddComponent<LineConnect>();
        return g;
    }

    private static GameObject Rod(GameObject projectile)
    {
        GameObject g = Item("FishingRod", "Fishing rod", ItemType.TwoHandedWeapon, 1, 2f);
        var s = g.GetComponent<ItemDrop>().m_itemData.m_shared;
        s.m_skillType = Skills.SkillType.Fishing;
        s.m_ammoType = "FishingBait";
        s.m_useDurability = true;
        s.m_maxDurability = 100f;
        s.m_attack = new Attack
        {
            m_attackType = Attack.AttackType.Projectile, m_bowDraw = true, m_drawDurationMin = 0.75f,
            m_projectileVel = 12f, m_projectileVelMin = 2f, m_launchAngle = -15f, m_attackHeight = 0.2f,
            m_attackRange = 0.5f, m_attackProjectile = projectile, m_attackOriginJoint = "RightHand",
            m_useCharacterFacing = true, m_attackStamina = 5f
        };
        var attach = new GameObject("attach");
        attach.transform.SetParent(g.transform, false);
        var mesh = new Mesh { name = "fishingrod" };
        var v = new List<Vector3>();
        var uv = new List<Vector2>();
        var t = new List<int>();
        foreach (var (at, size) in RodBoxes) AddBox(v, uv, t, at, size);
        mesh.SetVertices(v);
        mesh.SetUVs(0, uv);
        mesh.SetTriangles(t, 0);
        attach.AddComponent<MeshFilter>().sharedMesh = mesh;
        var wood = new Texture2D(8, 8) { name = "fishingrod_d" };
        for (int y = 0; y < 8; y++)
            for (int x = 0; x < 8; x++) wood.SetPixel(x, y, new Color(0.45f + 0.03f * x, 0.3f + 0.02f * y, 0.15f));
        wood.Apply();
        attach.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "fishingrod_mat", mainTexture = wood };
        var top = new GameObject("_RodTop");
        top.transform.SetParent(attach.transform, false);
        top.transform.localPosition = new Vector3(0f, 2.05f, 0f);
        return g;
    }

    // Twelve triangles, two a face, with each face's own corners and a 0..1 UV square.
    private static void AddBox(List<Vector3> v, List<Vector2> uv, List<int> t, Vector3 at, Vector3 size)
    {
        Vector3 h = size * 0.5f;
        Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (Vector3 face in n)
        {
            Vector3 a = Mathf.Abs(face.y) > 0.5f ? Vector3.right : Vector3.up;
            Vector3 b = Vector3.Cross(face, a);
            int i0 = v.Count;
            for (int k = 0; k < 4; k++)
            {
                float sa = k == 1 || k == 2 ? 1f : -1f, sb = k >= 2 ? 1f : -1f;
                v.Add(at + Vector3.Scale(face + a * sa + b * sb, h));
                uv.Add(new Vector2((sa + 1f) / 2f, (sb + 1f) / 2f));
            }
            t.AddRange(new[] { i0, i0 + 1, i0 + 2, i0, i0 + 2, i0 + 3 });
        }
    }

    private static GameObject PlayerPrefab(GameObject slide, GameObject levelup)
    {
        GameObject g = Prefab("Player");
        g.layer = LayerMask.NameToLayer("character");
        g.AddComponent<ZNetView>();
        g.AddComponent<Rigidbody>().useGravity = false;
        g.AddComponent<CapsuleCollider>().center = Vector3.up;
        g.AddComponent<Skills>();
        var visual = new GameObject("Visual");
        visual.transform.SetParent(g.transform, false);
        visual.AddComponent<Animator>();
        var hand = new GameObject("RightHand");
        hand.transform.SetParent(visual.transform, false);
        hand.transform.localPosition = new Vector3(0.3f, 1.2f, 0.3f);
        g.AddComponent<VisEquipment>().m_rightHand = hand.transform;
        var wisp = new GameObject("Wisp");
        wisp.transform.SetParent(g.transform, false);
        wisp.AddComponent<ParticleSystemForceField>().endRange = 10f;
        wisp.AddComponent<Demister>();
        var player = g.AddComponent<Player>();
        player.m_slideEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = slide } };
        player.m_skillLevelupEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = levelup } };
        g.AddComponent<PlayerController>();
        return g;
    }

    // The land, the water with its shader, the camera.
    private static void Shore()
    {
        var land = new GameObject("Land");
        land.layer = LayerMask.NameToLayer("terrain");
        var box = land.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, LandHeight / 2f, -100f);
        box.size = new Vector3(400f, LandHeight, 200f);
        Shader water = Shader.Register("Custom/Water", ("_ColorTop", ShaderPropertyType.Color), ("_ColorBottom", ShaderPropertyType.Color),
            ("_Depth", ShaderPropertyType.Float), ("_WaveVel", ShaderPropertyType.Range), ("_FoamTex", ShaderPropertyType.Texture));
        var wv = new GameObject("WaterVolume");
        wv.transform.position = new Vector3(0f, WaterLevel, 50f);
        wv.AddComponent<WaterVolume>();
        var surface = GameObject.CreatePrimitive(PrimitiveType.Plane);
        surface.name = "watersurface";
        surface.transform.SetParent(wv.transform, false);
        UnityEngine.Object.DestroyImmediate(surface.GetComponent<Collider>());
        var m = new Material(water) { name = "water" };
        m.SetFloat("_Depth", 8f);
        surface.GetComponent<MeshRenderer>().sharedMaterial = m;
    }

    private static GameObject Screens()
    {
        var main = new GameObject("_GameMain");
        main.SetActive(false);
        main.AddComponent<MessageHud>();
        main.AddComponent<Menu>();
        main.AddComponent<Minimap>();
        main.AddComponent<StoreGui>();
        main.AddComponent<Chat>();
        main.AddComponent<Hud>();
        main.AddComponent<HotkeyBar>();
        var inv = new GameObject("InventoryGui");
        inv.transform.SetParent(main.transform, false);
        var player = new GameObject("PlayerGrid");
        player.transform.SetParent(inv.transform, false);
        var container = new GameObject("Container", typeof(RectTransform));
        container.transform.SetParent(inv.transform, false);
        var grid = new GameObject("ContainerGrid");
        grid.transform.SetParent(container.transform, false);
        grid.AddComponent<InventoryGrid>();
        var gui = inv.AddComponent<InventoryGui>();
        gui.m_playerGrid = player.AddComponent<InventoryGrid>();
        gui.m_container = container.GetComponent<RectTransform>();
        gui.m_containerName = container.AddComponent<TextMeshProUGUI>();
        gui.m_containerWeight = grid.AddComponent<TextMeshProUGUI>();
        var cam = new GameObject("Main Camera");
        cam.transform.SetParent(main.transform, false);
        cam.AddComponent<Camera>();
        cam.AddComponent<GameCamera>();
        cam.AddComponent<UnityEngine.EventSystems.EventSystem>();
        return main;
    }

    /// <summary>The local player at the water's edge, facing the sea, with a rod in hand and some bait.</summary>
    public static Player SpawnPlayer(Vector3 at)
    {
        GameObject g = UnityEngine.Object.Instantiate(Scene.GetPrefab("Player"), at, Quaternion.identity);
        g.name = "Player";
        var p = g.GetComponent<Player>();
        Player.m_localPlayer = p;
        p.GetInventory().AddItem(DB.GetItemPrefab("FishingRod"), 1);
        p.GetInventory().AddItem(DB.GetItemPrefab("FishingBait"), 20);
        p.EquipItem(p.GetInventory().GetAllItems()[0]);
        return p;
    }

    /// <summary>A live fish of the given kind and level in the water.</summary>
    public static Fish SpawnFish(string name, Vector3 at, int quality = 1)
    {
        GameObject g = UnityEngine.Object.Instantiate(Scene.GetPrefab(name), at, Quaternion.identity);
        g.GetComponent<ItemDrop>().m_itemData.m_quality = quality;
        return g.GetComponent<Fish>();
    }
}
