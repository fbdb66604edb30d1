using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.BreakableSpinners;
using Xunit;

// The host's state (Engine.Scene, GFX.Game, Audio) is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SpinnerTests
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own level; the static host state
    /// is reset below instead.
    /// </summary>
    private readonly Level level = new();

    public SpinnerTests()
    {
        // GFX.Game is static, so repeating this for each test only rewrites the same 8 keys.
        foreach (string kind in new[] { "fg_", "bg_" })
            foreach (string color in new[] { "blue", "red", "purple", "white" })
                GFX.Game.Textures[$"danger/crystal/{kind}{color}00"] = new MTexture($"danger/crystal/{kind}{color}00", 16, 16);
        // Audio.Played would otherwise still hold sounds from earlier tests.
        Audio.Played.Clear();
        // Debris bursts go to Engine.Scene, which must be this test's level.
        Engine.Scene = level;
    }

    /// <summary>
    /// Values go in as given, strings or typed, since EntityData converts on read; the spinner has
    /// no scene until UpdateLists or Update runs.
    /// </summary>
    private BreakableCrystalSpinner Spinner(float x, float y, params (string Key, object Value)[] attributes)
    {
        var data = new EntityData { Position = new Vector2(x, y) };
        foreach (var (key, value) in attributes)
            data.Values[key] = value;
        var spinner = new BreakableCrystalSpinner(data, Vector2.Zero);
        level.Add(spinner);
        return spinner;
    }

    /// <summary>Puts a player with its feet at (x, y) in the level and runs one frame.</summary>
    private Player PlayerAt(float x, float y, int state)
    {
        var player = new Player(new Vector2(x, y));
        player.StateMachine.State = state;
        level.Add(player);
        level.Update();
        return player;
    }

    /// <summary>
    /// Single fails if an entity carries more than one Image.
    /// </summary>
    private static Image Sprite(Entity entity) => entity.Components.OfType<Image>().Single();
    private int Count<T>() where T : Entity => level.Tracker.GetEntities<T>().Count;

    [Fact]
    public void LoaderCreatesModuleAndBuildsSpinnerById()
    {
        EverestModule module = ModLoader.Load(typeof(BreakableCrystalSpinner).Assembly);
        // Load hands back the module instance the mod itself keeps as
        // BreakableSpinnersModule.Instance.
        Assert.Same(BreakableSpinnersModule.Instance, module);

        var data = new EntityData { Position = new Vector2(10, 20) };
        Entity spinner = ModLoader.CreateEntity("BreakableSpinners/BreakableCrystalSpinner", data, new Vector2(100, 0));
        Assert.IsType<BreakableCrystalSpinner>(spinner);
        // The offset is added to the map position: (10, 20) + (100, 0) = (110, 20).
        Assert.Equal(new Vector2(110, 20), spinner.Position);

        ModLoader.Unload(module);
        // Unload drops the module from ModLoader.Modules, so the id no longer resolves.
        Assert.Null(ModLoader.CreateEntity("BreakableSpinners/BreakableCrystalSpinner", data, Vector2.Zero));
    }

    [Fact]
    public void MapAttributesSetSpriteAndCollider()
    {
        // Scale comes as a float and colliderScale as a string; both are read through EntityData's
        // conversion.
        BreakableCrystalSpinner spinner = Spinner(0, 0, ("color", "Red"), ("scale", 2f), ("colliderScale", "0.5"), ("tint", "#00ff00"));
        Image sprite = Sprite(spinner);
        Assert.Equal("danger/crystal/fg_red00", sprite.Texture.AtlasPath);
        Assert.Equal(new Vector2(2), sprite.Scale);
        Assert.Equal(new Color(0, 255, 0), sprite.Color);
        var parts = ((ColliderList)spinner.Collider).Colliders;
        // Radius 6 × colliderScale 0.5 = 3, and hitbox width 16 × 0.5 = 8.
        Assert.Equal(3f, ((Circle)parts[0]).Radius);
        Assert.Equal(8f, ((Hitbox)parts[1]).Width);
    }

    [Fact]
    public void AttachedSpinnerRidesTheSolidItTouches()
    {
        // Both the string "true" and the bool true are accepted by Convert.ToBoolean.
        BreakableCrystalSpinner riding = Spinner(0, 0, ("attachToSolid", "true"));
        BreakableCrystalSpinner unattached = Spinner(40, 0);
        BreakableCrystalSpinner apart = Spinner(0, 50, ("attachToSolid", true));
        // The solid spans x -10 to 50 and y 0 to 8: it touches the spinners at (0, 0) and (40, 0),
        // but only the first asked to attach, and (0, 50) lies below it.
        var solid = new Solid(new Vector2(-10, 0), 60, 8);
        level.Add(solid);
        // Solids take on movers when they wake, so this must run before Move.
        level.UpdateLists();

        solid.Move(new Vector2(5, 3));
        Assert.Equal(new Vector2(5, 3), riding.Position);
        Assert.Equal(new Vector2(40, 0), unattached.Position);
        Assert.Equal(new Vector2(0, 50), apart.Position);
    }

    [Fact]
    public void WakingLinksSpinnersCloserThan24OncePerPair()
    {
        Spinner(0, 0);
        Spinner(23, 0);
        Spinner(0, -10);
        Spinner(0, 24);
        // Links are made when the spinners wake, so fillers are counted after UpdateLists.
        level.UpdateLists();
        // Only (0,0)-(23,0) and (0,0)-(0,-10) are closer than 24; (0,0)-(0,24) is exactly 24.
        Assert.Equal(2, Count<CrystalFiller>());
    }

    [Theory]
    [InlineData(94f, -1f, 0f, true)]
    [InlineData(100f, 0f, -1f, true)]
    [InlineData(80f, 0f, 0f, false)]
    public void TouchingWithoutDashKillsAwayFromSpinner(float x, float dirX, float dirY, bool dies)
    {
        Spinner(100, 100);
        // The player's centre is 5.5 above its feet, so it lines up with the spinner's centre.
        Player player = PlayerAt(x, 105.5f, Player.StNormal);
        Assert.Equal(dies, player.Dead);
        Assert.Equal(new Vector2(dirX, dirY), player.DeathDirection);
    }

    [Fact]
    public void DashShattersTheChainedGroupOnly()
    {
        // Spinners 20 apart are under 24, so these three link into one group; the lone one is 30
        // from the last and stays apart.
        BreakableCrystalSpinner[] chain =
        {
            Spinner(0, 0, ("shatterSound", "event:/custom/crash")),
            Spinner(20, 0, ("color", "red"), ("shatterSound", " ")),
            Spinner(40, 0, ("color", "purple")),
        };
        BreakableCrystalSpinner lone = Spinner(70, 0);
        level.UpdateLists();

        // The player's box spans x -10 to -2 and y -5.5 to 5.5, so it touches only the first
        // spinner, yet the whole chain breaks.
        Player player = PlayerAt(-6, 5.5f, Player.StDash);

        Assert.False(player.Dead);
        Assert.All(chain, s => Assert.Null(s.Scene));
        Assert.Same(level, lone.Scene);
        Assert.Equal(0, Count<CrystalFiller>());
        Assert.Equal(0.2f, level.ShakeTime);
        // Distinct and sorted, so the check doesn't depend on how often or in which order the
        // sounds play.
        Assert.Equal(new[] { "event:/custom/crash", "event:/game/06_reflection/fall_spike_smash" }, Audio.Played.Distinct().OrderBy(s => s));
        var debris = level.Tracker.GetEntities<CrystalDebris>().Cast<CrystalDebris>().ToList();
        // At least 8 pieces of each chained spinner's shatter colour: blue, red, then purple.
        foreach (string hex in new[] { "639bff", "ff4f4f", "ff4fef" })
            Assert.True(debris.Count(d => d.Color == Calc.HexToColor(hex)) >= 8, hex);
    }

    [Fact]
    public void CoreModeDrivesFramesAndFillersAndForcesWhite()
    {
        // The tint is given, yet the test expects white once core mode picks the frames.
        BreakableCrystalSpinner spinner = Spinner(0, 0, ("color", "core"), ("tint", "ff0000"));
        Spinner(10, 0, ("color", "core"));
        level.UpdateLists();
        // The two core spinners are 10 apart, so they share one filler.
        Image filler = Sprite(level.Tracker.GetEntities<CrystalFiller>().Single());

        level.CoreMode = Session.CoreModes.Hot;
        // Frames follow CoreMode on the next Update: Hot gives red, Cold gives blue, for spinner
        // and filler alike.
        level.Update();
        Assert.Equal("danger/crystal/fg_red00", Sprite(spinner).Texture.AtlasPath);
        Assert.Equal("danger/crystal/bg_red00", filler.Texture.AtlasPath);
        Assert.Equal(Color.White, Sprite(spinner).Color);

        level.CoreMode = Session.CoreModes.Cold;
        level.Update();
        Assert.Equal("danger/crystal/fg_blue00", Sprite(spinner).Texture.AtlasPath);
        Assert.Equal("danger/crystal/bg_blue00", filler.Texture.AtlasPath);
    }

    [Fact]
    public void RainbowTakesItsHueFromTheHiddenProbe()
    {
        BreakableCrystalSpinner spinner = Spinner(30, 40, ("color", "rainbow"));
        // The filler belongs to the upper spinner, so only that one needs to be rainbow.
        Spinner(30, 50);
        level.UpdateLists();
        // The rainbow spinner adds one hidden CrystalStaticSpinner whose GetHue gives its colours.
        var probe = (CrystalStaticSpinner)level.Tracker.GetEntities<CrystalStaticSpinner>().Single();
        Assert.False(probe.Visible);

        // Colours are set during this update, and the asserts call GetHue with the same
        // TimeActive, so the values match.
        level.Update();
        Entity filler = level.Tracker.GetEntities<CrystalFiller>().Single();
        Assert.Equal(probe.GetHue(spinner.Position), Sprite(spinner).Color);
        // The filler sits at the midpoint of (30, 40) and (30, 50).
        Assert.Equal(probe.GetHue(new Vector2(30, 45)), Sprite(filler).Color);
        Assert.Equal("danger/crystal/bg_white00", Sprite(filler).Texture.AtlasPath);

        // Removing the rainbow spinner takes its probe out of the level too.
        spinner.RemoveSelf();
        level.UpdateLists();
        Assert.Equal(0, Count<CrystalStaticSpinner>());
    }

    [Theory]
    [InlineData("blue", "blue", "639bff")]
    [InlineData("PURPLE", "purple", "ff4fef")]
    [InlineData("white", "white", "ffffff")]
    [InlineData("green", "blue", "639bff")]
    [InlineData("core", "blue", "639bff")]
    public void ColorNamesPickFramesAndShatterColor(string color, string frames, string shatterHex)
    {
        BreakableCrystalSpinner spinner = Spinner(0, 0, ("color", color));
        level.UpdateLists();
        Assert.Equal($"danger/crystal/fg_{frames}00", Sprite(spinner).Texture.AtlasPath);
        // A dash at these feet touches the spinner at the origin and shatters it.
        PlayerAt(-6, 5.5f, Player.StDash);
        Assert.All(level.Tracker.GetEntities<CrystalDebris>(), d => Assert.Equal(Calc.HexToColor(shatterHex), ((CrystalDebris)d).Color));
    }

    [Theory]
    [InlineData(float.NaN, 1f)]
    [InlineData(float.PositiveInfinity, 1f)]
    [InlineData(-2f, 0f)]
    public void ScalesAreMadeFiniteAndNonNegative(float given, float expected)
    {
        // NaN and infinity fall back to 1 and negatives clamp to 0; the circle radius is 6 times
        // the collider scale.
        BreakableCrystalSpinner spinner = Spinner(0, 0, ("scale", given), ("colliderScale", given));
        Assert.Equal(new Vector2(expected), Sprite(spinner).Scale);
        Assert.Equal(6f * expected, ((Circle)((ColliderList)spinner.Collider).Colliders[0]).Radius);
    }

    [Theory]
    [InlineData("#ff000080", 255, 0, 0, 128)]
    [InlineData("ff00", 255, 255, 255, 255)]
    [InlineData("gg0000", 255, 255, 255, 255)]
    public void TintParsesSixOrEightHexDigitsElseWhite(string tint, int r, int g, int b, int a)
    {
        BreakableCrystalSpinner spinner = Spinner(0, 0, ("tint", tint));
        Assert.Equal(new Color(r, g, b, a), Sprite(spinner).Color);
    }
}
