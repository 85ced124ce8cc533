/*
 * Draws short-lived Doom effects in a KSP flight scene. DoomEffect keeps two body-relative points
 * and an age. Each Tick advances the age and moves the root object to the start point. It then
 * either stretches a two-point line between the points or, once Configure has chosen a WAD sprite
 * prefix, picks an animation frame by the fraction of lifetime used and hands it to
 * DoomWorldSprite. DoomWorldSprite builds and caches one Unity Sprite per lump name and turns its
 * child object to face a camera. Tick returns false once the lifetime is spent, and Dispose
 * destroys the cached sprites, any material created here and the root object.
 */
using UnityEngine;
using System.Collections.Generic;

namespace KerbalDoom
{
    // Billboards one WAD sprite frame as seen from a world camera.
    internal sealed class DoomWorldSprite
    {
        private readonly GameObject root;
        private readonly SpriteRenderer renderer;
        private readonly DoomAssets assets;
        private readonly Material material;
        /// <summary>
        /// True only when the constructor made its own material, so Dispose destroys that one and
        /// leaves a passed-in shared material alone.
        /// </summary>
        private readonly bool ownsMaterial;
        /// <summary>
        /// Cache keyed by lump name: each Sprite is created once, reused on later frames and
        /// destroyed in Dispose.
        /// </summary>
        private readonly Dictionary<string, Sprite> frames = new Dictionary<string, Sprite>();

        public DoomWorldSprite(GameObject parent, DoomAssets source, Material sharedMaterial)
        {
            assets = source;
            root = new GameObject("WAD sprite");
            root.transform.SetParent(parent.transform, false);
            renderer = root.AddComponent<SpriteRenderer>();
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ownsMaterial = sharedMaterial == null;
            material = sharedMaterial != null ? sharedMaterial : new Material(Shader.Find("Sprites/Default"));
            renderer.sharedMaterial = material;
        }

        public bool SetFrame(string name, bool flip, float scale)
        {
            // A missing name or texture hides the renderer instead of leaving the previous frame
            // showing.
            if (string.IsNullOrEmpty(name)) { renderer.enabled = false; return false; }
            Sprite sprite;
            if (!frames.TryGetValue(name, out sprite))
            {
                Texture2D texture = assets.TryTexture(name);
                if (texture == null) { renderer.enabled = false; return false; }
                WadArchive.Patch info = assets.Info(name);
                // Patch offsets are measured from the left and down from the top, while Unity
                // pivots count up from the bottom. For example, Width 20, Height 30, Left 10 and
                // Top 25 give a pivot of (0.5, 0.1667). Clamping keeps offsets outside the image
                // on its edge.
                Vector2 pivot = new Vector2(
                    Mathf.Clamp01(info.Left / (float)info.Width),
                    Mathf.Clamp01((info.Height - info.Top) / (float)info.Height));
                // At 32 pixels per unit, a sprite at scale 1 is max(Width, Height)/32 metres
                // across, which the scale from Configure turns back into worldBase.
                sprite = Sprite.Create(texture,
                    new Rect(0f, 0f, texture.width, texture.height), pivot, 32f, 0u, SpriteMeshType.FullRect);
                frames[name] = sprite;
            }
            renderer.sprite = sprite;
            renderer.flipX = flip;
            renderer.enabled = true;
            root.transform.localScale = Vector3.one * scale;
            return true;
        }

        public void Face(Transform camera, Vector3 up)
        {
            if (camera == null || root == null) return;
            Vector3 direction = root.transform.position - camera.position;
            // When the camera sits on the sprite, its forward vector stands in so LookRotation
            // never gets a zero vector.
            if (direction.sqrMagnitude < 0.0001f) direction = camera.forward;
            // If up is nearly parallel to the view direction (within about 11 degrees),
            // LookRotation becomes unstable, so the camera's up is used instead.
            if (Mathf.Abs(Vector3.Dot(direction.normalized, up)) > 0.98f) up = camera.up;
            root.transform.rotation = Quaternion.LookRotation(direction, up);
        }

        public void Dispose()
        {
            foreach (Sprite sprite in frames.Values) Object.Destroy(sprite);
            frames.Clear();
            if (ownsMaterial) Object.Destroy(material);
            if (root != null) Object.Destroy(root);
        }
    }

    // Doom projectile/puff lifetime, drawn as a line or as a billboarded WAD sprite.
    public sealed class DoomEffect
    {
        private readonly GameObject root;
        private readonly BodyPoint start, end;
        private Material material;
        private readonly LineRenderer line;
        private readonly float life, radius;
        private DoomWorldSprite sprite;
        private DoomAssets assets;
        private string prefix, animation;
        private float spriteScale = 1f;
        private float age;
        public Vector3 WorldPosition { get { return start.World; } }
        public string Kind { get; private set; }

