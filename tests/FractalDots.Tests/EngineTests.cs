/*
 * Unit tests for the chaos-game engine and its helpers, with no UI involved. They cover plotting
 * through ChaosEngine within a point budget, the vertex restriction rules, polygon layout, view
 * mapping and zoom, colour packing and colour modes, presets, config normalisation and touch
 * navigation. Engines built with the same constructor arguments give the same picture. Several
 * tests rely on this to compare whole pixel buffers exactly between two runs that reach one state
 * by different routes.
 */
namespace FractalDots.Tests;

public class EngineTests
{
    /// <summary>
    /// Resizes to 121x101, then runs the optional setup, so settings such as the view apply from
    /// the first point. It then asks for 100 steps more than the budget. Warm-up steps are not
    /// counted as plotted, so the extra steps leave room for them before the budget is reached.
    /// </summary>
    private static ChaosEngine Plotted(int budget, Action<ChaosEngine>? before = null)
    {
        var engine = new ChaosEngine(new ChaosConfig { PointBudget = budget }, 7);
        engine.Resize(121, 101);
        before?.Invoke(engine);
        engine.Advance(budget + 100);
        return engine;
    }

    [Fact]
    public void Plots_the_budget_in_the_vertex_colours_after_the_warm_up()
    {
        var engine = new ChaosEngine(new ChaosConfig { PointBudget = 2000, Warmup = 20 }, 1);
        // Steps asked for before Resize are not run at all. The final Iterations of 2020 is the
        // warm-up of 20 plus the budget of 2000, with nothing from these 10.
        Assert.Equal(0, engine.Advance(10));
        engine.Resize(200, 180);
        // After Resize, exactly the 20 warm-up steps run and plot nothing, so every pixel stays 0.
        Assert.Equal(0, engine.Advance(20));
        Assert.All(engine.PixelBuffer, p => Assert.Equal(0u, p));
        // Asking for 5000 steps plots only 2000, because the budget caps the count and then marks
        // the engine complete.
        Assert.Equal(2000, engine.Advance(5000));
        Assert.True(engine.IsComplete);
        Assert.Equal(2020, engine.Iterations);

        // With the default config on a triangle, the set of non-zero pixels is exactly the three
        // ByVertex colours.
        var colors = ChaosColors.ForVertices(3, ColorMode.ByVertex, 0, 0);
        var drawn = engine.PixelBuffer.Where(p => p != 0).ToHashSet();
        Assert.Equal(colors.ToHashSet(), drawn);

        // A picker that always returns 2, together with Warmup 0, makes one step predictable: the
        // position moves toward attractor 2 by ratio 0.5.
        var fixedPick = new ChaosEngine(new ChaosConfig { Warmup = 0 }, 1, _ => 2);
        fixedPick.Resize(200, 180);
        var start = new Vec2(50, 60);
        fixedPick.SetPosition(start);
        Assert.Equal(1, fixedPick.Advance(1));
        Assert.Equal(ChaosStep.Next(start, fixedPick.Attractors[2], 0.5), fixedPick.Position);
        Assert.Equal(2, fixedPick.LastPick);
    }

    /// <summary>
    /// Forces Pick to each index from 0 to count-1 in turn and collects the distinct results. A
    /// forced pick that the rule rejects never appears in the set, so the result lists only the
    /// vertices the rule can reach.
    /// </summary>
    private static int[] Allowed(int count, int boundary, int? center, Restriction rule, int? last,
        int? beforeLast = null) =>
        Enumerable.Range(0, count)
            .Select(k => VertexRules.Pick(count, boundary, center, rule, last, beforeLast, _ => k))
            .Distinct().Order().ToArray();

