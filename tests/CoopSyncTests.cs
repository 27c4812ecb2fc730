using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Photon.Pun;
using RepoMarketHub.Data;
using RepoMarketHub.Networking;
using UnityEngine;
using Xunit;

namespace RepoMarketHub.Tests;

[CollectionDefinition("InProcess", DisableParallelization = true)]
public sealed class InProcessCollection : ICollectionFixture<InProcessGame>
{
}

/// <summary>
/// The start program's boot (Program.Boot), in this process (the engine's state is process-wide, so it boots once):
/// the data folder, the Chainloader loading the mod, the stand-in game at its main menu.
/// </summary>
public sealed class InProcessGame
{
    public InProcessGame()
    {
        string dataDir = Path.Combine(Path.GetTempPath(), "repomarkethub-tests", "inprocess-" + Guid.NewGuid().ToString("N"));
        string configDir = Path.Combine(dataDir, "BepInEx", "config");
        Directory.CreateDirectory(configDir);
        // A paid unlock costs nothing here, so a client can buy it at once (and see its HUD notice); a rare
        // cosmetic never unlocks it by chance (that would add a broadcast to a haul).
        File.WriteAllText(Path.Combine(configDir, "com.modauthor.repomarkethub.cfg"),
            "[BlackMarket]\nUnlockCostK = 0\nRareBoxUnlockChance = 0\n");
        RepoMarketHub.Example.Program.Boot(dataDir);
    }

    public static void Steps(int frames) => RepoMarketHub.Example.Program.Steps(frames);

    /// <summary>A single-player run on its first level, then a two-player room with the local host as actor 1.</summary>
    public static void NewCoopRun(string room)
    {
        PhotonNetwork.OfflineMode = true;
        HostGame.NewRun();
        WaitLevel();
        PhotonNetwork.CreateRoomForTest(room, 1, 2);
        GameManager.instance.SetGameMode(1);
        Steps(2);
    }

    public static void WaitLevel() => RepoMarketHub.Example.Program.WaitLevel();

    public static void Extract() => RepoMarketHub.Example.Program.Extract();

    /// <summary>Aims at a terminal button from one metre in front of it and presses the interact key (the program's aim + press).</summary>
    public static void Press(int syncId, int framesAfter = 2)
    {
        var button = UnityEngine.Object.FindObjectsByType<RepoMarketHub.UI.HubScreenButton>(FindObjectsSortMode.None)
            .First(b => b.SyncId == syncId && b.gameObject.activeInHierarchy);
        Vector3 target = button.GetComponent<Collider>().bounds.center;
        Camera.main.transform.position = target - button.transform.forward * 1f;
        Camera.main.transform.LookAt(target);
        Steps(2);
        EngineLoop.SetKey(KeyCode.E, true);
        Steps(1);
        EngineLoop.SetKey(KeyCode.E, false);
        Steps(framesAfter);
    }

    public static void BackToSinglePlayer()
    {
        PhotonNetwork.OfflineMode = true;
        GameManager.instance.SetGameMode(0);
        Steps(2);
    }
}

[Collection("InProcess")]
public class CoopSyncTests
{
    /// <summary>The mod's events sent since index <paramref name="from"/> to <paramref name="actor"/>.</summary>
    private static List<object[]> SentTo(int actor, int from, MarketNetOp op) =>
        PhotonNetwork.SentEvents.Skip(from)
            .Where(e => e.Code == MarketSync.PhotonEventCode && e.TargetActors.Contains(actor)
                        && e.Content is object[] data && Convert.ToByte(data[0]) == (byte)op)
            .Select(e => (object[])e.Content).ToList();

    private static HubSnapshot Snapshot(object[] packet)
    {
        using var gz = new GZipStream(new MemoryStream((byte[])packet[1]), CompressionMode.Decompress);
        using var reader = new StreamReader(gz, Encoding.UTF8);
        return JsonConvert.DeserializeObject<HubSnapshot>(reader.ReadToEnd())!;
    }

    /// <summary>A client's terminal UI packet (the wire layout MarketSync reads): tab and pointer, client sequences 1.</summary>
    private static object[] ClientUi(int tab, int hoveredSyncId) => new object[]
    {
        (byte)MarketNetOp.TerminalUiSync, (byte)(UiSyncMask.Tab | UiSyncMask.Pointer), 0, 2, "Client", tab, 0f, 0f, "",
        0, 0, 1, hoveredSyncId, 0.25f, 0.5f, true, 1, 1, 0, 0, 0, 0, false,
    };

