// The rules and error paths the features rest on: when a held fish is let go, how a spear binds, the
// pose heartbeat, the pose cache, and the hit payload.
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using VikingSeafarer;
using Xunit;

public class CatchRuleTests : WorldTest
{
    [Fact]
    public void AMissingSpearIsGivenTwoSecondsOfGrace()
    {
        var fish = world.AddFish(new Vector3(0f, 1.6f, 4f));
        var spear = Throw(fish);
        var held = fish.transform.position;
        // With the spear inactive the fish must stay bound and unmoved after 1.5 seconds and be
        // released by 2.5 seconds, so the grace ends between the two.
        spear.SetActive(false); World.Tick(1.5f);
        Assert.Equal(2, Mode(fish));
        Near(held, fish.transform.position);
        World.Tick(1f);
        Assert.Equal(0, Mode(fish));
    }

    [Fact]
    public void AWallBetweenFishAndSpearReleasesTheFish()
    {
        var fish = world.AddFish(new Vector3(0f, 1.6f, 4f));
        var spear = Throw(fish);
        // The wall is added around x = 1, between the fish at x = 0 and the spear once it has
        // moved two units right, so the wall cuts the line between them.
        world.AddWall(new Vector3(1f, 2f, 4f), new Vector3(0.3f, 4f, 3f));
        spear.transform.position += Vector3.right * 2f; World.Tick(0.2f);
        Assert.Equal(0, Mode(fish));
    }

    [Fact]
    public void FishingOffLeavesAHitFishFree()
    {
        // With Fishing off, a hit must leave both keys at 0.
        world.SetConfig("Fishing", "false");
        var fish = world.AddFish(new Vector3(0f, 1.6f, 4f));
        Throw(fish);
        Assert.Equal((0, 0), (Status(fish), Mode(fish)));
    }

    [Fact]
    public void BindingASpearClearsItFromAnotherFish()
    {
        var first = world.AddFish(new Vector3(0f, 1.6f, 4f)); var second = world.AddFish(new Vector3(3f, 1.6f, 4f));
        var drop = Throw(first).GetComponent<ZNetView>().GetZDO().m_uid;
        // Binding the second fish to the first fish's spear must clear the first binding, so one
        // spear holds one fish; binding to ZDOID.None must then clear the second.
        SpearCatch.Bind(second, Player, 2, drop);
        Assert.Equal((0, 2), (Mode(first), Mode(second)));
        SpearCatch.Bind(second, Player, 2, ZDOID.None);
        Assert.Equal(0, Mode(second));
    }

    [Fact]
    public void TheReceiverReadsThePayloadInSendOrder()
    {
        var fish = world.AddFish(new Vector3(0f, 1.6f, 4f));
        var drop = Throw(fish).GetComponent<ItemDrop>();
        var zdo = fish.m_nview.GetZDO();
        // The throw must already have written the hunter's player ID and the spear's ZDOID to the
        // fish; SendHit is then called directly and must set status 1.
        Assert.Equal(Player.GetPlayerID(), zdo.GetLong("VS_hunter"));
        Assert.Equal(drop.m_nview.GetZDO().m_uid, zdo.GetZDOID("VS_impaleSpear"));
        SpearCatch.SendHit(fish, Player, true, fish.transform.position);
        Assert.Equal(1, Status(fish));
    }
}

public class PoseRuleTests : WorldTest
{
    [Fact]
    public void ARemotePlayerIsPosedOnlyWhileItsHeartbeatIsFresh()
    {
        // Owner 2 marks this as another player's object; a fresh stamp must bend its arm, and a
        // stamp five seconds old must straighten it.
        var remote = world.AddPlayer(new Vector3(4f, 0f, 0f)); var zdo = remote.m_nview.GetZDO(); zdo.m_owner = 2;
        remote.m_visEquipment.m_rightItem = "Spear".GetStableHashCode();
        zdo.Set("VS_aimPoseWeapon", "Spear".GetStableHashCode()); zdo.Set("VS_aimPoseStamp", NowMs);
        World.Tick(0.5f);
        Assert.True(Bend(remote) > 45f);
        zdo.Set("VS_aimPoseStamp", NowMs - 5000); World.Tick(0.5f);
        Assert.True(Bend(remote) < 1f);
    }

    [Fact]
    public void AFailedSampleIsNotRetriedEveryFrame()
    {
        // A controller with no clips leaves nothing to sample; the log handler counts the failure
        // lines over a one-second hold and expects one, and it is removed in finally so that later
        // tests feed no stale counter.
        Player.m_animator.runtimeAnimatorController = new RuntimeAnimatorController { animationClips = new AnimationClip[0] };
        int failures = 0;
        void Count(string line) { if (line.Contains("native preparation unavailable")) failures++; }
        ManualLogSource.Written += Count;
        try { world.Equip(world.Spear); Input.SetKey(KeyCode.Mouse1, true); World.Tick(1f); }
        finally { ManualLogSource.Written -= Count; }
        Assert.Equal(1, failures);
        Assert.True(Bend(Player) < 1f);
    }
}
