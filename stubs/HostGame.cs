// Stand-in for the host game's own API (the game can't be had here): characters and players,
// items, attacks, projectiles and fish, with just the members the plug-in and its host side call.
// The methods the plug-in patches are real methods that this stand-in calls, kept from inlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A 32-bit FNV-1a hash of the characters: the same on every run and machine.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked { uint hash = 2166136261; foreach (var c in text) hash = (hash ^ c) * 16777619; return (int)hash; }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) { var name = gameObject.name; var clone = name.IndexOf("(Clone)"); return clone < 0 ? name : name.Substring(0, clone); }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();
    private string m_language = "English";
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance { get; } = new MessageHud();
    public readonly List<string> m_shown = new List<string>();
    public void ShowMessage(MessageType type, string text) { m_shown.Add(text); Debug.Log($"[{type}] {text}"); }
}

public class Skills { public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows } }

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public Rigidbody m_body;
    public GameObject m_visual;
    public Animator m_animator;
    public Vector3 m_lookDir = Vector3.forward;
    public bool m_inWater, m_dead;
    public bool InWater() => m_inWater;
    public bool IsDead() => m_dead;
    public Vector3 GetLookDir() => m_lookDir;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public virtual bool IsTeleporting() => false;
    public bool InDodge() => false;
    public bool IsStaggering() => false;
    public bool IsAttached() => false;
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextID = 1000;
    public VisEquipment m_visEquipment;
    private long m_playerID;
    private ItemDrop.ItemData m_rightItem, m_leftItem;
    private float m_attackEnd = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); m_playerID = ++s_nextID; s_players.Add(this); }
    private void OnDestroy() => s_players.Remove(this);
    public static Player GetPlayer(long playerID) => s_players.FirstOrDefault(p => p && p.m_playerID == playerID);
    public long GetPlayerID() => m_playerID;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public ItemDrop.ItemData GetLeftItem() => m_leftItem;
    public bool InAttack() => Time.time < m_attackEnd;
    public void Message(MessageHud.MessageType type, string text) => MessageHud.instance.ShowMessage(type, text);
    private static int Hash(ItemDrop.ItemData item) => item == null ? 0 : Utils.GetPrefabName(item.m_dropPrefab).GetStableHashCode();
    /// <summary>Shields go to the left hand, everything else to the right; the visible equipment follows.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_visEquipment.m_leftItem = Hash(m_leftItem = item);
        else m_visEquipment.m_rightItem = Hash(m_rightItem = item);
    }
    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == m_leftItem) m_visEquipment.m_leftItem = Hash(m_leftItem = null);
        if (item == m_rightItem) m_visEquipment.m_rightItem = Hash(m_rightItem = null);
    }
    /// <summary>Starts the current weapon's primary or secondary attack, which resolves at once and keeps the player in attack for 0.3 s.</summary>
    public bool StartAttack(bool secondaryAttack)
    {
        var weapon = GetCurrentWeapon(); var attack = secondaryAttack ? weapon?.m_shared.m_secondaryAttack : weapon?.m_shared.m_attack;
        if (attack == null || InAttack()) return false;
        m_attackEnd = Time.time + 0.3f; attack.Start(this, weapon); return true;
    }
}

/// <summary>Shows the items by prefab hash: the right item's "attach" child is copied under the right hand.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public int m_rightItem, m_leftItem, m_currentRightItemHash;
    public GameObject m_rightItemInstance;
    private void Update()
    {
        if (m_currentRightItemHash == m_rightItem) return;
        if (m_rightItemInstance) Destroy(m_rightItemInstance);
        m_currentRightItemHash = m_rightItem; m_rightItemInstance = null;
        var attach = m_rightItem != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(m_rightItem)?.transform.Find("attach") : null;
        if (!attach) return;
        m_rightItemInstance = Instantiate(attach.gameObject);
        m_rightItemInstance.transform.SetParent(m_rightHand, false);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() => m_nview = GetComponent<ZNetView>();
    public static ItemDrop DropItem(ItemData item, Vector3 position, Quaternion rotation) => Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();

    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, Shield, TwoHandedWeapon }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }
    public class SharedData
    {
        public string m_name = "";
        public ItemData.ItemType m_itemType;
        public Skills.SkillType m_skillType;
        public Attack m_attack, m_secondaryAttack;
    }
}

/// <summary>A melee swing hits what lies within range along the attack direction; a projectile attack fires one projectile along the look direction.</summary>
public class Attack
{
    public string m_attackAnimation = "";
    public GameObject m_attackProjectile;
    public float m_projectileVel = 20f, m_attackRange = 1.8f;
    /// <summary>The weapon itself flies and lands as an item where it hits.</summary>
    public bool m_throwWeapon;
    public Character m_character;
    public ItemDrop.ItemData m_weapon;

    public void Start(Character character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon;
        if (m_attackProjectile) ProjectileAttackTriggered(); else DoMeleeAttack();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir) { originJoint = m_character.transform; attackDir = m_character.transform.forward; }
    private void DoMeleeAttack()
    {
        GetMeleeAttackDir(out var origin, out var dir);
        var from = m_character.GetEyePoint();
        foreach (var (collider, point) in Physics.Hits(from, from + dir * m_attackRange)) if (!collider.transform.IsChildOf(origin)) OnMeleeHit(collider, point, dir);
    }
    /// <summary>The melee hit: pushes a free body along the swing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMeleeHit(Collider collider, Vector3 hitPoint, Vector3 dir) { var body = collider.attachedRigidbody; if (body && !body.isKinematic) body.velocity += dir * 2f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        var dir = m_character.GetLookDir().normalized;
        var projectile = Object.Instantiate(m_attackProjectile, m_character.GetEyePoint(), Quaternion.LookRotation(dir)).GetComponent<Projectile>();
        projectile.m_owner = m_character; projectile.m_weapon = m_weapon; projectile.m_vel = dir * m_projectileVel;
        if (m_throwWeapon) { projectile.m_spawnItem = m_weapon; (m_character as Player)?.UnequipItem(m_weapon); }
    }
}

/// <summary>Flies by its velocity each fixed step and hits the first collider on its way that is not its owner's.</summary>
public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public ItemDrop.ItemData m_weapon, m_spawnItem;
    public Vector3 m_vel;
    public float m_ttl = 4f;
    private void FixedUpdate()
    {
        var next = transform.position + m_vel * Time.fixedDeltaTime;
        foreach (var (collider, point) in Physics.Hits(transform.position, next))
            if (!m_owner || !collider.transform.IsChildOf(m_owner.transform)) { transform.position = point; OnHit(collider, point, false, -m_vel.normalized); return; }
        transform.position = next;
        if ((m_ttl -= Time.fixedDeltaTime) <= 0f) Destroy(gameObject);
    }
    /// <summary>The projectile's hit: spawns its item, if any, and is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal) { SpawnOnHit(collider ? collider.gameObject : null, collider, normal); Destroy(gameObject); }
    /// <summary>The item lands once, where the projectile is.</summary>
    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        if (m_spawnItem == null) return;
        var item = m_spawnItem; m_spawnItem = null;
        ItemDrop.DropItem(item, transform.position, transform.rotation);
    }
}

/// <summary>A fish drifts to a halt in the water; its owner runs its movement in the fixed step.</summary>
public class Fish : MonoBehaviour
{
    public ZNetView m_nview;
    public Rigidbody m_body;
    public float m_drag = 2f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); }
    /// <summary>The fish's per-frame movement.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        m_body.velocity = Vector3.MoveTowards(m_body.velocity, Vector3.zero, m_drag * Time.fixedDeltaTime);
    }
}
