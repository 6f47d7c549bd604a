/*
 * Tests the static rules in InteractionRules and the TouchLatch state machine directly, with no
 * engine or host, so each case pins one boundary or one mapping value.
 */
using TormeroDeskFix;
using Xunit;

namespace Tormero.Tests.Plugins;

/// <summary>The plain rules under TormeroDeskFix's touch, pointer, hoop and label handling.</summary>
public sealed class InteractionRulesTests
{
    /// <summary>
    /// Each case moves a point from (x, ay, 0) to (x, by, 0) past a ring of radius 0.2; x = 0.1
    /// lies inside the ring and x = 0.3 outside it.
    /// </summary>
    [Theory]
    [InlineData(1f, -1f, .1f, true)]     // crosses the plane downward inside the ring
    [InlineData(1f, -1f, .3f, false)]    // crosses outside the ring
    [InlineData(-1f, 1f, .1f, false)]    // upward is no basket
    [InlineData(0f, -1f, .1f, false)]    // starting on the plane is no crossing
    public void A_hoop_counts_only_a_downward_crossing_inside_its_radius(float ay, float by, float x, bool crossed) =>
        Assert.Equal(crossed, InteractionRules.CrossedHoop(x, ay, 0, x, by, 0, .2f));

    [Fact]
    public void The_nearest_gripping_hand_in_reach_is_selected_and_a_tie_goes_left()
    {
        // Right at 0.10 beats left at 0.15; at an equal 0.10 the left hand wins; a left hand that
        // is not gripping is ignored even when nearer; left at exactly the 0.16 reach is out, so
        // the reach is exclusive.
        Assert.Equal(1, InteractionRules.SelectHand(true, true, .15f, .10f, .16f));
        Assert.Equal(0, InteractionRules.SelectHand(true, true, .10f, .10f, .16f));
        Assert.Equal(1, InteractionRules.SelectHand(false, true, .05f, .10f, .16f));
        Assert.Equal(-1, InteractionRules.SelectHand(true, true, .16f, .2f, .16f));
    }

    [Fact]
    public void A_pointer_reaches_a_plane_only_from_the_front_and_within_range()
    {
        // 0.3 over 0.5 gives the expected 0.6 inside the 1.2 range, while 1 over 0.5 would give 2,
        // which is past it.
        Assert.True(InteractionRules.TryPlaneDistance(-.3f, .5f, 1.2f, out float d));
        Assert.Equal(.6f, d, 4);
        Assert.False(InteractionRules.TryPlaneDistance(.05f, .5f, 1.2f, out _));   // behind the glass
        Assert.False(InteractionRules.TryPlaneDistance(-.3f, .02f, 1.2f, out _));  // nearly parallel
        Assert.False(InteractionRules.TryPlaneDistance(-1f, .5f, 1.2f, out _));    // out of range
    }

    [Fact]
    public void A_fast_finger_crossing_the_front_plane_is_caught_at_the_crossing_point()
    {
        // The finger moves from z −0.1 to 0.1 and crosses z = 0 halfway, so x and y are half of
        // 0.2 and 0.4; moving the other way gives no hit.
        Assert.True(InteractionRules.FrontCrossing(0, 0, -.1f, .2f, .4f, .1f, 0, out float x, out float y));
        Assert.Equal(.1f, x, 4); Assert.Equal(.2f, y, 4);
        Assert.False(InteractionRules.FrontCrossing(0, 0, .1f, 0, 0, -.1f, 0, out _, out _));
        // x = 0.06 is inside and x = 0.061 outside, so with these arguments the pad edge sits at
        // exactly 0.06 and counts as inside.
        Assert.True(InteractionRules.InPad(.06f, 0, 0, .1f, .1f, .01f, -.08f, .05f));
        Assert.False(InteractionRules.InPad(.061f, 0, 0, .1f, .1f, .01f, -.08f, .05f));
    }

    [Fact]
    public void Wheel_picker_and_label_colours_map_as_the_menu_shows_them()
    {
        InteractionRules.WheelColour(.5f, 1f, out float hue, out float saturation);
        Assert.Equal(.25f, hue, 4); Assert.Equal(1f, saturation, 4);
        InteractionRules.WheelColour(0, 0, out _, out saturation);
        Assert.Equal(1f, saturation);
        Assert.Equal(.5f, InteractionRules.NormalizedAxis(1, 0));
        Assert.Equal(1f, InteractionRules.NormalizedAxis(.2f, .3f));
        Assert.Equal(.86f, InteractionRules.ReadableChannel(.5f), 4);
        Assert.Equal(1f, InteractionRules.ReadableChannel(float.NaN));
    }

    [Theory]
    [InlineData(" SteamVR ", "STEAM")]
    [InlineData("quest3s", "QUEST")]
    [InlineData("oculus", "META")]
    [InlineData("rift", "META PC")]
    [InlineData("pico", "OTHER")]
    [InlineData("", "UNAVAILABLE")]
    public void Platform_labels_are_normalised(string raw, string label) => Assert.Equal(label, InteractionRules.PlatformLabel(raw));

    [Fact]
    public void A_touch_latch_fires_once_per_touch_and_only_after_leaving_the_release_zone()
    {
        // Each Step takes whether the finger touches and whether it is still in the release zone;
        // the latch arms only on a step where both are false.
        var latch = new TouchLatch();
        Assert.False(latch.Step(true, true));   // a board launched under the finger does not fire
        Assert.False(latch.Step(false, false));
        Assert.True(latch.Step(true, true));
        Assert.False(latch.Step(true, true));   // held: no repeat
        Assert.False(latch.Step(false, true));  // still near: not re-armed
        Assert.False(latch.Step(true, true));
        Assert.False(latch.Step(false, false));
        // Reset disarms the latch as if it were new, so the next touch does not fire.
        latch.Reset();
        Assert.False(latch.Step(true, true));
    }
}
