/*
 * Defines a breakable crystal spinner that kills the player on contact but shatters when the
 * player is dashing, along with every spinner chained to it within 24 units. When the spinner
 * wakes, it links each close pair of spinners with a CrystalFiller image. On each update it
 * recolors itself and its fillers for core or rainbow color keys. Shattering walks the chain, then
 * removes each spinner and its fillers.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod.Entities;

namespace Celeste.Mod.BreakableSpinners
{

    [CustomEntity("BreakableSpinners/BreakableCrystalSpinner")]
    [Tracked(false)]
    public class BreakableCrystalSpinner : Entity
    {
        /// <summary>
        /// Pairs whose centers are less than this apart get a filler and break together;
        /// comparisons use the squared value, 576.
        /// </summary>
        const float ConnectDistance = 24f;

        readonly float scale;
        readonly float colliderScale;
        readonly string shatterSound;
        readonly Mode mode;
        private readonly MTexture[] blueFrames, redFrames, whiteFrames;
        private MTexture[] fgFrames;
        private readonly MTexture fillerTexture;
        private readonly MTexture[] blueBgFrames, redBgFrames, whiteBgFrames;
        private Image image;
        private int animIndex;
        private bool broken;
        /// <summary>
        /// Hidden vanilla spinner, created only in rainbow mode, whose GetHue supplies rainbow
        /// colors; Removed takes it out with this entity.
        /// </summary>
        private CrystalStaticSpinner hueProbe;

        public string ColorKey = "blue";
        public Color Tint = Color.White;
        public bool AttachToSolid = false;

        /// <summary>
        /// Each filler is stored by both spinners it joins, so either endpoint can shatter it.
        /// </summary>
        private readonly List<CrystalFiller> fillers = new();

        public BreakableCrystalSpinner(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            ColorKey = data.Attr("color", "blue");
            AttachToSolid = data.Bool("attachToSolid", false);
            // Any key other than "core" or "rainbow" (case-insensitive) is Fixed, so its colors
            // never change after construction.
            mode = GetMode(ColorKey);

            scale = SanitizeScale(data.Float("scale", 1f));
            colliderScale = SanitizeScale(data.Float("colliderScale", 1f));
            shatterSound = data.Attr("shatterSound", "");
            if (string.IsNullOrWhiteSpace(shatterSound))
                shatterSound = "event:/game/06_reflection/fall_spike_smash";

            blueFrames = GetFrames("blue");
            redFrames = GetFrames("red");
            whiteFrames = GetFrames("white");

            // Core starts on blue frames and Update swaps them to red; rainbow uses white frames
            // so the per-frame tint shows its true hue.
            switch (mode)
            {
                case Mode.Core:
                    fgFrames = blueFrames;
                    break;
                case Mode.Rainbow:
                    fgFrames = whiteFrames;
                    break;
                default:
                    fgFrames = GetFrames(ResolveColorSuffix(ColorKey));
                    break;
            }

            string suffix = ResolveColorSuffix(ColorKey);
            var colorBgFrames = GFX.Game.GetAtlasSubtextures("danger/crystal/bg_" + suffix).ToArray();
            // Uses the first bg frame for the color; if none exist, it falls back to the first fg
            // frame, then to null, which makes fillers draw nothing.
            fillerTexture = colorBgFrames.Length > 0
                ? colorBgFrames[0]
                : (fgFrames.Length > 0 ? fgFrames[0] : null);

            blueBgFrames = GFX.Game.GetAtlasSubtextures("danger/crystal/bg_blue").ToArray();
            redBgFrames = GFX.Game.GetAtlasSubtextures("danger/crystal/bg_red").ToArray();
            whiteBgFrames = GFX.Game.GetAtlasSubtextures("danger/crystal/bg_white").ToArray();

            Tint = ParseHexColor(data.Attr("tint", ""), Color.White);

            Collider = BuildCollider(colliderScale);
            // The filler depth is -8499, so fillers draw behind the spinner.
            Depth = -8500;

            Add(new PlayerCollider(OnPlayer));
            // With attachToSolid the spinner rides the solid it touches when that solid wakes.
            if (AttachToSolid)
                Add(new StaticMover { SolidChecker = solid => CollideCheck(solid) });

            if (fgFrames.Length > 0)
            {
                image = new Image(fgFrames[0]);
                image.CenterOrigin();
                image.Scale = Vector2.One * scale;
                image.Color = Tint;
                Add(image);
            }
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // Runs in Awake rather than Added so every spinner in the room is already in the
            // tracker when pairs are searched.
            GenerateConnections();

            if (mode == Mode.Rainbow)
            {
                hueProbe = new CrystalStaticSpinner
                    (new Vector2(float.MinValue, float.MinValue), false, CrystalColor.Red);
                hueProbe.Visible = false;
                scene.Add(hueProbe);
            }
        }

        public override void Removed(Scene scene)
        {
            base.Removed(scene);
            hueProbe?.RemoveSelf();
            hueProbe = null;
        }

        public override void Update()
        {
            base.Update();

            if (broken || fgFrames.Length == 0)
                return;

            UpdateColor();
            image.Texture = fgFrames[0];
        }

        private void UpdateColor()
        {
            switch (mode)
            {
                case Mode.Core:
                    Level level = SceneAs<Level>();
                    bool hot = level != null && level.CoreMode == Session.CoreModes.Hot;
                    // Hot core mode shows red frames, and every other core mode shows blue.
                    if (hot && fgFrames != redFrames) fgFrames = redFrames;
                    else if (!hot && fgFrames != blueFrames) fgFrames = blueFrames;
                    // Keeps animIndex within range when the new frame array is shorter, since
                    // CurrentFrame indexes with it.
                    animIndex %= fgFrames.Length;
                    // Core mode overrides any configured tint with white.
                    Tint = Color.White;
                    break;

                case Mode.Rainbow:
                    Tint = GetRainbowColor(Position);
                    break;

            }
            image.Color = Tint;
        }

        private void GenerateConnections()
        {
            Level level = SceneAs<Level>();
            if (level == null) return;

            foreach (BreakableCrystalSpinner other in level.Tracker.GetEntities<BreakableCrystalSpinner>())
            {
                if (other == this || other.broken) continue;
                // Only considers spinners to the right, or at the same X and lower on screen, so
                // each close pair makes exactly one filler. For example, for (0,0) and (10,0),
                // only the spinner at (0,0) creates the filler.
                if (other.Position.X < Position.X) continue;
                if (other.Position.X == Position.X && other.Position.Y <= Position.Y) continue;
                if (Vector2.DistanceSquared(Position, other.Position) < ConnectDistance * ConnectDistance)
                {
                    var filler = new CrystalFiller(this, other, fillerTexture, Tint);
                    level.Add(filler);
                    fillers.Add(filler);
                    other.fillers.Add(filler);
                }
            }
        }

        private void OnPlayer(Player player)
        {
            if (broken) return;

            // A dashing player breaks the spinner; any other state is lethal.
            if (player.StateMachine.State == Player.StDash)
            {
                BreakGroup();
            }
            else
            {
                KillPlayer(player);
            }
        }

        private void KillPlayer(Player player)
        {
            Vector2 dir = player.Center - Position;
            // If the player's center sits exactly on the spinner, there is no direction to
            // normalize, so the death launches upward.
            if (dir == Vector2.Zero) dir = -Vector2.UnitY;
            dir.Normalize();
            player.Die(dir);
        }

        /// <summary>
        /// Depth-first flood fill over all live spinners in the level. It links any two spinners
        /// closer than 24, so a chain breaks as one. For example, spinners at (0,0), (20,0) and
        /// (40,0) all shatter, because each neighbor pair is 20 apart even though the ends are 40
        /// apart.
        /// </summary>
        internal void BreakGroup()
        {
            Level level = SceneAs<Level>();
            if (level == null) return;

            var group = new List<BreakableCrystalSpinner>();
            var stack = new Stack<BreakableCrystalSpinner>();
            stack.Push(this);

            while (stack.Count > 0)
            {
                BreakableCrystalSpinner current = stack.Pop();
                // The list check skips spinners pushed more than once before being visited.
                if (current.broken || group.Contains(current)) continue;

                group.Add(current);
                foreach (BreakableCrystalSpinner other in level.Tracker.GetEntities<BreakableCrystalSpinner>())
                {
                    if (!other.broken && !group.Contains(other) &&
                        Vector2.DistanceSquared(current.Position, other.Position) < ConnectDistance * ConnectDistance)
                        stack.Push(other);
                }
            }

            // Shatters every spinner only after the whole group is collected, because Shatter
            // marks spinners broken and the search skips broken ones.
            foreach (BreakableCrystalSpinner member in group)
                member.Shatter();
        }

        private void Shatter()
        {
            if (broken) return;
            // Set before anything else so a second call, or the shared-filler loop, cannot shatter
            // twice.
            broken = true;

            Level level = SceneAs<Level>();
            if (level != null)
            {
                level.Shake(0.2f);
                Audio.Play(shatterSound, Position);
                CrystalDebris.Burst(Position, ShatterColor(), false, 8);
            }

            // A filler is shared by two spinners; its own broken flag makes the second Shatter
            // call do nothing.
            foreach (CrystalFiller filler in fillers)
                filler.Shatter();
            fillers.Clear();

            RemoveSelf();
        }

        /// <summary>
        /// A non-white tint is used as is. Otherwise the debris color comes from the color suffix,
        /// and "white" or an unknown suffix gives white.
        /// </summary>
        private Color ShatterColor()
        {
            if (Tint != Color.White)
                return Tint;

            string suffix = ResolveColorSuffix(ColorKey);
            if (suffix == "red") return Calc.HexToColor("ff4f4f");
            if (suffix == "purple") return Calc.HexToColor("ff4fef");
            if (suffix == "blue") return Calc.HexToColor("639bff");
            return Color.White;
        }

        internal bool IsDynamicColor => mode != Mode.Fixed;
        internal bool IsRainbow => mode == Mode.Rainbow;
        internal Color CurrentColor => Tint;
        /// <summary>
        /// Always indexes with animIndex, which nothing here advances past 0.
        /// </summary>
        internal MTexture CurrentFrame => fgFrames.Length > 0 ? fgFrames[animIndex] : null;
        /// <summary>
        /// The connection texture fillers switch to for dynamic modes: rainbow uses the white bg
        /// frame, and core uses red while hot and blue otherwise. Each falls back to fillerTexture
        /// when the atlas has no frames.
        /// </summary>
        internal MTexture CurrentConnectionTexture
        {
            get
            {
                if (mode == Mode.Rainbow)
                    return whiteBgFrames.Length > 0 ? whiteBgFrames[0] : fillerTexture;
                if (mode == Mode.Core)
                {
                    Level level = SceneAs<Level>();
                    MTexture[] coreBg = (level != null && level.CoreMode == Session.CoreModes.Hot) ? redBgFrames : blueBgFrames;
                    return coreBg.Length > 0 ? coreBg[0] : fillerTexture;
                }
                return fillerTexture;
            }
        }

        /// <summary>
        /// Prefers the probe's hue while it is in a scene. Otherwise it cycles hue from 0.4 to 0.8
        /// and back, based on distance from the origin plus 50 per second. For example, a length of
        /// 140 at time 0 gives pos 0.5, YoYo gives 1, and the hue is 0.8.
        /// </summary>
        internal Color GetRainbowColor(Vector2 worldPosition)
        {
            if (hueProbe != null && hueProbe.Scene != null)
                return hueProbe.GetHue(worldPosition);

            float len = 280f;
            float pos = (worldPosition.Length() + (Scene?.TimeActive ?? 0f) * 50f) % len / len;
            return Calc.HsvToColor(0.4f + Calc.YoYo(pos) * 0.4f, 0.4f, 0.9f);
        }

        /// <summary>
        /// NaN or infinity becomes 1, and negatives clamp to 0, which shrinks art and collider to
        /// nothing.
        /// </summary>
        private static float SanitizeScale(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return 1f;
            return Math.Max(0f, v);
        }

        /// <summary>
        /// Combines a circle of radius 6s with a 16s by 4s box. At s = 1, the box spans x -8..8 and
        /// y -3..1.
        /// </summary>
        private static Collider BuildCollider(float s)
        {
            return new ColliderList(
                new Circle(6f * s, 0f, 0f),
                new Hitbox(16f * s, 4f * s, -8f * s, -1f - 2f * s)
            );
        }

        private static Mode GetMode(string color) => (color ?? "").ToLower() switch
        {
            "core" => Mode.Core,
            "rainbow" => Mode.Rainbow,
            _ => Mode.Fixed
        };

        private static MTexture[] GetFrames(string suffix)
        {
            var frames = GFX.Game.GetAtlasSubtextures("danger/crystal/fg_" + suffix).ToArray();
            if (frames.Length == 0)
                frames = GFX.Game.GetAtlasSubtextures("danger/crystal/fg_blue").ToArray();
            return frames;
        }

        /// <summary>
        /// Maps the key to an atlas suffix. Core resolves to blue for its starting art, rainbow
        /// resolves to white, and unknown or null keys resolve to blue.
        /// </summary>
        private static string ResolveColorSuffix(string color) => (color ?? "blue").ToLower() switch
        {
            "red" => "red",
            "purple" => "purple",
            "white" => "white",
            "core" => "blue",
            "rainbow" => "white",
            _ => "blue"
        };

        /// <summary>
        /// Reads RRGGBB with an optional #, plus an optional AA; characters past eight are ignored.
        /// For example, "#ff000080" gives r 255, g 0, b 0, a 128. Strings shorter than six
        /// characters, or with non-hex digits that make Convert throw, return the fallback.
        /// </summary>
        private static Color ParseHexColor(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            hex = hex.TrimStart('#');
            if (hex.Length < 6) return fallback;
            try
            {
                int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                int a = hex.Length >= 8 ? Convert.ToInt32(hex.Substring(6, 2), 16) : 255;
                return new Color(r, g, b, a);
            }
            catch { return fallback; }
        }

        private enum Mode { Fixed, Core, Rainbow }
    }

    /// <summary>
    /// One connecting crystal between two spinners, anchored at the first spinner. Its colors are
    /// driven by that spinner when the spinner's mode is dynamic.
    /// </summary>
    public class CrystalFiller : Entity
    {
        private readonly BreakableCrystalSpinner owner;
        private bool broken;
        private readonly List<Image> crystalImages = new();

        public CrystalFiller(BreakableCrystalSpinner a, BreakableCrystalSpinner b, MTexture texture,
            Color tint)
        {
            owner = a;
            Position = a.Position;
            Depth = -8499;

            if (texture != null)
            {
                var img = new Image(texture);
                img.CenterOrigin();
                // The image sits at the midpoint between the two spinners and is turned along the
                // line from a to b.
                img.Position = (b.Position - a.Position) / 2f;
                img.Rotation = Calc.Angle(a.Position, b.Position);
                img.Color = tint;
                Add(img);
                crystalImages.Add(img);
            }
        }

        public override void Update()
        {
            base.Update();
            // Fixed-mode fillers keep the texture and tint they were built with.
            if (broken || !owner.IsDynamicColor) return;

            var texture = owner.CurrentConnectionTexture;
            foreach (var image in crystalImages)
            {
                if (texture != null)
                    image.Texture = texture;
                image.Color = owner.IsRainbow
                    ? owner.GetRainbowColor(image.Position + Position)
                    : owner.CurrentColor;
            }
        }

        public void Shatter()
        {
            if (broken) return;
            broken = true;

            Level level = SceneAs<Level>();
            if (level != null)
            {
                foreach (var image in crystalImages)
                {
                    // Each image gets a 40% chance of one debris piece, which keeps breaking
                    // chains from flooding the screen.
                    if (Calc.NextFloat(Calc.Random) < 0.4f)
                        CrystalDebris.Burst(image.Position + Position, image.Color, false, 1);
                }
            }
            RemoveSelf();
        }
    }
}
