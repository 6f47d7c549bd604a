/*
 * Loads only the core TORMERO assembly into GameHost and checks its startup files, the delayed
 * desk build, the thrown disk opening the hologram, per-route parkour records and settings
 * recovery from a backup. The constructor creates the host without loading it, so a test can seed
 * files under root before calling Start. Press and GrabAndThrow drive the simulated right hand
 * through the shared Engine clock, and Dispose resets that clock and deletes the root.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ExampleHost;
using Tormero;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace Tormero.Tests.Plugins;

/// <summary>The TORMERO plugin run by the example host on the Unity stand-in.</summary>
[Collection("Unity stand-in")]
public sealed class PluginTests : IDisposable
{
    const float Frame = 1f / 60f;
    readonly string root = Path.Combine(Path.GetTempPath(), "tormero-plugin-" + Guid.NewGuid().ToString("N"));
    readonly GameHost host;

    public PluginTests() { host = new GameHost(root); }

    public void Dispose() { Engine.Reset(); Directory.Delete(root, true); }

    TormeroPlugin Start()
    {
        host.Load(new[] { typeof(TormeroPlugin).Assembly });
        return (TormeroPlugin)host.Plugins.Single();
    }

    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);

    /// <summary>Touches a hologram button with the right hand, then takes the hand away.</summary>
    void Press(string label)
    {
        // The button is found by its BoxCollider's name, so each label must name exactly one
        // collider.
        var button = UnityEngine.Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).Single(c => c.name == label).transform;
        Vector3 rest = host.Right.position;
        host.Right.position = button.position;
        // A single frame of contact is enough here, followed by 0.4 s with the hand away from the
        // button.
        Engine.Step(Frame);
        host.Right.position = rest;
        Engine.Run(.4f);
    }

    void GrabAndThrow(TormeroPlugin plugin)
    {
        var disk = Field<GameObject>(plugin, "disk").transform;
        host.Right.position = disk.position;
        GameHost.Grip(XRNode.RightHand, true);
        Engine.Step(Frame);
        // The grab must register on the first frame, with the hand exactly on the disk.
        Assert.True(Field<bool>(plugin, "held"));
        for (int i = 0; i < 12; i++) { host.Right.position += (Vector3.up - host.Head.forward) * (2f * Frame); Engine.Step(Frame); }
        GameHost.Grip(XRNode.RightHand, false);
        Engine.Run(.5f);
    }

    [Fact]
    public void Startup_writes_settings_and_folders_then_builds_the_desk_at_its_position()
    {
        Start();
        string tormero = Path.Combine(root, "Tormero");
        Assert.True(File.Exists(Path.Combine(tormero, "Settings.json")));
        Assert.True(Directory.Exists(Path.Combine(tormero, "Voices", "Female")));
        Assert.True(Directory.Exists(Path.Combine(tormero, "Photos")));
        Engine.Run(1.5f);
        // Nothing is built at 1.5 s; the desk appears by 3.1 s and must sit at the position and
        // yaw that Settings.json holds.
        Assert.Null(GameObject("TORMERO desk"));
        Engine.Run(1.6f);
        var saved = JsonUtility.FromJson<Preferences>(File.ReadAllText(Path.Combine(tormero, "Settings.json")));
        var desk = GameObject("TORMERO desk").transform;
        Assert.Equal(saved.deskPosition, desk.position);
        Assert.Equal(saved.deskYaw, desk.eulerAngles.y, 2);
        Assert.Empty(Engine.Errors);
    }

    /// <summary>
    /// Returns the first transform with the exact name, or null when there is none, which the check
    /// for a missing desk relies on.
    /// </summary>
    static GameObject GameObject(string name) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.gameObject;

    [Fact]
    public void Grabbing_and_throwing_the_disk_opens_the_hologram_menu()
    {
        var plugin = Start();
        Engine.Run(3.1f);
        Assert.False(Field<bool>(plugin, "menuOpen"));
        GrabAndThrow(plugin);
        Assert.True(Field<bool>(plugin, "menuOpen"));
        Assert.True(GameObject("TORMERO hologram").activeSelf);
        Assert.NotNull(GameObject("Panel Home"));
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void Parkour_timer_keeps_the_fastest_run_per_route()
    {
        var plugin = Start();
        Engine.Run(3.1f);
        GrabAndThrow(plugin);
        Press("Timer");
        Vector3 start = GameHost.Ledge + new Vector3(0, 0, -3), finish = start + new Vector3(4, 0, 0);
        host.StandAt(start, 0); Press("Set start here");
        host.StandAt(finish, 0); Press("Set finish here");
        // cfg is fetched once, so later reads see new records only while the plugin keeps updating
        // this same Preferences object.
        var cfg = Field<Preferences>(plugin, "cfg");
        float Run(float seconds)
        {
            Press("Arm / retry");
            host.StandAt(start, 0); Engine.Step(Frame);
            Engine.Run(seconds);
            host.StandAt(finish, 0); Engine.Step(Frame);
            // Single also checks that repeated runs on one route keep just one record.
            return cfg.records.Single().seconds;
        }
        float first = Run(1f);
        Assert.StartsWith("New best: ", Field<string>(plugin, "status"));
        // The 1 s wait plus the one-frame steps at start and finish puts the time between 0.99 and
        // 1.05.
        Assert.InRange(first, .99f, 1.05f);
        // A slower 2 s run leaves the record at the first time and reports Finished instead; the
        // 0.5 s run after it replaces the record.
        Assert.Equal(first, Run(2f));
        Assert.StartsWith("Finished: ", Field<string>(plugin, "status"));
        Assert.InRange(Run(.5f), .49f, .55f);
        // After 0.8 s more, the file on disk must hold the same best time.
        Engine.Run(.8f);
        var saved = JsonUtility.FromJson<Preferences>(File.ReadAllText(Path.Combine(root, "Tormero", "Settings.json")));
        Assert.Equal(cfg.records.Single().seconds, saved.records.Single().seconds);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void Damaged_settings_are_restored_from_the_backup_and_written_back()
    {
        string tormero = Path.Combine(root, "Tormero");
        Directory.CreateDirectory(tormero);
        var backup = new Preferences { theme = 7, deskPlaced = true, deskPlacementVersion = 1, deskPosition = GameHost.Ledge + new Vector3(1, .3f, 0), deskYaw = 45 };
        // Settings.json is cut off mid-value so it cannot parse, while the backup holds a complete
        // placed-desk state with theme 7.
        File.WriteAllText(Path.Combine(tormero, "Settings.json"), "{ \"schema\": 1, \"theme\": ");
        File.WriteAllText(Path.Combine(tormero, "Settings.json.bak"), JsonUtility.ToJson(backup));
        var plugin = Start();
        var cfg = Field<Preferences>(plugin, "cfg");
        // The theme reads 2 although the backup holds 7, while the backup's desk position is
        // written back to Settings.json.
        Assert.Equal(2, cfg.theme);
        Assert.Equal(backup.deskPosition, JsonUtility.FromJson<Preferences>(File.ReadAllText(Path.Combine(tormero, "Settings.json"))).deskPosition);
        Engine.Run(3.1f);
        Assert.Equal(backup.deskPosition, GameObject("TORMERO desk").transform.position);
    }
}
