// Stand-in for the host game and its mod loader: only the members the mod calls, plus what the
// start and tests need to play the host. It records what the game would show instead of drawing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste
{
    public static class GFX
    {
        public static Atlas Game = new();
    }

    public class Session
    {
        public enum CoreModes { None, Hot, Cold }
    }

    public class Level : Scene
    {
        public Session.CoreModes CoreMode;
        public float ShakeTime;

        /// <summary>
        /// Only stores the time, where Celeste's Level.Shake also shakes the camera for that long.
        /// </summary>
        public void Shake(float time) => ShakeTime = time;
    }

    public class StateMachine
    {
        public int State;
    }

    public class Player : Entity
    {
        public const int StNormal = 0;
        public const int StDash = 2;
        public readonly StateMachine StateMachine = new();
        public bool Dead;
        public Vector2 DeathDirection;

        public Player(Vector2 position) : base(position)
        {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
        }

        /// <summary>
        /// Only marks the player dead and keeps the direction; Celeste's Player.Die also spawns a
        /// dead body and returns it.
        /// </summary>
        public void Die(Vector2 direction)
        {
            Dead = true;
            DeathDirection = direction;
        }

        public override void Update()
        {
            base.Update();
            foreach (Entity entity in Scene.Entities.ToArray())
                foreach (PlayerCollider collider in entity.Components.OfType<PlayerCollider>())
                    if (!Dead && entity.CollideCheck(this))
                        collider.OnCollide(this);
        }
    }

    public class PlayerCollider : Component
    {
        public readonly Action<Player> OnCollide;

        public PlayerCollider(Action<Player> onCollide)
        {
            OnCollide = onCollide;
        }
    }

    /// <summary>Lets an entity ride a solid: the solid takes it on if SolidChecker accepts it.</summary>
    public class StaticMover : Component
    {
        public Func<Solid, bool> SolidChecker;
        public Solid Platform;
    }

    /// <summary>A box that, once awake, carries the static movers that touch it as it moves.</summary>
    public class Solid : Entity
    {
        private readonly List<StaticMover> staticMovers = new();

        public Solid(Vector2 position, float width, float height) : base(position)
        {
            Collider = new Hitbox(width, height);
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            foreach (StaticMover mover in scene.Entities.SelectMany(e => e.Components.OfType<StaticMover>()))
                if (mover.Platform == null && mover.SolidChecker(this))
                {
                    mover.Platform = this;
                    staticMovers.Add(mover);
                }
        }

        public void Move(Vector2 amount)
        {
            Position += amount;
            foreach (StaticMover mover in staticMovers)
                mover.Entity.Position += amount;
        }
    }

    public static class Audio
    {
        public static readonly List<string> Played = new();

        /// <summary>
        /// Records the event path and plays nothing, where Celeste's Audio.Play starts the event at
        /// the position.
        /// </summary>
        public static void Play(string path, Vector2 position) => Played.Add(path);
    }

    public class CrystalDebris : Entity
    {
        public readonly Color Color;

        private CrystalDebris(Vector2 position, Color color) : base(position)
        {
            Color = color;
        }

        /// <summary>
        /// Adds count plain entities at one point and ignores boss, where Celeste spawns moving
        /// debris pieces.
        /// </summary>
        public static void Burst(Vector2 position, Color color, bool boss, int count)
        {
            for (int i = 0; i < count; i++)
                Engine.Scene.Add(new CrystalDebris(position, color));
        }
    }

    public enum CrystalColor { Blue, Red, Purple, Rainbow }

    public class CrystalStaticSpinner : Entity
    {
        /// <summary>
        /// Ignores every argument and builds no sprites, unlike Celeste's spinner.
        /// </summary>
        public CrystalStaticSpinner(Vector2 position, bool attachToSolid, CrystalColor color) : base(position) { }

        /// <summary>A hue that shifts along the diagonal and over the scene's time.</summary>
        public Color GetHue(Vector2 position) =>
            Calc.HsvToColor((position.X + position.Y) / 320f + Scene.TimeActive * 0.25f, 0.5f, 1f);
    }

    /// <summary>An entity's attributes as the map gives them: strings or typed values.</summary>
    public class EntityData
    {
        public Vector2 Position;
        public Dictionary<string, object> Values = new();

        public string Attr(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) : defaultValue;

        public bool Bool(string key, bool defaultValue = false) =>
            Values.TryGetValue(key, out object value) ? Convert.ToBoolean(value, CultureInfo.InvariantCulture) : defaultValue;

        public float Float(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out object value) ? Convert.ToSingle(value, CultureInfo.InvariantCulture) : defaultValue;
    }
}

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public abstract void Load();
        public abstract void Unload();
    }

    /// <summary>The loader's part: creates a mod's module, and builds entities by their map id.</summary>
    public static class ModLoader
    {
        public static readonly List<EverestModule> Modules = new();

        public static EverestModule Load(Assembly mod)
        {
            Type type = mod.GetTypes().Single(t => t.IsSubclassOf(typeof(EverestModule)) && !t.IsAbstract);
            var module = (EverestModule)Activator.CreateInstance(type);
            module.Load();
            Modules.Add(module);
            return module;
        }

        public static void Unload(EverestModule module)
        {
            module.Unload();
            Modules.Remove(module);
        }

        /// <summary>Null when no loaded mod declares the id.</summary>
        public static Entity CreateEntity(string id, EntityData data, Vector2 offset)
        {
            Type type = Modules.SelectMany(m => m.GetType().Assembly.GetTypes())
                .FirstOrDefault(t => t.GetCustomAttribute<CustomEntityAttribute>()?.IDs.Contains(id) == true);
            return type == null ? null : (Entity)Activator.CreateInstance(type, data, offset);
        }
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute : Attribute
    {
        public readonly string[] IDs;

        public CustomEntityAttribute(params string[] ids)
        {
            IDs = ids;
        }
    }
}
