// The host's part: loads the plug-in into a world of stand-ins and runs each feature, printing
// what the scene shows afterwards.
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Program
{
    private static World world;
    private static Player Player => world.Player;

    public static void Main()
    {
        // A fresh install: the plug-in writes its config file with the defaults.
        if (File.Exists(World.ConfigFile)) File.Delete(World.ConfigFile);
        // Disposing the world destroys the plug-in object and every root object and resets the aim
        // key and language, so nothing from these scenes outlives the block.
        using (world = new World())
        {
            Console.WriteLine("1. Plug-in loaded; " + World.ConfigFile + ":");
            // Only lines that contain " = " are printed, which are the key lines; the section
            // headers and the description lines the config file also holds are skipped.
            Console.WriteLine(string.Join(Environment.NewLine, File.ReadAllLines(World.ConfigFile).Where(l => l.Contains(" = ")).Select(l => "     " + l)));
            // The scenes share one world and run in this order; Unload goes last because it
            // destroys the plug-in object and removes its patches.
            MeleeInWater(); ShotScaresFish(); ThrownSpear(); MeleeSpear(); HarpoonLine(); AimPose(); Unload();
        }
    }

    private static string V(Vector3 v) => v.ToString("F2");
    private static float Distance(Component a, Vector3 b) => Vector3.Distance(a.transform.position, b);
    /// <summary>
    /// Reads the two ints the catch writes into the fish ZDO; the status is 0 free, 1 on a harpoon
    /// line or 2 speared, as FishingSystem records it.
    /// </summary>
    private static string Mode(Fish fish) => $"status {fish.m_nview.GetZDO().GetInt("VS_fishStatus")}, impale mode {fish.m_nview.GetZDO().GetInt("VS_impaleMode")}";
    /// <summary>Where the fish sits in the spear's own frame: the same offset while the fish follows the spear.</summary>
    private static string On(Fish fish, GameObject spear) => V(spear.transform.InverseTransformPoint(fish.transform.position));

    private static void MeleeInWater()
    {
        world.Equip(world.Spear);
        // (0, 1, 1) normalized looks 45 degrees up, so the look line and the player's forward part
        // ways.
        Player.m_lookDir = new Vector3(0f, 1f, 1f).normalized;
        var eye = Player.GetEyePoint();
        var above = Buoy("buoy above (on the look line)", eye + Player.m_lookDir * 1.2f);
        var ahead = Buoy("buoy ahead", eye + Vector3.forward * 1.2f);
        string Swing()
        {
            // A hit is detected as a velocity other than zero, because OnMeleeHit adds two times
            // the swing direction to a free body; both buoys are reset first so an earlier swing
            // does not count.
            foreach (var buoy in new[] { above, ahead }) buoy.velocity = Vector3.zero;
            // The melee attack resolves inside StartAttack, so the hit is read before any tick;
            // the 0.35 s tick, 21 frames at 60 per second, then outlasts the 0.3 s attack window
            // that would refuse the next StartAttack.
            Player.StartAttack(false); var hit = new[] { above, ahead }.FirstOrDefault(b => b.velocity != Vector3.zero);
            World.Tick(0.35f);
            return hit ? $"hits the {hit.name}, pushed along {V(hit.velocity.normalized)}" : "misses";
        }
        Console.WriteLine($"2. Looking up 45 degrees, a melee swing in water {Swing()}");
        Player.m_inWater = false;
        Console.WriteLine($"   out of water it {Swing()}");
        // The config is changed by editing the file and reloading it, as a user would.
        Player.m_inWater = true; world.SetConfig("WaterCombat", "false");
        Console.WriteLine($"   with WaterCombat = false in the config file it {Swing()}");
        world.SetConfig("WaterCombat", "true");
        Object.Destroy(above.gameObject); Object.Destroy(ahead.gameObject);
    }

    private static Rigidbody Buoy(string name, Vector3 at)
    {
        var buoy = new GameObject(name); buoy.transform.position = at; buoy.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
        // Without gravity the buoy stays where it is placed until a swing pushes it.
        var body = buoy.AddComponent<Rigidbody>(); body.useGravity = false; return body;
    }

    private static void ShotScaresFish()
    {
        world.Equip(world.Harpoon);
        var eye = Player.GetEyePoint();
        // Seen from the eye, the near fish starts √18 ≈ 4.2 m away and the far one 20 m away.
        var near = world.AddFish(eye + new Vector3(3f, 0f, 3f)); var far = world.AddFish(eye + new Vector3(0f, 0f, 20f));
        float nearBefore = Distance(near, eye), farBefore = Distance(far, eye);
        // Looking straight up, the harpoon's projectile flies away from both fish.
        Player.m_lookDir = Vector3.up; Player.StartAttack(false); World.Tick(1f);
        Console.WriteLine($"3. A harpoon shot into the air: the fish {nearBefore:F1} m away swims to {Distance(near, eye):F1} m, the one {farBefore:F1} m away stays at {Distance(far, eye):F1} m");
        Object.Destroy(near.gameObject); Object.Destroy(far.gameObject);
    }

    /// <summary>Throws the spear at the fish and returns the spear lying where it hit.</summary>
    private static GameObject Throw(Fish fish)
    {
        world.Equip(world.Spear); world.LookAt(fish.transform.position);
        // Existing spear drops are noted first so that the new drop can be found by difference;
        // instantiated drops are named "Spear(Clone)", which still starts with "Spear".
        var before = world.Drops().Where(d => d.name.StartsWith("Spear")).ToArray();
        // The secondary attack is the spear throw with m_throwWeapon set, so the projectile
        // carries the spear and the player's right hand is emptied; a fish 4 m off at 20 m/s is
        // reached in about 0.2 s, within the 0.5 s tick.
        Player.StartAttack(true); World.Tick(0.5f);
        return world.Drops().FirstOrDefault(d => d.name.StartsWith("Spear") && !before.Contains(d))?.gameObject;
    }

    private static void ThrownSpear()
    {
        // The fish sits at eye height, 4 m straight ahead of the player at the origin.
        var fish = world.AddFish(new Vector3(0f, 1.6f, 4f));
        var spear = Throw(fish);
        Console.WriteLine($"4. A thrown spear hits a fish: {Mode(fish)}; the fish sits at {On(fish, spear)} in the dropped spear's frame");
        spear.transform.position += Vector3.right; World.Tick(0.2f);
        Console.WriteLine($"   the spear is moved 1 m: the fish follows, at {On(fish, spear)}");
        // The wall, 0.3 m thick on the "piece" layer, stands at x = 2.5, between where the spear
        // lies and x = 4.5, where it is moved next.
        var wall = world.AddWall(new Vector3(2.5f, 2f, 4f), new Vector3(0.3f, 4f, 3f));
        spear.transform.position = new Vector3(4.5f, spear.transform.position.y, spear.transform.position.z); World.Tick(0.2f);
        Console.WriteLine($"   the spear is moved behind a wall: {Mode(fish)}, fish left at {V(fish.transform.position)}, {Distance(fish, spear.transform.position):F1} m from the spear");
        Object.Destroy(wall);
        var other = world.AddFish(new Vector3(-2f, 1.6f, 4f));
        var second = Throw(other);
        Console.WriteLine($"   a second throw impales another fish: {Mode(other)}");
        second.transform.position += Vector3.forward * 8f; World.Tick(0.2f);
        Console.WriteLine($"   its spear is moved 8 m away: {Mode(other)}, the fish stays at {V(other.transform.position)}");
        foreach (var done in new[] { fish.gameObject, other.gameObject, spear, second }) Object.Destroy(done);
    }

    private static void MeleeSpear()
    {
        world.Equip(world.Spear); Player.m_lookDir = Vector3.forward;
        var fish = world.AddFish(Player.GetEyePoint() + Vector3.forward * 1.2f);
        Player.StartAttack(false); World.Tick(0.35f);
        // The held spear is the copy of the item's "attach" child that VisEquipment put under the
        // right hand during Equip's tick.
        var held = Player.m_visEquipment.m_rightItemInstance;
        Console.WriteLine($"5. A melee spear hit: {Mode(fish)}; the fish sits at {On(fish, held)} in the held spear's frame");
        Player.transform.rotation = Quaternion.Euler(0f, 90f, 0f); World.Tick(0.2f);
        Console.WriteLine($"   the player turns 90 degrees: the fish follows to {V(fish.transform.position)}, at {On(fish, held)}");
        // Unequipping clears the right item hash, so VisEquipment's next Update destroys the held
        // copy.
        Player.UnequipItem(world.Spear); World.Tick(0.2f);
        Console.WriteLine($"   the spear is put away: {Mode(fish)}");
        Player.transform.rotation = Quaternion.identity; Object.Destroy(fish.gameObject);
    }

    private static void HarpoonLine()
    {
        world.Equip(world.Harpoon);
        var fish = world.AddFish(new Vector3(-3f, 1.6f, 5f));
        world.LookAt(fish.transform.position); Player.StartAttack(false); World.Tick(0.5f);
        // The line is looked up on the fish and may be missing or disabled, so both are checked
        // before it is read.
        var line = fish.GetComponent<LineRenderer>();
        Console.WriteLine(line && line.enabled ? $"6. A harpoon hit: {Mode(fish)}; a line runs from {V(line.GetPosition(0))} (below the hunter's eyes) to {V(line.GetPosition(1))} (the fish at {V(fish.transform.position)})" : $"6. A harpoon hit: {Mode(fish)}; no line");
        // With Fishing off, FishShotHit returns before sending a hit, so the spear lands as a
        // plain drop and the fish stays free.
        world.SetConfig("Fishing", "false");
        var free = world.AddFish(new Vector3(2f, 1.6f, 4f));
        var spear = Throw(free);
        Console.WriteLine($"   with Fishing = false a thrown spear hits a fish: {Mode(free)}, the fish is {Distance(free, spear.transform.position):F1} m from the spear");
        world.SetConfig("Fishing", "true");
        foreach (var done in new[] { fish.gameObject, free.gameObject, spear }) Object.Destroy(done);
    }

    /// <summary>How far the forearm is bent from its bind pose.</summary>
    private static string Bend(Player player) => $"{Quaternion.Angle(world.Bone(player, "RightForeArm").localRotation, Quaternion.identity):F0} degrees";

    private static void AimPose()
    {
        world.Equip(world.Spear); Player.m_lookDir = Vector3.forward;
        // Mouse1 is the default AimKey; holding it in water with a spear equipped and no shield
        // makes WaterThrowAim.Active true.
        Input.SetKey(KeyCode.Mouse1, true); World.Tick(0.5f);
        var zdo = Player.m_nview.GetZDO();
        // The stamp is read as milliseconds counted from DateTime ticks, the same unit that is
        // written for the remote player below.
        var age = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond - zdo.GetLong("VS_aimPoseStamp");
        Console.WriteLine($"7. Aiming the spear in water: the player ZDO holds a heartbeat {age} ms old and weapon {zdo.GetInt("VS_aimPoseWeapon")} (\"Spear\" is {"Spear".GetStableHashCode()}); forearm bent {Bend(Player)}, upper arm toward {V(world.Bone(Player, "RightForeArm").position - world.Bone(Player, "RightArm").position)}");
        // With m_owner set to 2 this player's ZDO is treated as someone else's, while
        // m_localPlayer stays the first player.
        var remote = world.AddPlayer(new Vector3(4f, 0f, 0f)); var remoteZdo = remote.m_nview.GetZDO(); remoteZdo.m_owner = 2;
        // A remote player is never equipped through EquipItem, so its visible right item is set
        // directly to the hash of the "Spear" prefab name.
        remote.m_visEquipment.m_rightItem = "Spear".GetStableHashCode();
        remoteZdo.Set("VS_aimPoseWeapon", "Spear".GetStableHashCode()); remoteZdo.Set("VS_aimPoseStamp", DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond);
        World.Tick(0.5f);
        Console.WriteLine($"   a remote player with a fresh heartbeat: forearm bent {Bend(remote)}");
        // A stamp 5000 ms in the past makes the heartbeat 5 s old.
        remoteZdo.Set("VS_aimPoseStamp", DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond - 5000); World.Tick(0.5f);
        Console.WriteLine($"   its heartbeat 5 s old: forearm bent {Bend(remote)}");
        Input.SetKey(KeyCode.Mouse1, false); World.Tick(0.5f);
        Console.WriteLine($"   the aim key released: forearm bent {Bend(Player)}, heartbeat {zdo.GetLong("VS_aimPoseStamp")}");
        // A shield in the left hand makes the spear ineligible to aim, and WaterThrowAim shows its
        // message once per press of the aim key.
        Player.EquipItem(world.Shield);
        Input.SetKey(KeyCode.Mouse1, true); World.Tick(0.5f);
        Console.WriteLine($"   spear with a shield: forearm bent {Bend(Player)}, message \"{MessageHud.instance.m_shown.LastOrDefault()}\"");
        // Releasing the key resets that once-per-press flag, so the next press can show the
        // message again, now with French selected.
        Input.SetKey(KeyCode.Mouse1, false); World.Tick(0.1f);
        Localization.instance.SetLanguage("French");
        Input.SetKey(KeyCode.Mouse1, true); World.Tick(0.5f);
        Console.WriteLine($"8. With French selected: \"{MessageHud.instance.m_shown.LastOrDefault()}\"");
        Input.SetKey(KeyCode.Mouse1, false); Localization.instance.SetLanguage("English");
        Player.UnequipItem(world.Shield); Object.Destroy(remote.gameObject);
    }

    private static void Unload()
    {
        Input.SetKey(KeyCode.Mouse1, true); World.Tick(0.5f);
        // Counts the methods whose Harmony patch info lists the plug-in's id as an owner.
        static int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("vikingseafarer"));
        var patched = Patched();
        var bent = Bend(Player);
        // Destroying the plug-in object runs Plugin.OnDestroy, which shuts down the aim pose and
        // unpatches everything under its id while the aim key is still held.
        Object.Destroy(world.PluginObject);
        Console.WriteLine($"9. Aiming with forearm bent {bent} and {patched} methods patched; after the plug-in is destroyed: forearm bent {Bend(Player)}, {Patched()} methods patched");
    }
}