    [Fact]
    public void Restriction_rules_exclude_their_corners()
    {
        Assert.Equal([0, 1, 2, 3], Allowed(4, 4, null, Restriction.None, 1));
        Assert.Equal([0, 1, 2, 3], Allowed(4, 4, null, Restriction.NoRepeat, null));
        Assert.Equal([0, 2, 3], Allowed(4, 4, null, Restriction.NoRepeat, 1));
        // After corner 0 on a square, only 2 remains: both neighbours (1 and 3) and 0 itself are
        // left out.
        Assert.Equal([2], Allowed(4, 4, null, Restriction.NoAdjacent, 0));
        // On a square the corner opposite 0 is 2; a pentagon has no opposite corner, so nothing is
        // excluded.
        Assert.Equal([0, 1, 3], Allowed(4, 4, null, Restriction.NoOpposite, 0));
        Assert.Equal([0, 1, 2, 3, 4], Allowed(5, 5, null, Restriction.NoOpposite, 0));
        // After 3, only 0 is excluded, the next index wrapping round.
        Assert.Equal([1, 2, 3], Allowed(4, 4, null, Restriction.NoClockwiseNeighbor, 3));
        // Two picks of 0 in a row forbid 0 and its neighbours, which leaves 2. With different last
        // picks (0, then 1) there is no limit.
        Assert.Equal([2], Allowed(4, 4, null, Restriction.NoRepeatThenNoNeighbor, 0, 0));
        Assert.Equal([0, 1, 2, 3], Allowed(4, 4, null, Restriction.NoRepeatThenNoNeighbor, 0, 1));
    }

    [Fact]
    public void The_centre_has_no_neighbours_and_no_opposite()
    {
        // Five attractors, four on the boundary with the centre at 4. After corner 0, the centre
        // counts as nobody's neighbour and stays allowed beside 2.
        Assert.Equal([2, 4], Allowed(5, 4, 4, Restriction.NoAdjacent, 0));
        // After the centre, all four corners are allowed but the centre itself is not.
        Assert.Equal([0, 1, 2, 3], Allowed(5, 4, 4, Restriction.NoAdjacent, 4));
        Assert.Equal([0, 1, 2, 3, 4], Allowed(5, 4, 4, Restriction.NoOpposite, 4));
        Assert.Equal([0, 1, 2, 3, 4], Allowed(5, 4, 4, Restriction.NoClockwiseNeighbor, 4));
    }

    [Fact]
    public void A_rule_that_excludes_every_corner_falls_back_to_any_corner()
    {
        // With one corner, NoRepeat would exclude everything, so Pick falls back and returns 0.
        Assert.Equal([0], Allowed(1, 1, null, Restriction.NoRepeat, 0));
        // A picker result of 99 on three attractors still comes back as 0.
        Assert.Equal(0, VertexRules.Pick(3, 3, null, Restriction.None, null, null, _ => 99));
        Assert.Throws<ArgumentOutOfRangeException>(
            () => VertexRules.Pick(0, 0, null, Restriction.None, null, null, _ => 0));
    }

    [Fact]
    public void Layout_places_corners_midpoints_and_centre()
    {
        // Builds a 201x201 box with 4 corners, midpoints and a centre, at rotation 0. Corners and
        // midpoints interleave, giving 8 boundary attractors: corner 1 sits at index 2, the
        // midpoint of corners 0 and 1 at index 1, and the centre last at index 8.
        var layout = PolygonLayout.Build(201, 201, 4, midpoints: true, center: true, 0);
        Assert.Equal(4, layout.Corners.Length);
        Assert.Equal(8, layout.BoundaryCount);
        Assert.Equal(8, layout.CenterIndex);
        Assert.Equal(9, layout.Attractors.Length);
        Assert.Equal(layout.Corners[1], layout.Attractors[2]);
        var (a, b) = (layout.Corners[0], layout.Corners[1]);
        Assert.Equal(new Vec2((a.X + b.X) / 2, (a.Y + b.Y) / 2), layout.Attractors[1]);
        Assert.Equal(layout.Center, layout.Attractors[8]);
        // The first corner is at the top, and the polygon fills the box.
        Assert.Equal(0, a.Y, 6);
        Assert.Equal(100, a.X, 6);
        Assert.Equal(100, layout.Radius, 6);

        Assert.True(PolygonLayout.Contains(layout.Corners, layout.Center));
        // The corners form a diamond, so (5, 5) near the box's corner lies outside it.
        Assert.False(PolygonLayout.Contains(layout.Corners, new Vec2(5, 5)));
        Assert.Null(PolygonLayout.Build(201, 201, 4, false, false, 0).CenterIndex);
    }

