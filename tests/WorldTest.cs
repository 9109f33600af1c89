// Each test loads the plug-in from a fresh config file into the example's world and unloads it after.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class WorldTest : IDisposable
{
    protected readonly World world;
    protected Player Player => world.Player;

    protected WorldTest()
    {
        if (File.Exists(World.ConfigFile)) File.Delete(World.ConfigFile);
        world = new World();
    }
    public void Dispose() => world.Dispose();

    protected static int Mode(Fish fish) => fish.m_nview.GetZDO().GetInt("VS_impaleMode");
    protected static int Status(Fish fish) => fish.m_nview.GetZDO().GetInt("VS_fishStatus");
    protected float Bend(Player player) => Quaternion.Angle(world.Bone(player, "RightForeArm").localRotation, Quaternion.identity);
    protected static long NowMs => DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

    /// <summary>Throws the equipped spear at the fish and returns the spear lying where it hit.</summary>
    protected GameObject Throw(Fish fish)
    {
        world.Equip(world.Spear); world.LookAt(fish.transform.position);
        var before = world.Drops();
        Player.StartAttack(true); World.Tick(0.5f);
        return world.Drops().First(d => d.name.StartsWith("Spear") && !before.Contains(d)).gameObject;
    }
    protected static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, $"expected {expected}, got {actual}");
}