        public DoomEffect(CelestialBody body, Vector3 from, Vector3 to, float lifetime,
            float size, Color color)
        {
            start = new BodyPoint(body, from);
            end = new BodyPoint(body, to);
            // Floored at 0.01 so the age/life division in Tick never divides by zero.
            life = Mathf.Max(0.01f, lifetime);
            radius = size;
            root = new GameObject("KerbalDoom/Effect");
            // Zero or negative size means a line tracer. A positive size leaves line null, and
            // nothing is drawn until Configure adds a sprite.
            if (size <= 0f)
            {
                material = new Material(Shader.Find("Unlit/Color"));
                material.color = color;
                line = root.AddComponent<LineRenderer>();
                line.sharedMaterial = material;
                line.positionCount = 2;
                line.startWidth = 0.018f;
                line.endWidth = 0.008f;
            }
            // Places the root and the line endpoints right away rather than on the first update.
            Tick(0f);
        }

        public DoomEffect(CelestialBody body, Vector3 from, Vector3 to, float lifetime,
            float size, Color color, DoomAssets source, string kind, Material spriteMaterial = null)
            : this(body, from, to, lifetime, size, color) { Configure(source, kind, spriteMaterial); }

        // Kind selects the classic WAD sprite prefix and its animation frames.
        public void Configure(DoomAssets source, string kind, Material spriteMaterial = null)
        {
            if (source == null) return;
            // Reconfiguring disposes the previous sprite's cached frames and child object first.
            if (sprite != null) sprite.Dispose();
            assets = source;
            Kind = (kind ?? "puff").ToLowerInvariant();
            switch (Kind)
            {
                case "rocket": case "revenant": prefix = "MISL"; animation = "BCD"; break;
                case "plasma": prefix = "PLSE"; animation = "ABCDE"; break;
                case "bfg": prefix = "BFE1"; animation = "ABCDEF"; break;
                case "bfgspray": prefix = "BFE2"; animation = "ABCD"; break;
                case "imp": prefix = "BAL1"; animation = "CDE"; break;
                case "caco": prefix = "BAL2"; animation = "CDE"; break;
                case "baron": prefix = "BAL7"; animation = "CDE"; break;
                case "blood": prefix = "BLUD"; animation = "ABC"; break;
                default: prefix = "PUFF"; animation = "ABCD"; break;
            }
            // The sprite replaces the line tracer, so the line is hidden.
            if (line != null) line.enabled = false;
            sprite = new DoomWorldSprite(root, source, spriteMaterial);
            bool flip;
            string first = source.Wad.FindSprite(prefix, animation[0], 1, out flip);
            WadArchive.Patch info = first == null ? null : source.Info(first);
            if (info != null)
            {
                // ~32 Doom map units per KSP metre.
                float worldBase = radius > 0f ? radius * 2f : 0.35f;
                spriteScale = Mathf.Max(0.08f, worldBase * 32f / Mathf.Max(info.Width, info.Height));
            }
            Tick(0f);
        }

        public bool Tick(float dt)
        {
            age += dt;
            if (age >= life) return false;
            root.transform.position = start.World;
            if (sprite != null)
            {
                // The frame index is floor(age/life * count), capped at the last frame. For
                // example, with "ABCD", life 1 and age 0.6: 2.4 becomes 2, which is 'C'.
                char step = animation[Mathf.Min(animation.Length - 1, (int)(age / life * animation.Length))];
                bool flip;
                string name = assets.Wad.FindSprite(prefix, step, 1, out flip);
                sprite.SetFrame(name, flip, spriteScale);
                if (FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null)
                    Draw(FlightCamera.fetch.mainCamera.transform, (Vector3)((Vector3d)start.World - start.Body.position).normalized);
            }
            else if (line != null)
            {
                line.SetPosition(0, start.World); line.SetPosition(1, end.World);
            }
            return true;
        }

        public void Draw(Transform camera, Vector3 up)
        {
            if (sprite != null)
            {
                // Draw sets the position again, so it can face another camera outside Tick.
                root.transform.position = start.World;
                sprite.Face(camera, up);
            }
        }

        public void Dispose()
        {
            if (sprite != null) sprite.Dispose();
            UnityEngine.Object.Destroy(root);
            // Only line effects create this material; sprite effects leave it null.
            if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}