    [Fact]
    public void View_changes_restamp_and_hidden_points_wait()
    {
        var moved = Plotted(3000);
        // Changing the view after plotting restamps the recorded points. The result must equal an
        // engine that had the same view from the start.
        moved.SetView(2, 10, -5);
        var ahead = Plotted(3000, e => e.SetView(2, 10, -5));
        Assert.Equal(ahead.PixelBuffer, moved.PixelBuffer);

        var engine = new ChaosEngine(new ChaosConfig { PointBudget = 3000 }, 7);
        engine.Resize(121, 101);
        engine.Advance(2000);
        // With 2000 points plotted, showing 1000 keeps only the first 1000 on the bitmap.
        engine.SetVisible(1000);
        var shown = engine.PixelBuffer.ToArray();
        // Points plotted while some are hidden are recorded but not stamped.
        engine.Advance(2000);
        Assert.Equal(shown, engine.PixelBuffer);
        engine.SetVisible(0);
        Assert.All(engine.PixelBuffer, p => Assert.Equal(0u, p));
        // Showing all 3000 must match an uninterrupted run. The points recorded while hidden are
        // therefore the same ones the uninterrupted run plots.
        engine.SetVisible(3000);
        Assert.Equal(Plotted(3000).PixelBuffer, engine.PixelBuffer);
    }

    [Fact]
    public void Zoom_about_a_focus_keeps_it_fixed_and_the_bitmap_follows()
    {
        double zoom = 1, panX = 0, panY = 0;
        var focus = new Vec2(150, 30);
        var under = focus;
        // At zoom 1 with no pan, the logical point under the focus is the focus itself. After
        // zooming by 2 about (150, 30) on a 200x100 view, mapping that point must land on the
        // focus again.
        ViewMath.ZoomAbout(ref zoom, ref panX, ref panY, 200, 100, 2, focus.X, focus.Y);
        Assert.Equal(2, zoom);
        var after = ViewMath.Map(under, 200, 100, zoom, panX, panY);
        Assert.Equal(focus.X, after.X, 9);
        Assert.Equal(focus.Y, after.Y, 9);

        // A factor of 100 is clamped to MaxZoom.
        ViewMath.ZoomAbout(ref zoom, ref panX, ref panY, 200, 100, 100, 0, 0);
        Assert.Equal(ViewMath.MaxZoom, zoom);

        var logical = new Vec2(20, 70);
        var from = ViewMath.Map(logical, 200, 100, 1.5, 4, -3);
        var to = ViewMath.Map(logical, 200, 100, 3, -20, 8);
        // PlaceBitmap gives the scale and translation that carry a bitmap drawn under the old view
        // onto the new view. Any point drawn at from must end up at to.
        var frame = ViewMath.PlaceBitmap(200, 100, 1.5, 4, -3, 3, -20, 8);
        Assert.Equal(to.X, from.X * frame.Scale + frame.TranslateX, 9);
        Assert.Equal(to.Y, from.Y * frame.Scale + frame.TranslateY, 9);
    }

    [Fact]
    public void Hex_colours_pack_red_in_the_low_byte()
    {
        // #0B0D17 packs to 0xFF170D0B: red 0B in the low byte, green 0D above it, blue 17 next,
        // and alpha FF on top.
        Assert.Equal(0xFF170D0Bu, ChaosColors.FromHex("#0B0D17"));
        Assert.Equal(ChaosColors.FromHex("#C9D4FF"), ChaosColors.FromHex("  c9d4ff "));
        Assert.Equal(((byte)0xC9, (byte)0xD4, (byte)0xFF), ChaosColors.Unpack(ChaosColors.FromHex("#C9D4FF")));
        // Each of these fails the length or hex check in FromHex. For example, "##112233" keeps
        // seven characters after one '#' is stripped.
        foreach (var bad in new[] { "", "   ", "#12345", "#1234567", "#GG0000", "##112233" })
            Assert.Equal(0xFF000000u, ChaosColors.FromHex(bad));
    }