    [Fact]
    public void Host_RunsClientRequests_AndSyncsSnapshotUiAndNoticesToClients()
    {
        try
        {
            InProcessGame.NewCoopRun("coop");
            InProcessGame.Extract();
            HostGame.FinishLevelTo(true);
            InProcessGame.WaitLevel();
            var state = MarketSync.Instance.CurrentState;
            Assert.NotEmpty(state.Warehouse);
            int mark = PhotonNetwork.SentEvents.Count;

            // A client asks to sell an item: the host sells it and sends the new snapshot.
            var sold = state.Warehouse.First(i => !i.IsSealedCryptoCase);
            PhotonNetwork.DeliverEvent(MarketSync.PhotonEventCode, new object[] { (byte)MarketNetOp.RequestSellItem, sold.Id }, 2);
            InProcessGame.Steps(2);
            var synced = Snapshot(SentTo(2, mark, MarketNetOp.SyncSnapshot).Last());
            Assert.DoesNotContain(synced.Warehouse, i => i.Id == sold.Id);
            Assert.Equal(MarketSync.Instance.CurrentState.Warehouse.Count, synced.Warehouse.Count);
            Assert.Contains(synced.Ticker, t => t.MessageEn.Contains("Player #2 sold " + sold.DisplayNameEn));

            // The client switches the shared tab and points at a button: the host applies both and acks.
            PhotonNetwork.DeliverEvent(MarketSync.PhotonEventCode, ClientUi(1, 7), 2);
            InProcessGame.Steps(2);
            var ui = MarketSync.Instance.TerminalUi;
            Assert.Equal(1, ui.ActiveTab);
            Assert.Equal(2, ui.LastUpdatedByActor);
            Assert.Equal(7, ui.RemotePointers[2].HoveredButtonSyncId);
            Assert.Contains(SentTo(2, mark, MarketNetOp.TerminalUiSync), p => (int)p[19] == 2 && (int)p[20] == 1);

            // The client buys the paid unlock: everyone gets the HUD notice.
            PhotonNetwork.DeliverEvent(MarketSync.PhotonEventCode, new object[] { (byte)MarketNetOp.RequestUnlockBlackMarket, "" }, 2);
            InProcessGame.Steps(2);
            Assert.True(MarketSync.Instance.CurrentState.BlackMarketUnlocked);
            var notice = SentTo(2, 0, MarketNetOp.ShowHudNotice).Last();
            Assert.Contains("BLACK MARKET ACCESS UNLOCKED!", (string)notice[1]);

            // A late joiner spawns: it gets the snapshot and the terminal's shared UI baseline.
            var late = PhotonNetwork.AddPlayerForTest(3, "Late");
            int lateMark = PhotonNetwork.SentEvents.Count;
            NetworkManager.instance.PlayerSpawnedRPC(new PhotonMessageInfo(late, 0, null));
            Assert.Equal(MarketSync.Instance.CurrentState.Warehouse.Count, Snapshot(SentTo(3, lateMark, MarketNetOp.SyncSnapshot).Single()).Warehouse.Count);
            var baseline = SentTo(3, lateMark, MarketNetOp.TerminalUiSync).Single();
            Assert.Equal((byte)UiSyncMask.All, (byte)baseline[1]);
            Assert.Equal(1, (int)baseline[5]);

            // The same packets, received by a client (local actor 2, host 1): it applies the snapshot and shows the notice.
            var hostSnapshot = SentTo(2, 0, MarketNetOp.SyncSnapshot).Last();
            PhotonNetwork.CreateRoomForTest("coop-client", 2, 1);
            InProcessGame.Steps(30);
            Assert.Contains(PhotonNetwork.SentEvents.Skip(lateMark), e => e.TargetActors.SequenceEqual(new[] { 1 })
                && e.Content is object[] d && Convert.ToByte(d[0]) == (byte)MarketNetOp.RequestSnapshot);
            MarketSync.Instance.ReplaceState(new HubSnapshot());
            var messages = new List<string>();
            Application.LogCallback log = (text, _, _) => messages.Add(text);
            Application.logMessageReceived += log;
            try
            {
                PhotonNetwork.DeliverEvent(MarketSync.PhotonEventCode, hostSnapshot, 1);
                PhotonNetwork.DeliverEvent(MarketSync.PhotonEventCode, notice, 1);
            }
            finally
            {
                Application.logMessageReceived -= log;
            }

            Assert.True(MarketSync.Instance.ClientSyncedThisScene);
            Assert.Equal(Snapshot(hostSnapshot).Warehouse.Count, MarketSync.Instance.CurrentState.Warehouse.Count);
            Assert.Contains("[ui] big message: BLACK MARKET ACCESS UNLOCKED!", messages);
        }
        finally
        {
            InProcessGame.BackToSinglePlayer();
        }
    }

    [Fact]
    public void Extraction_SendsOneSnapshotForTheWholeHaul()
    {
        try
        {
            InProcessGame.NewCoopRun("haul");
            int mark = PhotonNetwork.SentEvents.Count;
            InProcessGame.Extract();

            int stored = MarketSync.Instance.CurrentState.Warehouse.Count;
            Assert.True(stored > 1);
            var counts = SentTo(2, mark, MarketNetOp.SyncSnapshot).Select(p => Snapshot(p).Warehouse.Count).ToList();
            // A sealed crypto case is sent as soon as it is stored; the valuables go in one snapshot after the haul.
            int cases = MarketSync.Instance.CurrentState.Warehouse.Count(i => i.IsSealedCryptoCase);
            Assert.Equal(1 + cases, counts.Count(c => c > 0));
            Assert.Equal(stored, counts.Last());
        }
        finally
        {
            InProcessGame.BackToSinglePlayer();
        }
    }
}
