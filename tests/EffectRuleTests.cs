using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using RepoMarketHub.Drones;
using RepoMarketHub.Networking;
using RepoMarketHub.UI;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Xunit;

namespace RepoMarketHub.Tests;

/// <summary>
/// Effects the start program prints nothing of (enemy stats, the blueprint art, the shield's colour and ripple, the
/// shield's network events), so these run in the shared in-process game (see CoopSyncTests) and read the components.
/// </summary>
[Collection("InProcess")]
public class EffectRuleTests
{
    /// <summary>From a run's first level: two hauls extracted, then the shop with both sold (Sell All, button 4).</summary>
    private static void ShopWithTwoHaulsSold()
    {
        InProcessGame.Extract();
        HostGame.FinishLevelTo(false);
        InProcessGame.WaitLevel();
        InProcessGame.Extract();
        HostGame.FinishLevelTo(true);
        InProcessGame.WaitLevel();
        InProcessGame.Press(4);
    }

    private static ShieldBarrierDrone? Drone => UnityEngine.Object.FindObjectsOfType<ShieldBarrierDrone>().FirstOrDefault();

    /// <summary>Buys the shield drone and goes on to a level, where it lies in the truck; the stock is rolled, so
    /// shops without one are tried again. Then switches it on beside valuable 0.</summary>
    private static ShieldBarrierDrone BuyAndActivateDrone()
    {
        for (int i = 0; i < 5 && (i == 0 || Drone == null); i++)
        {
            if (i > 0)
            {
                HostGame.FinishLevelTo(true);
                InProcessGame.WaitLevel();
            }

            HostGame.Buy("Shield Drone");
            for (int f = 0; f < 60 * 60 && !HostGame.IsExtractionDone; f++) InProcessGame.Steps(1);
            InProcessGame.Steps(30);
            HostGame.FinishLevelTo(false);
            InProcessGame.WaitLevel();
        }

        Assert.NotNull(Drone); // in the level now, not the shop's stock
        HostGame.ActivateDrone(0);
        InProcessGame.Steps(30);
        return Drone!;
    }

    private static void AssertColor(Color expected, Color actual, float tolerance = 0.01f)
    {
        Assert.True(Mathf.Abs(expected.r - actual.r) < tolerance && Mathf.Abs(expected.g - actual.g) < tolerance
                    && Mathf.Abs(expected.b - actual.b) < tolerance, $"expected {expected}, shown {actual}");
    }

    /// <summary>The colour the drone shows: its light, and the same on its emitters.</summary>
    private static Color Shown(ShieldBarrierDrone drone)
    {
        Color light = drone.GetComponentInChildren<ItemLight>().itemLight.color;
        AssertColor(light, drone.transform.Find("On Switch").GetComponent<Renderer>().material.GetColor("_EmissionColor"));
        return light;
    }

    private static List<ShieldRippleEffect> Ripples() => UnityEngine.Object.FindObjectsOfType<ShieldRippleEffect>().ToList();

    private static List<object[]> SentTo(int actor, int from, MarketNetOp op) =>
        PhotonNetwork.SentEvents.Skip(from)
            .Where(e => e.Code == MarketSync.PhotonEventCode && e.TargetActors.Contains(actor)
                        && e.Content is object[] data && Convert.ToByte(data[0]) == (byte)op)
            .Select(e => (object[])e.Content).ToList();

    [Fact]
    public void EscalationStep_MakesTheNextLevelsEnemiesTougherAndFaster_AndTheBlueprintFollowsTheTiers()
    {
        InProcessGame.BackToSinglePlayer();
        HostGame.NewRun();
        InProcessGame.WaitLevel();

        // Each enemy against its prefab, as the game's components hold them: max health, current health, agent speed.
        List<(int Base, int Health, int Current, float BaseSpeed, float Speed)> Enemies() =>
            UnityEngine.Object.FindObjectsOfType<EnemyHealth>().Select(e =>
            {
                var prefab = Resources.Load<GameObject>("Enemies/" + e.name.Replace("(Clone)", "").Trim());
                return (prefab.GetComponent<EnemyHealth>().health, e.health, e.healthCurrent,
                    prefab.GetComponent<NavMeshAgent>().speed, e.GetComponent<EnemyNavMeshAgent>().Agent.speed);
            }).ToList();

        var before = Enemies();
        Assert.NotEmpty(before);
        Assert.All(before, e => Assert.True(e.Health == e.Base && e.Current == e.Base && Mathf.Abs(e.Speed - e.BaseSpeed) < 0.001f));

        ShopWithTwoHaulsSold();
        InProcessGame.Press(3); // Expeditions tab
        var art = UnityEngine.Object.FindFirstObjectByType<HubTerminalController>()
            .GetComponentsInChildren<Image>(true).First(i => i.name == "IsometricRoomArt");
        Color32[] plain = art.sprite.texture.GetPixels32();
        InProcessGame.Press(12); // Extractions node: next-run tier 1
        Assert.Equal(1, MarketSync.Instance.CurrentState.Expeditions.NextRunExtractionTier);
        Assert.False(plain.SequenceEqual(art.sprite.texture.GetPixels32()));
        InProcessGame.Press(21); // escalation step 1: health x1.04, speed x1.12
        Assert.Equal(1, MarketSync.Instance.CurrentState.Expeditions.EscalationLevel);

        HostGame.FinishLevelTo(false);
        InProcessGame.WaitLevel();
        var after = Enemies();
        Assert.NotEmpty(after);
        Assert.All(after, e =>
        {
            Assert.Equal(Mathf.RoundToInt(e.Base * 1.04f), e.Health);
            Assert.Equal(e.Health, e.Current);
            Assert.Equal(e.BaseSpeed * 1.12f, e.Speed, 3);
        });

        // The damped haul goal never rises above vanilla: a goal under the floor (1000 per extraction point) stays.
        RoundDirector.instance.StartRoundLogic(500);
        Assert.Equal(500, RoundDirector.instance.haulGoal);
    }

