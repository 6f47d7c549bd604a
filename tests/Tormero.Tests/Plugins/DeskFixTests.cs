/*
 * Loads the desk-fix and core TORMERO assemblies into one GameHost, advances the shared Engine
 * clock, and moves a simulated right hand to check the desk legs, the wider grab reach, the
 * upgrade's Harmony patch and extra objects, and the hologram controls. Each instance gets its own
 * temp root and runs the engine for 3.6 s in its constructor, so the desk exists before any test
 * body runs. Dispose resets the engine and deletes the root. Throw opens the menu and must run
 * before any test that touches a hologram control.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using ExampleHost;
using HarmonyLib;
using Tormero;
using TormeroDeskFix;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace Tormero.Tests.Plugins;

/// <summary>Both plugins run by the example host, as BepInEx loads them.</summary>
[Collection("Unity stand-in")]
public sealed class DeskFixTests : IDisposable
{
    const float Frame = 1f / 60f;
    /// <summary>
    /// A fresh GUID per instance keeps each test's Tormero folder, with its diagnostics, photos and
    /// ghosts, apart from every other run.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "tormero-deskfix-" + Guid.NewGuid().ToString("N"));
    readonly GameHost host;
    readonly TormeroPlugin core;

    public DeskFixTests()
    {
        host = new GameHost(root);
        // Both assemblies go through one Load call, and the Single call on the next line fails
        // unless exactly one TormeroPlugin comes up.
        host.Load(new[] { typeof(DeskFix).Assembly, typeof(TormeroPlugin).Assembly });
        core = host.Plugins.OfType<TormeroPlugin>().Single();
        // PluginTests finds no desk after 1.5 s but finds one after 3.1 s, so 3.6 s starts every
        // test with the desk already built.
        Engine.Run(3.6f);
    }

    public void Dispose() { Engine.Reset(); Directory.Delete(root, true); }

    /// <summary>
    /// Reads a non-public instance field by name; a wrong name makes GetField return null so the
    /// GetValue call throws, and a wrong T fails the cast.
    /// </summary>
    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

    static Transform[] Named(string name) => Resources.FindObjectsOfTypeAll(typeof(Transform)).Cast<Transform>().Where(t => t.name == name).ToArray();

    /// <summary>
    /// Grips the disk where it lies, drags it for 12 frames, lets go, then places the player by the
    /// ledge so the thrown disk can open the menu.
    /// </summary>
    void Throw()
    {
        host.Right.position = Field<GameObject>(core, "disk").transform.position;
        GameHost.Grip(XRNode.RightHand, true);
        Engine.Step(Frame);
        // Each frame adds (up − forward) × 2/60, so 12 frames move the hand 0.4 × (up − forward)
        // in 0.2 s.
        for (int i = 0; i < 12; i++) { host.Right.position += (Vector3.up - host.Head.forward) * (2f * Frame); Engine.Step(Frame); }
        GameHost.Grip(XRNode.RightHand, false);
        // The player stands 0.75 from Ledge along −Z turned by the given yaw, and StandAt receives
        // that same angle.
        host.StandAt(GameHost.Ledge + Quaternion.Euler(0, 98.05786f, 0) * new Vector3(0, 0, -.75f), 98.05786f);
        Engine.Run(1.5f);
    }

    [Fact]
    public void Desk_legs_are_stretched_down_to_the_floor()
    {
        var legs = Named("Brushed steel leg");
        Assert.Equal(4, legs.Length);
        // The local point half a unit below each leg's origin, taken to world space, must match
        // Ledge height to three decimals.
        foreach (var leg in legs) Assert.Equal(GameHost.Ledge.y, leg.TransformPoint(new Vector3(0, -.5f, 0)).y, 3);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void A_grab_runs_the_grip_fix_and_writes_its_diagnostics()
    {
        var disk = Field<GameObject>(core, "disk").transform;
        // 28 cm is past the core's own 22 cm reach, inside the grip fix's 32 cm.
        host.Right.position = disk.position - host.Head.forward * .28f;
        GameHost.Grip(XRNode.RightHand, true);
        // The grip stays closed for the whole 2.1 s, by which time the diagnostics file must exist
        // and show the hold.
        Engine.Run(2.1f);
        Assert.True(Field<bool>(core, "held"));
        string text = File.ReadAllText(Path.Combine(root, "Tormero", "GrabDiagnostics.txt"));
        Assert.Contains("right grip: True", text);
        Assert.Contains("Holding: True", text);
    }

    [Fact]
    public void The_upgrade_patches_the_core_builds_its_extras_and_opens_its_own_menu()
    {
        var upgrade = TormeroUpgrade.Current;
        Assert.False(Field<bool>(upgrade, "failed"));
        // Single fails on a duplicate as well as on a missing object, so each extra must be built
        // exactly once.
        foreach (string name in new[] { "TORMERO experience", "TORMERO extras", "Desk trophies", "Holographic note", "Best run ghost", "TORMERO desk games", "Hologram pet", "TORMERO phone" })
            Assert.Single(Named(name));
        // The prefix is matched by its Harmony owner id, which tells it apart from any other patch
        // on BuildMenu.
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(TormeroPlugin), "BuildMenu"));
        Assert.Contains(patches.Prefixes, p => p.owner == "com.tormero.experience.1.1");
        Throw();
        Assert.True(Field<bool>(core, "menuOpen"));
        Assert.Single(Named("TORMERO angular interface"));
        Assert.False(Field<bool>(upgrade, "failed"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void A_photo_from_the_hologram_is_taken_after_its_countdown()
    {
        Throw();
        var button = Named("Control PHOTO").Single();
        Vector3 rest = host.Right.position;
        host.Right.position = button.position;
        Engine.Run(3 * Frame);
        host.Right.position = rest;
        string photos = Path.Combine(root, "Tormero", "Photos");
        // After 2.5 s no file exists yet, and after one more second a single PNG does, so the shot
        // lands between 2.5 and 3.5 s after the press.
        Engine.Run(2.5f);
        Assert.Empty(Directory.GetFiles(photos));
        Engine.Run(1f);
        Assert.Single(Directory.GetFiles(photos, "*.png"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void A_pin_runs_the_feature_it_names_not_the_one_at_its_position()
    {
        Throw();
        Touch(Named("Control SETTINGS").Single());
        Assert.Equal("Settings", Field<string>(core, "panel"));
        Assert.Empty(Engine.Errors);
    }

    /// <summary>Touches a hologram control with the right hand, then takes the hand away.</summary>
    void Touch(Transform control)
    {
        Vector3 rest = host.Right.position;
        host.Right.position = control.position;
        Engine.Run(3 * Frame);
        host.Right.position = rest;
        Engine.Run(.8f);
    }

    /// <summary>
    /// Matches a TextMesh by its exact text and returns its parent, the row carrying that label;
    /// Single throws when the label appears zero or several times.
    /// </summary>
    static Transform Row(string label) => Resources.FindObjectsOfTypeAll(typeof(TextMesh)).Cast<TextMesh>().Single(t => t.text == label).transform.parent;

    [Fact]
    public void A_home_switch_keeps_the_hologram_answering()
    {
        Throw();
        var wind = Field<BepInEx.Configuration.ConfigEntry<bool>>(TormeroUpgrade.Current, "windEnabled");
        bool before = wind.Value;
        Touch(Row("Wind effects"));
        Assert.NotEqual(before, wind.Value);
        Touch(Row("Parkour timer"));
        Assert.Single(Named("Control START\nSET HERE"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void The_timer_page_sets_markers_and_a_best_run_keeps_its_ghost_and_trophy()
    {
        Throw();
        Touch(Row("Parkour timer"));
        Vector3 start = GameHost.Ledge + new Vector3(0, 0, -3), finish = start + new Vector3(4, 0, 0);
        host.StandAt(start, 0); Touch(Named("Control START\nSET HERE").Single());
        host.StandAt(finish, 0); Touch(Named("Control FINISH\nSET HERE").Single());
        Touch(Named("Control RUN\nARM / RETRY").Single());
        host.StandAt(start, 0); Engine.Step(Frame);
        Engine.Run(1f);
        host.StandAt(finish, 0); Engine.Run(.2f);
        Assert.StartsWith("New best: ", Field<string>(core, "status"));
        Assert.Single(Directory.GetFiles(Path.Combine(root, "Tormero", "Ghosts"), "*.json"));
        Assert.Single(Named("Trophy 1"));
        Touch(Named("Control TIMER\nRESET").Single());
        Assert.Equal("Timer reset", Field<string>(core, "status"));
        Assert.Empty(Engine.Errors);
    }
}