    [Fact]
    public void Vertex_colours_follow_the_colour_mode()
    {
        var byVertex = ChaosColors.ForVertices(3, ColorMode.ByVertex, 0, 0);
        // The fallback hue is i*360/3, giving 0, 120 and 240 degrees, which is pure red, green and
        // blue.
        Assert.Equal(
            [ChaosColors.FromHex("#FF0000"), ChaosColors.FromHex("#00FF00"), ChaosColors.FromHex("#0000FF")],
            byVertex);
        Assert.Equal(byVertex, ChaosColors.ForVertices(3, ColorMode.Random, 0, 0));
        Assert.Equal(byVertex, ChaosColors.ForVertices(3, ColorMode.Density, 0, 0));

        var mono = ChaosColors.FromHex("#C9D4FF");
        Assert.All(ChaosColors.ForVertices(5, ColorMode.Mono, mono, 0), c => Assert.Equal(mono, c));

        // Near a red base hue every colour stays red-led, but no two neighbours match.
        var similar = ChaosColors.ForVertices(6, ColorMode.Similar, 0, 0);
        // Hues are 60*((i+0.5)/6-0.5): -25, -15, -5, 5, 15 and 25 degrees. All lie in the sectors
        // where FromHue keeps red at 255, and each differs from the next.
        Assert.All(similar, c => Assert.Equal(255, ChaosColors.Unpack(c).R));
        Assert.Equal(6, similar.Distinct().Count());
        Assert.All(similar, c => Assert.Equal(0xFF000000u, c & 0xFF000000u));
    }

    [Fact]
    public void Density_brightens_from_the_background_to_white_at_the_peak()
    {
        uint bg = ChaosColors.FromHex("#0B0D17");
        // An unhit pixel or a zero peak gives the background, and count equal to peak gives white.
        Assert.Equal(bg, ChaosColors.Density(0, 10, bg));
        Assert.Equal(bg, ChaosColors.Density(3, 0, bg));
        Assert.Equal(0xFFFFFFFFu, ChaosColors.Density(10, 10, bg));
        // Blue must never fall as the count rises, and must rise at both ends. For count 1 with
        // peak 10, t = ln2/ln11 ≈ 0.289, so blue goes from 23 to 23+232*0.289 ≈ 90.
        var shades = Enumerable.Range(0, 11).Select(n => ChaosColors.Unpack(ChaosColors.Density(n, 10, bg)).B).ToArray();
        Assert.Equal(shades.Order(), shades);
        Assert.True(shades[1] > shades[0] && shades[10] > shades[9]);

        // In Density mode every pixel is coloured: unhit pixels show the default background
        // #0B0D17, the busiest is white, and none stays 0.
        var engine = new ChaosEngine(new ChaosConfig { ColorMode = ColorMode.Density, PointBudget = 20000 }, 3);
        engine.Resize(60, 50);
        engine.Advance(20000);
        Assert.Contains(bg, engine.PixelBuffer);
        Assert.Contains(0xFFFFFFFFu, engine.PixelBuffer);
        Assert.DoesNotContain(0u, engine.PixelBuffer);
    }

