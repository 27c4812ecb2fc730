using System.Linq;
using RepoMarketHub.Networking;
using RepoMarketHub.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace RepoMarketHub.Tests;

/// <summary>
/// Terminal input by the left mouse button, which the start program has no command for, so this runs in the shared
/// in-process game (see CoopSyncTests): the camera's centre ray aims, the stand-in mouse presses and holds.
/// </summary>
[Collection("InProcess")]
public class TerminalPointerTests
{
    private static HubTerminalController Terminal => Object.FindFirstObjectByType<HubTerminalController>();

    private static RectTransform Part(string name) =>
        Terminal.GetComponentsInChildren<RectTransform>(true).First(t => t.name == name);

    /// <summary>A new run's first level, optionally extracted, then the shop with its terminal.</summary>
    private static void EnterShop(bool extract)
    {
        InProcessGame.BackToSinglePlayer();
        HostGame.NewRun();
        InProcessGame.WaitLevel();
        if (extract) InProcessGame.Extract();
        HostGame.FinishLevelTo(true);
        InProcessGame.WaitLevel();
    }

    /// <summary>Puts the camera 1 m in front of a screen point and aims its centre ray at it.</summary>
    private static void AimAt(Vector3 target, Vector3 screenForward)
    {
        var cam = Camera.main;
        cam.transform.position = target - screenForward * 1f;
        cam.transform.LookAt(target);
    }

    [Fact]
    public void LeftMouseClick_OnATabButton_SwitchesTheTab()
    {
        EnterShop(extract: false);
        var tab = Object.FindObjectsByType<HubScreenButton>(FindObjectsSortMode.None)
            .First(b => b.SyncId == 1 && b.gameObject.activeInHierarchy); // Live Market tab
        AimAt(tab.GetComponent<Collider>().bounds.center, tab.transform.forward);
        InProcessGame.Steps(2);
        Assert.True(Part("WarehousePanel").gameObject.activeSelf);

        Mouse.current.leftButton.SetPressed(true);
        InProcessGame.Steps(1);
        Mouse.current.leftButton.SetPressed(false);
        InProcessGame.Steps(2);

        Assert.True(Part("MarketPanel").gameObject.activeSelf);
        Assert.False(Part("WarehousePanel").gameObject.activeSelf);
    }

    [Fact]
    public void HeldMouseDrag_InsideTheWarehouseViewport_ScrollsTheList_AndPressesNoCard()
    {
        EnterShop(extract: true);
        int stored = MarketSync.Instance.CurrentState.Warehouse.Count;
        Assert.True(stored >= 7, $"only {stored} cards"); // four rows of two: 318 px to scroll below the 410 px viewport
        var viewport = Part("WhViewport");
        var content = Part("WhContent");
        // The press starts on the first card's Sell button; a point `up` canvas pixels above where it starts.
        var sell = Object.FindObjectsByType<HubScreenButton>(FindObjectsSortMode.None).First(b => b.SyncId == 1000);
        Vector3 start = viewport.InverseTransformPoint(sell.GetComponent<Collider>().bounds.center);
        Vector3 Point(float up) => viewport.TransformPoint(start + new Vector3(0f, up, 0f));
        AimAt(Point(0f), viewport.forward);
        InProcessGame.Steps(2);
        Assert.Equal(0f, content.anchoredPosition.y);

        try
        {
            Mouse.current.leftButton.SetPressed(true);
            InProcessGame.Steps(1);
            // Up the screen by 150 px: the first 15 px only start the drag (14 px threshold), the rest scroll the list.
            for (int i = 1; i <= 10; i++)
            {
                Camera.main.transform.LookAt(Point(15f * i));
                InProcessGame.Steps(1);
            }
            Assert.InRange(content.anchoredPosition.y, 130f, 140f);

            // Back down to the Sell button while still held: the list follows back to its top.
            for (int i = 9; i >= 0; i--)
            {
                Camera.main.transform.LookAt(Point(15f * i));
                InProcessGame.Steps(1);
            }
            Assert.Equal(0f, content.anchoredPosition.y);
        }
        finally
        {
            Mouse.current.leftButton.SetPressed(false);
        }
        InProcessGame.Steps(60);

        // Released over the Sell button it started on: a drag, not a tap, so nothing is sold.
        Assert.Equal(stored, MarketSync.Instance.CurrentState.Warehouse.Count);
    }
}
