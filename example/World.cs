// The host's side of the example: what the host game and BepInEx would set up. The plug-in is
// loaded first, then the prefabs are kept under an inactive root as the host keeps its assets:
// a player with a right-arm rig, an Animator and two throw clips, spear, harpoon and shield items,
// a projectile and a fish. The local player swims in the scene built from them.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using VikingSeafarer;
using Object = UnityEngine.Object;

public sealed class World : IDisposable
{
    public static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, "vikingseafarer.cfg");
    public readonly GameObject Assets = new GameObject("Assets"), PluginObject;
    public readonly Plugin Plugin;
    public readonly GameObject PlayerPrefab, FishPrefab;
    public readonly ItemDrop.ItemData Spear, Harpoon, Shield;
    public readonly Player Player;

    /// <summary>Loads the plug-in from the config file as it stands, then builds the scene.</summary>
    public World()
    {
        PluginObject = new GameObject("BepInEx_Manager");
        Plugin = PluginObject.AddComponent<Plugin>();
        Assets.SetActive(false);
        var projectile = Part(Assets, "SpearProjectile", Vector3.zero); projectile.AddComponent<Projectile>();
        Spear = Item("Spear", ItemDrop.ItemData.ItemType.OneHandedWeapon, new Attack { m_attackAnimation = "spear_poke" }, new Attack { m_attackAnimation = "spear_throw", m_attackProjectile = projectile, m_throwWeapon = true });
        Harpoon = Item("Harpoon", ItemDrop.ItemData.ItemType.OneHandedWeapon, new Attack { m_attackAnimation = "harpoon_throw", m_attackProjectile = projectile }, null);
        Shield = Item("Shield", ItemDrop.ItemData.ItemType.Shield, null, null);
        PlayerPrefab = Part(Assets, "Player", Vector3.zero);
        PlayerPrefab.AddComponent<ZNetView>(); PlayerPrefab.AddComponent<Rigidbody>().useGravity = false;
        var body = PlayerPrefab.AddComponent<BoxCollider>(); body.center = Vector3.up; body.size = new Vector3(0.6f, 2f, 0.6f); PlayerPrefab.layer = LayerMask.NameToLayer("character");
        var visual = Part(PlayerPrefab, "Visual", Vector3.zero);
        var upper = Part(Part(visual, "Armature", Vector3.zero), "RightArm", new Vector3(0.2f, 1.4f, 0f));
        var hand = Part(Part(upper, "RightForeArm", new Vector3(0.3f, 0f, 0f)), "RightHand", new Vector3(0.25f, 0f, 0f));
        var avatar = new Avatar();
        avatar.humanBones[HumanBodyBones.RightUpperArm] = "RightArm"; avatar.humanBones[HumanBodyBones.RightLowerArm] = "RightForeArm"; avatar.humanBones[HumanBodyBones.RightHand] = "RightHand";
        var animator = visual.AddComponent<Animator>(); animator.avatar = avatar;
        animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new[] { ThrowClip("spear_throw"), ThrowClip("harpoon_throw") } };
        var equipment = PlayerPrefab.AddComponent<VisEquipment>(); equipment.m_rightHand = hand.transform;
        var player = PlayerPrefab.AddComponent<Player>(); player.m_visual = visual; player.m_animator = animator; player.m_visEquipment = equipment;
        FishPrefab = Part(Assets, "Fish", Vector3.zero);
        FishPrefab.AddComponent<ZNetView>(); FishPrefab.AddComponent<Rigidbody>().useGravity = false; FishPrefab.AddComponent<BoxCollider>().size = Vector3.one * 0.6f; FishPrefab.AddComponent<Fish>();
        new GameObject("_NetScene").AddComponent<ZNetScene>().m_prefabs.AddRange(new[] { PlayerPrefab, FishPrefab });
        new GameObject("_ObjectDB").AddComponent<ObjectDB>().m_items.AddRange(new[] { Spear, Harpoon, Shield }.Select(i => i.m_dropPrefab));
        Player = Player.m_localPlayer = AddPlayer(Vector3.zero);
        Player.m_inWater = true;
    }

    public Player AddPlayer(Vector3 at) => Object.Instantiate(PlayerPrefab, at, Quaternion.identity).GetComponent<Player>();
    public Fish AddFish(Vector3 at) => Object.Instantiate(FishPrefab, at, Quaternion.identity).GetComponent<Fish>();
    /// <summary>A building piece: a box on the "piece" layer.</summary>
    public GameObject AddWall(Vector3 at, Vector3 size)
    {
        var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("piece") }; wall.transform.position = at; wall.AddComponent<BoxCollider>().size = size; return wall;
    }
    public Transform Bone(Player player, string name) => player.m_visual.GetComponentsInChildren<Transform>().First(t => t.name == name);
    /// <summary>The spear items lying in the world.</summary>
    public ItemDrop[] Drops() => Object.FindObjectsOfType<ItemDrop>();
    public static void Tick(float seconds) => Loop.Frames((int)Math.Round(seconds * 60f));
    /// <summary>Equips the item and lets the visible equipment show it.</summary>
    public void Equip(ItemDrop.ItemData item) { Player.EquipItem(item); Tick(0.35f); }
    /// <summary>Turns the player's look toward a point, seen from the eyes.</summary>
    public void LookAt(Vector3 point) => Player.m_lookDir = (point - Player.GetEyePoint()).normalized;
    /// <summary>Edits a line of the plug-in's config file, as a user would, and reloads it.</summary>
    public void SetConfig(string key, string value)
    {
        File.WriteAllLines(ConfigFile, File.ReadAllLines(ConfigFile).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l));
        Plugin.Config.Reload();
    }

    /// <summary>Unloads the plug-in and clears the scene, the keys and the language.</summary>
    public void Dispose()
    {
        Object.Destroy(PluginObject);
        foreach (var root in Object.FindObjectsOfType<Transform>().Where(t => !t.parent)) Object.Destroy(root.gameObject);
        Object.Destroy(Assets); Input.SetKey(KeyCode.Mouse1, false); Localization.instance.SetLanguage("English");
    }

    private static GameObject Part(GameObject parent, string name, Vector3 at)
    {
        var part = new GameObject(name); part.transform.SetParent(parent.transform, false); part.transform.localPosition = at; return part;
    }
    /// <summary>An item prefab in ObjectDB: its drop, and an "attach" child with a 1.8 m shaft that the hand holds.</summary>
    private ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type, Attack attack, Attack secondary)
    {
        var prefab = Part(Assets, name, Vector3.zero); prefab.AddComponent<ZNetView>();
        var item = prefab.AddComponent<ItemDrop>().m_itemData;
        item.m_dropPrefab = prefab; item.m_shared = new ItemDrop.SharedData { m_name = name, m_itemType = type, m_skillType = Skills.SkillType.Spears, m_attack = attack, m_secondaryAttack = secondary };
        if (type == ItemDrop.ItemData.ItemType.Shield) item.m_shared.m_skillType = Skills.SkillType.Blocking;
        var mesh = Part(Part(prefab, "attach", Vector3.zero), "mesh", Vector3.zero);
        mesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.05f, 1.8f, 0.05f)) };
        mesh.AddComponent<MeshRenderer>();
        return item;
    }
    /// <summary>A one-second throw whose release event is at 0.4 s; it bends the forearm up by 90 degrees.</summary>
    private static AnimationClip ThrowClip(string name)
    {
        var clip = new AnimationClip { name = name, events = new[] { new AnimationEvent { time = 0.4f, functionName = "OnAttackTrigger" } } };
        clip.SetRotation("Armature/RightArm/RightForeArm", 0f, Quaternion.Euler(0f, 0f, 90f));
        clip.SetRotation("Armature/RightArm/RightForeArm", 1f, Quaternion.Euler(0f, 0f, 90f));
        return clip;
    }
}