    [Fact]
    public void Presets_use_kissing_ratios_and_keep_what_they_do_not_set()
    {
        Assert.Equal(0.5, KissingRatio.For(4), 9);
        Assert.Equal(0.618034, KissingRatio.For(5), 6);
        Assert.Equal(2.0 / 3.0, KissingRatio.For(6), 9);
        Assert.Equal(0.707107, KissingRatio.For(8), 6);
        // Fewer than three corners is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => KissingRatio.For(2));
        Assert.Equal(KissingRatio.For(5), ChaosPresets.All.Single(p => p.Name == "Pentagon kissing").Ratio, 6);

        var keep = new ChaosConfig { Corners = 9, PointBudget = 1234, Background = 0xFF112233, PointSize = 2 };
        // The carpet preset sets corners, ratio and midpoints. Budget, background and point size
        // come from the base config, which itself must stay unchanged.
        var carpet = ChaosPresets.All.Single(p => p.Name == "Sierpinski carpet").ToConfig(keep);
        Assert.Equal((4, 2.0 / 3.0, true, 1234, 0xFF112233u, 2),
            (carpet.Corners, carpet.Ratio, carpet.IncludeMidpoints, carpet.PointBudget, carpet.Background, carpet.PointSize));
        Assert.Equal(9, keep.Corners);
        // Without a base config the first preset starts from a budget of 48,000.
        Assert.Equal(48_000, ChaosPresets.All[0].ToConfig().PointBudget);
    }

    [Fact]
    public void Normalize_clamps_wraps_and_makes_colours_opaque()
    {
        var c = new ChaosConfig
        {
            Corners = 20, Ratio = 0, PointSize = 9, PointBudget = 0, Warmup = -5, Padding = 1,
            RotationDegrees = double.NaN, BaseHue = -30, MonoColor = 0x00123456, Background = 0,
        };
        // Each out-of-range field is pulled back into range. Corners 20 becomes 12, ratio 0
        // becomes 0.05, point size 9 becomes 3, budget 0 becomes 1, warm-up -5 becomes 0, padding
        // 1 becomes 0.4, and a NaN rotation becomes 0. The hue -30 wraps to 330, and both colours
        // gain an opaque alpha byte.
        c.Normalize();
        Assert.Equal((12, 0.05, 3, 1, 0, 0.4, 0.0, 330.0), (c.Corners, c.Ratio, c.PointSize, c.PointBudget,
            c.Warmup, c.Padding, c.RotationDegrees, c.BaseHue));
        Assert.Equal((0xFF123456u, 0xFF000000u), (c.MonoColor, c.Background));
    }

    [Fact]
    public void Touch_pans_with_one_finger_pinches_with_two_and_ignores_a_third()
    {
        var nav = new TouchNavigation();
        double zoom = 1, panX = 0, panY = 0;
        // A move with no finger pressed changes nothing and reports false.
        Assert.False(nav.Move(1, 5, 5, ref zoom, ref panX, ref panY, 200, 100));
        nav.Press(1, 10, 10);
        // One finger going from (10, 10) to (30, 15) pans by (20, 5) at unchanged zoom. Repeating
        // the same position reports no change.
        Assert.True(nav.Move(1, 30, 15, ref zoom, ref panX, ref panY, 200, 100));
        Assert.Equal((1, 20, 5), (zoom, panX, panY));
        Assert.False(nav.Move(1, 30, 15, ref zoom, ref panX, ref panY, 200, 100));

        nav.Cancel();
        (zoom, panX, panY) = (1, 0, 0);
        nav.Press(1, 0, 0);
        nav.Press(2, 100, 0);
        // The fingers start 100 apart and end 200 apart, so the zoom doubles.
        Assert.True(nav.Move(2, 200, 0, ref zoom, ref panX, ref panY, 200, 100));
        Assert.Equal(2, zoom, 9);
        // What was under each finger is under it still.
        Assert.Equal(0, ViewMath.Map(new Vec2(0, 0), 200, 100, zoom, panX, panY).X, 9);
        Assert.Equal(200, ViewMath.Map(new Vec2(100, 0), 200, 100, zoom, panX, panY).X, 9);

        // A third finger is tracked but its moves change nothing. Once it is released, two fingers
        // remain.
        nav.Press(3, 50, 50);
        var before = (zoom, panX, panY);
        Assert.False(nav.Move(3, 90, 90, ref zoom, ref panX, ref panY, 200, 100));
        Assert.Equal(before, (zoom, panX, panY));
        nav.Release(3);
        Assert.Equal(2, nav.Count);
    }
}
