// One test per feature, run through the plug-in as the host loads it.
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using VikingSeafarer;
using Xunit;

public class FeatureTests : WorldTest
{
    /// <summary>
    /// WorldTest deletes the config file before each world is built, so the file read here is the
    /// one the plug-in wrote with its defaults; the edit is then checked through
    /// Plugin.WaterCombat, not the file.
    /// </summary>
    [Fact]
    public void ConfigIsWrittenAndAnEditTakesEffect()
    {
        Assert.Contains("WaterCombat = true", File.ReadAllLines(World.ConfigFile));
        world.SetConfig("WaterCombat", "false");
        Assert.False(Plugin.WaterCombat.Value);
    }

    [Fact]
    public void MeleeInWaterFollowsTheLook()
    {
        // (0, 1, 1) normalized is about (0, 0.707, 0.707), a look 45 degrees above forward, so a
        // swing that follows it is clearly apart from Vector3.forward.
        Player.m_lookDir = new Vector3(0f, 1f, 1f).normalized;
        Vector3 Swing() { new Attack { m_character = Player }.GetMeleeAttackDir(out _, out var dir); return dir; }
        Near(Player.m_lookDir, Swing());
        // Leaving the water, and then being in water with WaterCombat off, must each give the flat
        // forward swing instead of the look direction.
        Player.m_inWater = false;
        Near(Vector3.forward, Swing());
        Player.m_inWater = true; world.SetConfig("WaterCombat", "false");
        Near(Vector3.forward, Swing());
    }

    [Fact]
    public void AShotScaresNearFishAway()
    {
        world.Equip(world.Harpoon);
        var eye = Player.GetEyePoint();
        // The near fish starts about 4.24 units from the eye (3 right, 3 ahead), so ending beyond
        // 6 units means it moved away; the fish 20 units ahead must stay within 0.01 of where it
        // was placed.
        var near = world.AddFish(eye + new Vector3(3f, 0f, 3f)); var far = world.AddFish(eye + new Vector3(0f, 0f, 20f));
        Player.m_lookDir = Vector3.up; Player.StartAttack(false); World.Tick(1f);
        Assert.True(Vector3.Distance(near.transform.position, eye) > 6f);
        Near(eye + new Vector3(0f, 0f, 20f), far.transform.position);
    }

    [Fact]
    public void AThrownSpearImpalesAndTheFishFollowsTheDrop()
    {
        var fish = world.AddFish(new Vector3(0f, 1.6f, 4f));
        var spear = Throw(fish);
        Assert.Equal((2, 2), (Status(fish), Mode(fish)));
        // The fish's position in the spear's local space; after the spear moves one unit right it
        // must be the same within 0.01, so the fish is carried rigidly with the spear.
        var offset = spear.transform.InverseTransformPoint(fish.transform.position);
        spear.transform.position += Vector3.right; World.Tick(0.2f);
        Near(offset, spear.transform.InverseTransformPoint(fish.transform.position));
        var left = fish.transform.position;
        // An eight-unit jump of the spear in one step must end the binding (mode 0) and leave the
        // fish at the spot it last held instead of carrying it along.
        spear.transform.position += Vector3.forward * 8f; World.Tick(0.2f);
        Assert.Equal(0, Mode(fish));
        Near(left, fish.transform.position);
    }

    [Fact]
    public void AMeleeSpearHitKeepsTheFishOnTheHeldSpear()
    {
        world.Equip(world.Spear); Player.m_lookDir = Vector3.forward;
        var fish = world.AddFish(Player.GetEyePoint() + Vector3.forward * 1.2f);
        Player.StartAttack(false); World.Tick(0.35f);
        Assert.Equal((2, 1), (Status(fish), Mode(fish)));
        var held = Player.m_visEquipment.m_rightItemInstance.transform;
        var offset = held.InverseTransformPoint(fish.transform.position);
        // Turning the player 90 degrees about Y moves the held spear; the fish must keep its
        // offset in that spear's local space, and unequipping must free it.
        Player.transform.rotation = Quaternion.Euler(0f, 90f, 0f); World.Tick(0.2f);
        Near(offset, held.InverseTransformPoint(fish.transform.position));
        Player.UnequipItem(world.Spear); World.Tick(0.2f);
        Assert.Equal(0, Mode(fish));
    }

    [Fact]
    public void AHarpoonHitDrawsTheLine()
    {
        world.Equip(world.Harpoon);
        var fish = world.AddFish(new Vector3(-3f, 1.6f, 5f));
        world.LookAt(fish.transform.position); Player.StartAttack(false); World.Tick(0.5f);
        var line = fish.GetComponent<LineRenderer>();
        Assert.Equal(1, Status(fish));
        Assert.True(line.enabled);
        // The line is expected to start half a unit below the eye point and to end at the fish.
        Near(Player.GetEyePoint() - Vector3.up * 0.5f, line.GetPosition(0));
        Near(fish.transform.position, line.GetPosition(1));
    }

    [Fact]
    public void AimingPublishesTheHeartbeatAndPosesTheArm()
    {
        world.Equip(world.Spear); Player.m_lookDir = Vector3.forward;
        Input.SetKey(KeyCode.Mouse1, true); World.Tick(0.5f);
        var zdo = Player.m_nview.GetZDO();
        Assert.InRange(NowMs - zdo.GetLong("VS_aimPoseStamp"), 0, 1000);
        Assert.Equal("Spear".GetStableHashCode(), zdo.GetInt("VS_aimPoseWeapon"));
        Assert.True(Bend(Player) > 45f);
        Input.SetKey(KeyCode.Mouse1, false); World.Tick(0.5f);
        Assert.True(Bend(Player) < 1f);
        Player.EquipItem(world.Shield); var shown = MessageHud.instance.m_shown.Count;
        Input.SetKey(KeyCode.Mouse1, true); World.Tick(0.5f);
        Assert.True(Bend(Player) < 1f);
        // While the shield is equipped the arm stays straight, and holding the aim for half a
        // second must add exactly one message, the English text below.
        Assert.Equal(shown + 1, MessageHud.instance.m_shown.Count);
        Assert.Equal("Put the shield away to aim the spear (Right mouse).", MessageHud.instance.m_shown.Last());
    }

    [Fact]
    public void TheShieldMessageIsInFrench()
    {
        world.Equip(world.Spear); Player.EquipItem(world.Shield);
        Localization.instance.SetLanguage("French");
        Input.SetKey(KeyCode.Mouse1, true); World.Tick(0.2f);
        Assert.StartsWith("Rangez le bouclier", MessageHud.instance.m_shown.Last());
    }

    [Fact]
    public void DestroyingThePluginRestoresTheArmAndRemovesThePatches()
    {
        // Counts the patched methods whose Harmony patch owners include the id "vikingseafarer".
        static int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains("vikingseafarer"));
        world.Equip(world.Spear);
        Input.SetKey(KeyCode.Mouse1, true); World.Tick(0.5f);
        Assert.True(Bend(Player) > 45f && Patched() > 0);
        // No Tick follows the Destroy, so the arm must be straightened and the owned patches must
        // be gone as part of destroying the plug-in's object.
        Object.Destroy(world.PluginObject);
        Assert.True(Bend(Player) < 1f);
        Assert.Equal(0, Patched());
    }
}
