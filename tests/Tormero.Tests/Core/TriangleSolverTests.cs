/*
 * Checks the geometry solvers against known results: a 7-8-9 triangle solved from three sides must
 * match the same triangle solved from two sides and the angle between them, and circle
 * intersections are counted for nested and overlapping circles.
 */
using Tormero.Core;

namespace Tormero.Tests.Core;

public class TriangleSolverTests
{
    [Fact]
    public void Three_sides_give_the_same_angles_and_area_as_two_sides_and_the_angle_between_them()
    {
        Assert.True(TriangleSolver.TriangleSss(7, 8, 9, out double? a, out double? between, out double? c, out double? sss));
        // angleB lies between AB and BC; the other two angles agree as well.
        Assert.True(TriangleSolver.TriangleSas(7, between, 8, out double? sasA, out _, out double? sasC, out double? sas));
        Assert.Equal(sasA!.Value, a!.Value, 9);
        Assert.Equal(sasC!.Value, c!.Value, 9);
        Assert.Equal(sas!.Value, sss!.Value, 9);
        // Heron's formula gives this area: s = 12, so 12·5·4·3 = 720.
        Assert.Equal(Math.Sqrt(720), sss.Value, 9);
    }

    [Fact]
    public void A_middle_ordinate_beyond_the_radius_gives_the_arc_past_a_half_circle()
    {
        // Three quarters of a circle: M = R (1 - cos 135°).
        var curve = new CurveSolver { Radius = 100, MidOrdinate = 100 * (1 - Math.Cos(0.75 * Math.PI)) };
        Assert.True(curve.Solve());
        Assert.Equal(1.5 * Math.PI, curve.Delta!.Value, 9);
        // Arc length is R·Delta, so 100 · 1.5π = 150π.
        Assert.Equal(150 * Math.PI, curve.Length!.Value, 6);
    }

    [Fact]
    public void A_circle_inside_another_meets_it_nowhere()
    {
        // The centres are 1 apart and 1 + 2 = 3 < 10, so the small circle lies wholly inside the
        // large one.
        Assert.Empty(VectorMath.ArcXArc(new Location(0, 0, 0), 10, new Location(1, 0, 0), 2));
        // The centres are 6 apart, which lies between 0 and 5 + 5, so the circles cross at two
        // points.
        Assert.Equal(2, VectorMath.ArcXArc(new Location(0, 0, 0), 5, new Location(6, 0, 0), 5).Count);
    }
}
