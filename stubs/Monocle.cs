// Stand-in for the host game's engine: only the members the mod calls, doing their work plainly
// (entity lists, tracker, colliders, calc) so the mod's own code runs. Not the real engine.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Engine
    {
        /// <summary>
        /// A plain field that switches at once; Monocle's Engine.Scene setter only queues the next
        /// scene for the following frame.
        /// </summary>
        public static Scene Scene;
        /// <summary>
        /// Fixed at a 60th of a second; Monocle recomputes DeltaTime each frame and scales it by
        /// the time rate.
        /// </summary>
        public const float DeltaTime = 1f / 60f;
    }

    public class Scene
    {
        public float TimeActive;
        public readonly List<Entity> Entities = new();
        public readonly Tracker Tracker;
        private readonly List<Entity> toAdd = new();
        private readonly List<Entity> toRemove = new();

        public Scene()
        {
            Tracker = new Tracker(this);
        }

        public void Add(Entity entity) => toAdd.Add(entity);
        public void Remove(Entity entity) => toRemove.Add(entity);

        /// <summary>
        /// Applies pending adds and removes; a batch is all in the list before its first Awake, and
        /// entities added or removed meanwhile form the next batch.
        /// </summary>
        public void UpdateLists()
        {
            while (toAdd.Count > 0 || toRemove.Count > 0)
            {
                Entity[] removing = toRemove.ToArray();
                toRemove.Clear();
                foreach (Entity entity in removing)
                    if (Entities.Remove(entity))
                        entity.Removed(this);

                Entity[] adding = toAdd.Where(e => !Entities.Contains(e)).Distinct().ToArray();
                toAdd.Clear();
                Entities.AddRange(adding);
                foreach (Entity entity in adding)
                    entity.Added(this);
                foreach (Entity entity in adding)
                    entity.Awake(this);
            }
        }

        public virtual void Update()
        {
            UpdateLists();
            TimeActive += Engine.DeltaTime;
            foreach (Entity entity in Entities.ToArray())
                if (entity.Scene == this)
                    entity.Update();
            UpdateLists();
        }
    }

    public class Tracker
    {
        private readonly Scene scene;

        public Tracker(Scene scene)
        {
            this.scene = scene;
        }

        /// <summary>
        /// Lists any entity of type T, subclasses included, marked [Tracked] or not; Monocle's
        /// tracker only knows tracked types.
        /// </summary>
        public List<Entity> GetEntities<T>() where T : Entity => scene.Entities.Where(e => e is T).ToList();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TrackedAttribute : Attribute
    {
        /// <summary>
        /// The argument is ignored, and marking a type changes nothing here.
        /// </summary>
        public TrackedAttribute(bool inherited = false) { }
    }

    public class Entity
    {
        public Vector2 Position;
        public Scene Scene;
        public int Depth;
        public bool Visible = true;
        public readonly List<Component> Components = new();
        private Collider collider;

        public Entity() { }

        public Entity(Vector2 position)
        {
            Position = position;
        }

        public Collider Collider
        {
            get => collider;
            set
            {
                collider = value;
                if (value != null) value.Entity = this;
            }
        }

        /// <summary>
        /// For a Circle or ColliderList this gives Position, where Monocle adds the collider's own
        /// centre.
        /// </summary>
        public Vector2 Center => Collider is Hitbox box ? box.Center : Position;

        public void Add(Component component)
        {
            Components.Add(component);
            component.Entity = this;
        }

        public bool CollideCheck(Entity other) => Collider != null && other.Collider is Hitbox box && Collider.Collide(box);
        public T SceneAs<T>() where T : Scene => Scene as T;
        public void RemoveSelf() => Scene?.Remove(this);

        public virtual void Added(Scene scene) => Scene = scene;
        public virtual void Awake(Scene scene) { }
        public virtual void Removed(Scene scene) => Scene = null;

        public virtual void Update()
        {
            foreach (Component component in Components.ToArray())
                component.Update();
        }
    }

    public class Component
    {
        public Entity Entity;

        public virtual void Update() { }
    }

    /// <summary>Blank placeholder texture: the host's art is not shipped, only its name and size.</summary>
    public class MTexture
    {
        public readonly string AtlasPath;
        public readonly int Width, Height;

        public MTexture(string atlasPath, int width, int height)
        {
            AtlasPath = atlasPath;
            Width = width;
            Height = height;
        }
    }

    public class Atlas
    {
        public readonly Dictionary<string, MTexture> Textures = new();

        /// <summary>Textures named key plus a number, in number order.</summary>
        public List<MTexture> GetAtlasSubtextures(string key) => Textures
            .Where(t => t.Key.Length > key.Length && t.Key.StartsWith(key) && t.Key[key.Length..].All(char.IsDigit))
            .OrderBy(t => int.Parse(t.Key[key.Length..]))
            .Select(t => t.Value).ToList();
    }

    public class Image : Component
    {
        public MTexture Texture;
        public Vector2 Position, Origin, Scale = Vector2.One;
        public float Rotation;
        public Color Color = Color.White;

        public Image(MTexture texture)
        {
            Texture = texture;
        }

        public void CenterOrigin() => Origin = new Vector2(Texture.Width / 2f, Texture.Height / 2f);
    }

    public abstract class Collider
    {
        public Entity Entity;
        public Vector2 Position;

        public Vector2 AbsolutePosition => (Entity?.Position ?? Vector2.Zero) + Position;

        /// <summary>
        /// Only hitboxes can be tested against; Monocle's colliders also test circles, grids and
        /// other colliders.
        /// </summary>
        public abstract bool Collide(Hitbox box);
    }

    public class Hitbox : Collider
    {
        public readonly float Width, Height;

        public Hitbox(float width, float height, float x = 0f, float y = 0f)
        {
            Width = width;
            Height = height;
            Position = new Vector2(x, y);
        }

        public Vector2 Center => AbsolutePosition + new Vector2(Width, Height) / 2f;

        public override bool Collide(Hitbox box)
        {
            Vector2 a = AbsolutePosition, b = box.AbsolutePosition;
            return a.X < b.X + box.Width && b.X < a.X + Width && a.Y < b.Y + box.Height && b.Y < a.Y + Height;
        }
    }

    public class Circle : Collider
    {
        public readonly float Radius;

        public Circle(float radius, float x = 0f, float y = 0f)
        {
            Radius = radius;
            Position = new Vector2(x, y);
        }

        public override bool Collide(Hitbox box)
        {
            Vector2 topLeft = box.AbsolutePosition;
            Vector2 nearest = Vector2.Clamp(AbsolutePosition, topLeft, topLeft + new Vector2(box.Width, box.Height));
            return Vector2.DistanceSquared(AbsolutePosition, nearest) < Radius * Radius;
        }
    }

    public class ColliderList : Collider
    {
        public readonly Collider[] Colliders;

        public ColliderList(params Collider[] colliders)
        {
            Colliders = colliders;
        }

        public override bool Collide(Hitbox box)
        {
            foreach (Collider collider in Colliders)
            {
                // Members sit relative to the list's entity.
                collider.Entity = Entity;
                if (collider.Collide(box)) return true;
            }
            return false;
        }
    }

    public static class Calc
    {
        public static Random Random = new();

        public static float NextFloat(this Random random) => (float)random.NextDouble();

        public static Color HexToColor(string hex) => new(
            Convert.ToInt32(hex.Substring(0, 2), 16),
            Convert.ToInt32(hex.Substring(2, 2), 16),
            Convert.ToInt32(hex.Substring(4, 2), 16));

        /// <summary>Hue, saturation and value in 0..1; the hue wraps.</summary>
        public static Color HsvToColor(float hue, float s, float v)
        {
            float h = (hue % 1f + 1f) % 1f * 6f;
            float c = v * s, x = c * (1f - Math.Abs(h % 2f - 1f)), m = v - c;
            Vector3 rgb = (int)h switch
            {
                0 => new Vector3(c, x, 0f),
                1 => new Vector3(x, c, 0f),
                2 => new Vector3(0f, c, x),
                3 => new Vector3(0f, x, c),
                4 => new Vector3(x, 0f, c),
                _ => new Vector3(c, 0f, x)
            };
            return new Color(rgb + new Vector3(m));
        }

        public static float YoYo(float value) => value <= 0.5f ? value * 2f : 1f - (value - 0.5f) * 2f;

        public static float Angle(Vector2 from, Vector2 to) => MathF.Atan2(to.Y - from.Y, to.X - from.X);
    }
}