    [Fact]
    public void ShieldColour_FollowsItsCharge_AndEachHitStartsARipple()
    {
        InProcessGame.BackToSinglePlayer();
        HostGame.NewRun();
        InProcessGame.WaitLevel();
        ShopWithTwoHaulsSold();
        var drone = BuyAndActivateDrone();
        Assert.Empty(Ripples());
        AssertColor(ShieldDroneRegistry.ShieldBlueColor, Shown(drone)); // full charge

        // A heavy hit: 35 % charge is in the orange-to-light-blue band, 20 % of the way (0.848, 0.604, 0.264).
        HostGame.Break(0, "heavy");
        InProcessGame.Steps(10);
        Assert.Equal(35f, drone.ShieldCharge);
        AssertColor(new Color(0.848f, 0.604f, 0.264f), Shown(drone));
        var ripple = Assert.Single(Ripples());
        Assert.Equal("ShieldWaveEffect", ripple.name);
        Assert.Equal(HostGame.Valuables[0].transform.position, ripple.transform.position);
        AssertColor(ShieldDroneRegistry.ShieldBlueColor, ripple.GetComponentInChildren<Light>().color); // the pre-hit colour
        InProcessGame.Steps(60);
        Assert.Empty(Ripples());

        // A second heavy hit shatters it: a dimmed, pulsing red (brightness 0.28 to 0.46) and the shatter ripple.
        HostGame.Break(0, "heavy");
        InProcessGame.Steps(10);
        Assert.True(drone.IsBroken);
        Color broken = Shown(drone);
        Assert.InRange(broken.r, 0.27f, 0.47f);
        Assert.True(broken.g < 0.07f && broken.b < 0.05f, broken.ToString());
        ripple = Assert.Single(Ripples());
        Assert.Equal("ShieldShatterEffect", ripple.name);
        AssertColor(ShieldDroneRegistry.ShieldRedColor, ripple.GetComponentInChildren<Light>().color);
    }

    [Fact]
    public void ShieldHit_OnTheHost_IsSentToClients_AndAClientAppliesIt()
    {
        try
        {
            InProcessGame.NewCoopRun("shield");
            ShopWithTwoHaulsSold();
            var drone = BuyAndActivateDrone();
            int viewId = drone.GetComponent<PhotonView>().ViewID;
            Assert.True(viewId > 0);
            int mark = PhotonNetwork.SentEvents.Count;

            // The host absorbs a heavy hit (100 -> 35), then regenerates after 1 s and sends its state.
            HostGame.Break(0, "heavy");
            InProcessGame.Steps(90);
            var hit = Assert.Single(SentTo(2, mark, MarketNetOp.ShieldDroneHit));
            Assert.Equal(viewId, (int)hit[1]);
            Assert.Equal(HostGame.Valuables[0].GetComponent<PhotonView>().ViewID, (int)hit[2]);
            Assert.Equal(35f, (float)hit[6]);
            Assert.False((bool)hit[7]);
            var state = SentTo(2, mark, MarketNetOp.ShieldDroneState).Last();
            Assert.Equal(viewId, (int)state[1]);
            Assert.InRange((float)state[2], 35.1f, drone.ShieldCharge);
            Assert.False((bool)state[3]);

            // The same packets on a client (local actor 2, host 1), its drone at full charge: it takes the host's charge,
            // shows its colour and plays the ripple.
            PhotonNetwork.CreateRoomForTest("shield-client", 2, 1);
            InProcessGame.Steps(30);
            PhotonNetwork.DeliverEvent(MarketSync.PhotonEventCode,
                new object[] { (byte)MarketNetOp.ShieldDroneState, viewId, 100f, false }, 1);
            InProcessGame.Steps(2);
            Assert.Equal(100f, drone.ShieldCharge);
            Assert.Empty(Ripples());

            PhotonNetwork.DeliverEvent(MarketSync.PhotonEventCode, hit, 1);
            InProcessGame.Steps(2);
            Assert.Equal(35f, drone.ShieldCharge);
            AssertColor(new Color(0.848f, 0.604f, 0.264f), Shown(drone));
            Assert.Equal("ShieldWaveEffect", Assert.Single(Ripples()).name);

            PhotonNetwork.DeliverEvent(MarketSync.PhotonEventCode, state, 1);
            InProcessGame.Steps(2);
            Assert.Equal((float)state[2], drone.ShieldCharge);
        }
        finally
        {
            InProcessGame.BackToSinglePlayer();
        }
    }
}
