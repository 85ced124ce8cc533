/*
 * Runs the moving parts of a wave-based shooter set on a planet's surface: wave rules, enemies,
 * projectiles and loot. Each object keeps its position as a BodyPoint, and its world position is
 * recomputed from latitude, longitude and altitude whenever it is read. Enemies keep their own
 * timers and rely on the owning KerbalDoomAddon for targets, ground and wall casts, sounds, damage
 * and new projectiles. The Draw methods pick a WAD sprite frame and view rotation and turn each
 * billboard toward the camera.
 */
using System;
using UnityEngine;
namespace KerbalDoom
{
    public static class WaveRules
    {
        /// <summary>
        /// Computes 3 + 2 × wave, treating waves below 1 as 1 and capping the result at 30: wave 1
        /// gives 5, wave 5 gives 13, and wave 14 onward gives 30. The long arithmetic avoids
        /// overflow for huge wave numbers.
        /// </summary>
        public static int Size(int wave) { return (int)Math.Min(30L, 3L + Math.Max(1L, wave) * 2L); }
        public static bool Boss(int wave) { return wave > 0 && wave % 5 == 0; }
        public static int EnemyTier(int wave) { return wave < 3 ? 4 : wave < 5 ? 7 : 8; }
        /// <summary>
        /// Fills toward capacity, adds at most one pack, and never returns a negative amount.
        /// Current 90, capacity 100 and pack 20 give 10; a current above capacity gives 0.
        /// </summary>
        public static int ReloadAmount(int current, int capacity, int pack) { return Math.Max(0, Math.Min(pack, capacity - current)); }
        /// <summary>
        /// A saved wave that was not pending resumes one lower, never below 0: (4, false) gives 3
        /// and (4, true) gives 4.
        /// </summary>
        public static int ResumeWave(int saved, bool pending) { return Math.Max(0, saved - (pending ? 0 : 1)); }
    }
    public sealed class DoomTarget { public Vessel Vessel; public Part Part; public Vector3 Position; }
    public sealed class BodyPoint
    {
        public readonly CelestialBody Body;
        /// <summary>
        /// The position is held relative to the body, so it stays on the same surface spot while
        /// the body moves and turns in world space.
        /// </summary>
        private double latitude, longitude, altitude;
        public BodyPoint(CelestialBody body, Vector3 world) { Body = body; Set(world); }
        public void Set(Vector3 world) { Vector3d pos = world; latitude = Body.GetLatitude(pos, false); longitude = Body.GetLongitude(pos, false); altitude = Body.GetAltitude(pos); }
        public Vector3 World { get { return Body.GetWorldSurfacePosition(latitude, longitude, altitude); } }
    }
    public sealed class DoomEnemy
    {
        public readonly MonsterSpec Spec; public readonly GameObject Root; public readonly CapsuleCollider Collider; public readonly BodyPoint Position; public readonly SpriteRenderer Renderer;
        public int Health; public float Age, DeathAge, NextAttack, AttackAnimation, HurtAnimation; public bool Dead { get { return Health <= 0; } }
        private Vector3 facing; private DoomTarget target; private float targetAge, burstTimer; private int burstLeft; private float steerTimer; private Vector3 steer;
        public DoomEnemy(MonsterSpec spec, CelestialBody body, Vector3 position, Material material)
        {
            Spec = spec; Health = spec.Health; Position = new BodyPoint(body, position); Root = new GameObject("KerbalDoom/" + spec.Prefix); Root.layer = 0; Root.transform.position = position;
            // The trigger capsule spans from the root's origin up to the monster's height, so the
            // root marks the monster's feet.
            Collider = Root.AddComponent<CapsuleCollider>(); Collider.isTrigger = true; Collider.height = spec.Height; Collider.radius = spec.Radius; Collider.center = Vector3.up * spec.Height / 2f;
            GameObject bill = new GameObject("Billboard"); bill.transform.SetParent(Root.transform, false); Renderer = bill.AddComponent<SpriteRenderer>(); Renderer.sharedMaterial = material; Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            NextAttack = UnityEngine.Random.Range(0.8f, 2f);
        }
        public void Damage(int amount, KerbalDoomAddon owner)
        {
            // Hits on a dead enemy are ignored, so the kill count and the death event fire once
            // per enemy. Health may end below zero.
            if (Dead) return; Health -= amount; HurtAnimation = 0.15f;
            if (Dead) { Collider.enabled = false; owner.Kills++; owner.PlayAt(Spec.DeathSound, Position.World, 0.6f); owner.OnEnemyKilled(this); Debug.Log("[KerbalDoom] KILL " + Spec.Prefix); }
        }
        public void Tick(float dt, KerbalDoomAddon owner)
        {
            Age += dt; AttackAnimation -= dt; HurtAnimation -= dt; NextAttack -= dt;
            // Every tick, dead or alive, the root is moved back to the surface point and stood
            // upright along the local up.
            Vector3 pivot = Position.World; Vector3 up = owner.UpAt(pivot); Root.transform.position = pivot; Root.transform.rotation = Quaternion.FromToRotation(Vector3.up, up);
            if (Dead) { DeathAge += dt; return; }
            targetAge -= dt;
            // The target is refreshed every 0.6 s, or sooner if it is missing or its part has
            // died.
            if (targetAge <= 0f || target == null || target.Part == null || target.Part.State == PartStates.DEAD) { target = owner.FindTarget(pivot); targetAge = 0.6f; }
            // While the target's vessel is packed, the enemy neither moves nor attacks.
            if (target == null || target.Part == null || target.Vessel == null || target.Vessel.packed) return;
            target.Position = owner.TargetPosition(target.Part, pivot + up * Spec.Height * 0.5f);
            Vector3 targetPoint = target.Position; Vector3 aim = targetPoint - (pivot + up * Spec.Height * 0.65f); float distance = aim.magnitude;
            // A boss burst fires one projectile (speed 26, blast radius 4) every 0.25 s. The
            // attack sets burstTimer to 0 after this point, so the first shot leaves on the
            // following tick.
            if (burstLeft > 0) { burstTimer -= dt; if (burstTimer <= 0f) { owner.SpawnProjectile(pivot + up * Spec.Height * 0.65f, aim.normalized, false, Spec.Damage, 26f, 4f, false, null); owner.PlayAt(Spec.AttackSound, pivot, 0.65f); burstLeft--; burstTimer = 0.25f; } }
            Vector3 planar = Vector3.ProjectOnPlane(aim, up).normalized; if (planar.sqrMagnitude > 0.01f) facing = planar;
            // Melee monsters (range below 3) close to 1.25 units and the others stop at 7. There
            // is no movement while the 0.4 s attack animation runs.
            if (AttackAnimation <= 0f && distance > ((Spec.Range < 3f) ? 1.25f : 7f))
            {
                float speed = Spec.Speed * ((Spec.Prefix == "SARG" && distance < 12f) ? 1.5f : 1f); Vector3 move = planar * speed * dt;
                // When a wall lies within radius + 0.7 ahead, the enemy takes a side direction
                // from OpenDirection and re-chooses it every 0.3 s; the parity of its instance ID
                // picks the side. A steered move uses the base Speed, without the SARG boost.
                RaycastHit wall; if (owner.WorldCast(pivot + up * 0.55f, planar, Spec.Radius + 0.7f, out wall)) { steerTimer -= dt; if (steerTimer <= 0f) { steer = owner.OpenDirection(pivot, planar, up, Spec.Radius, Spec.Height, Root.GetInstanceID() % 2 == 0); steerTimer = 0.3f; } move = steer * Spec.Speed * dt; }
                Vector3 next = pivot + move; Vector3 floor;
                // The ground probe starts 3 units above the next spot and reaches 8 units down.
                // Walkers settle 0.03 above the floor and flyers hover 1.5 ± 0.2 above it. A
                // walker refuses any step whose wanted height is 1.2 units or more above its
                // current point.
                if (owner.Ground(next + up * 3f, up, 8f, out floor))
                {
                    Vector3 wanted = floor + up * (Spec.Flying ? 1.5f + 0.2f * Mathf.Sin(Age * 2f) : 0.03f);
                    if (Vector3.Dot(wanted - pivot, up) < 1.2f || Spec.Flying) Position.Set(Vector3.MoveTowards(next, wanted, Spec.Speed * dt + 0.1f));
                }
            }
            // Melee reach is never less than radius + 1.
            float attackRange = Spec.Range < 3f ? Mathf.Max(Spec.Range, Spec.Radius + 1f) : Spec.Range;
            if (NextAttack <= 0f && distance <= attackRange && owner.CanHitTarget(pivot + up * Spec.Height * 0.65f, target))
            {
                NextAttack = Spec.Cooldown + UnityEngine.Random.Range(0f, 0.4f); AttackAnimation = 0.4f; owner.PlayAt(Spec.AttackSound, pivot, 0.5f);
                // Bosses start a three-shot burst. Hitscan monsters hit with a chance that falls
                // linearly from 0.85 at point blank to 0.22 at full range, which is 0.535 at half
                // range. Melee monsters hit directly. All others launch one projectile: SKEL shots
                // fly at 18 and home in, others fly at 12, and the monster prefix sets the
                // projectile's look.
                if (Spec.Boss) { burstLeft = 3; burstTimer = 0f; }
                else if (Spec.Hitscan) { if (UnityEngine.Random.value < Mathf.Lerp(0.85f, 0.22f, distance / Spec.Range)) owner.AttackTarget(target, Spec.Damage); }
                else if (Spec.Range < 3f) owner.AttackTarget(target, Spec.Damage);
                else owner.SpawnProjectile(pivot + up * Spec.Height * 0.65f, aim.normalized, false, Spec.Damage, Spec.Prefix == "SKEL" ? 18 : 12, 0f, Spec.Prefix == "SKEL", target, Spec.Prefix == "HEAD" ? "caco" : (Spec.Prefix == "BOS2" || Spec.Prefix == "BOSS") ? "baron" : Spec.Prefix == "SKEL" ? "revenant" : "imp");
            }
        }
        public void Draw(DoomAssets assets, Transform camera, Vector3 up)
        {
            Vector3 pivot = Position.World; Root.transform.position = pivot; Root.transform.rotation = Quaternion.FromToRotation(Vector3.up, up);
            Vector3 toCamera = Vector3.ProjectOnPlane(camera.position - pivot, up); if (toCamera.sqrMagnitude < .001f) toCamera = -camera.forward; Renderer.transform.rotation = Quaternion.LookRotation(-toCamera.normalized, up);
            // The angle from facing to the camera direction is wrapped to 0–360 and rounded to 45°
            // steps, giving rotation 1 to 8. So 0° gives 1, 180° gives 5, and 350° rounds to 8 and
            // wraps back to 1. Before any facing is set, the angle is 0.
            float angle = Vector3.SignedAngle(facing.sqrMagnitude > .01f ? facing : toCamera, toCamera, up); int rotation = Mathf.RoundToInt((angle < 0 ? angle + 360 : angle) / 45f) % 8 + 1;
            // Dead enemies advance one death frame every 0.14 s and hold the last one. Walkers
            // cycle frames A to D at 7 frames per second, and flyers stay on A.
            char frame = (char)(Dead ? Math.Min(Spec.DeathEnd, Spec.DeathStart + (int)(DeathAge / .14f)) : AttackAnimation > 0 ? Spec.AttackFrame : ('A' + (int)(Age * 7) % (Spec.Flying ? 1 : 4)));
            // When a lump is missing, the lookup falls back to rotation 1 and then to frame A
            // rotation 1.
            bool flip; string sprite = assets.Wad.FindSprite(Spec.Prefix, frame, rotation, out flip) ?? assets.Wad.FindSprite(Spec.Prefix, frame, 1, out flip) ?? assets.Wad.FindSprite(Spec.Prefix, 'A', 1, out flip);
            // Every frame is scaled by the pixel height of frame A rotation 1, so all frames of a
            // monster share one scale whatever their own heights. flipX is set before flip is
            // reused for that lookup.
            Renderer.sprite = assets.Sprite(sprite); Renderer.flipX = flip; string firstFrame = assets.Wad.FindSprite(Spec.Prefix, 'A', 1, out flip); var info = assets.Info(firstFrame); Renderer.transform.localScale = Vector3.one * (Spec.Height * 32f / Mathf.Max(1, info.Height));
            Renderer.color = HurtAnimation > 0 ? new Color(1, .35f, .35f) : Color.white;
        }
        public void Dispose() { UnityEngine.Object.Destroy(Root); }
    }
    public sealed class DoomProjectile
    {
        public readonly BodyPoint Position; public readonly GameObject Visual; public Vector3 Direction; public readonly bool Friendly; public readonly int Damage; public readonly float Speed, BlastRadius;
        public string Kind { get; private set; }
        /// <summary>
        /// When no kind was given, a projectile with a blast radius impacts as a rocket and any
        /// other as plasma.
        /// </summary>
        public string ImpactKind { get { return Kind ?? (BlastRadius > 0f ? "rocket" : "plasma"); } }
        public int ExplosionDamage = 110;
        public float Age; public bool Homing; public DoomTarget Target;
        private DoomAssets assets; private DoomWorldSprite sprite; private string spritePrefix, animation; private bool directional; private float spriteScale = 1f;
        public DoomProjectile(CelestialBody body, Vector3 pos, Vector3 direction, bool friendly, int damage, float speed, float blastRadius, Material material)
        { Position = new BodyPoint(body, pos); Direction = direction.normalized; Friendly = friendly; Damage = damage; Speed = speed; BlastRadius = blastRadius; Visual = new GameObject("KerbalDoom/Projectile"); Visual.transform.position = pos; }
        public void Configure(DoomAssets source, string kind, Material spriteMaterial = null)
        {
            if (source == null) return;
            // Calling Configure again replaces the previous sprite. Default kind: friendly shots
            // with damage 300 or more are bfg, those with a blast radius are rocket, and the rest
            // are plasma; hostile shots are imp. Lowercasing lets any casing match, and unknown
            // kinds get the BAL1 look.
            if (sprite != null) sprite.Dispose(); assets = source; Kind = (kind ?? (Friendly ? (Damage >= 300 ? "bfg" : (BlastRadius > 0 ? "rocket" : "plasma")) : "imp")).ToLowerInvariant(); directional = false;
            switch (Kind) {
                case "rocket": spritePrefix = "MISL"; animation = "A"; directional = true; spriteScale = .6f; break;
                case "revenant": spritePrefix = "FATB"; animation = "AB"; directional = true; spriteScale = .55f; break;
                case "plasma": spritePrefix = "PLSS"; animation = "AB"; spriteScale = .55f; break;
                case "bfg": spritePrefix = "BFS1"; animation = "AB"; spriteScale = .75f; break;
                case "caco": spritePrefix = "BAL2"; animation = "AB"; spriteScale = .6f; break;
                case "baron": spritePrefix = "BAL7"; animation = "AB"; directional = true; spriteScale = .65f; break;
                default: spritePrefix = "BAL1"; animation = "AB"; spriteScale = .6f; break; }
            sprite = new DoomWorldSprite(Visual, source, spriteMaterial);
            // Draws once straight away, with up taken from the body's centre, so the sprite has a
            // frame before the next update.
            if (FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null) Draw(FlightCamera.fetch.mainCamera.transform, ((Vector3d)Position.World - Position.Body.position).normalized);
        }
        public void Draw(Transform camera, Vector3 up)
        {
            if (Visual == null) return;
            // The visual follows the body point even when no sprite has been configured.
            Visual.transform.position = Position.World;
            if (sprite == null || camera == null) return;
            int rotation = 1;
            // Only rocket, revenant and baron shots choose a view rotation. It comes from the
            // angle between the flight direction and the camera on the local plane, mapped to 1–8
            // as for enemies; all other kinds use rotation 1.
            if (directional) { Vector3 a = Vector3.ProjectOnPlane(Direction, up), b = Vector3.ProjectOnPlane(camera.position - Position.World, up); if (a.sqrMagnitude > .0001f && b.sqrMagnitude > .0001f) { float angle = Vector3.SignedAngle(a, b, up); rotation = Mathf.RoundToInt((angle < 0 ? angle + 360 : angle) / 45f) % 8 + 1; } }
            // Cycles through the animation letters at 8 frames per second.
            char frame = animation[(int)(Age * 8) % animation.Length]; bool flip;
            string frameName = assets.Wad.FindSprite(spritePrefix, frame, rotation, out flip) ?? assets.Wad.FindSprite(spritePrefix, frame, 1, out flip);
            sprite.SetFrame(frameName, flip, spriteScale); sprite.Face(camera, up);
        }
        public void Dispose() { if (sprite != null) sprite.Dispose(); UnityEngine.Object.Destroy(Visual); }
    }
    public sealed class DoomPickup
    {
        public readonly GameObject Root; public readonly BodyPoint Position; public readonly string Item; public float Age;
        public DoomPickup(CelestialBody body, Vector3 position, string item, DoomAssets assets, Material material)
        {
            Position = new BodyPoint(body, position); Item = item; Root = new GameObject("KerbalDoom/Loot/" + item); var renderer = Root.AddComponent<SpriteRenderer>(); renderer.sharedMaterial = material;
            string sprite = item == "kdMedkit" ? "MEDIA0" : item == "kdArmor" ? "ARM1A0" : item == "kdShells" ? "SHELA0" : item == "kdCells" ? "CELLA0" : "CLIPA0";
            renderer.sprite = assets.Sprite(sprite); Root.transform.localScale = Vector3.one * .6f;
        }
        public void Draw(Transform camera, Vector3 up)
        {
            // Bobs 0.1 units up and down and turns about the local up axis to follow the camera.
            if (Root == null) return; Root.transform.position = Position.World + up * .1f * Mathf.Sin(Age * 3f);
            Vector3 toCamera = Vector3.ProjectOnPlane(Root.transform.position - camera.position, up); if (toCamera.sqrMagnitude > .001f) Root.transform.rotation = Quaternion.LookRotation(toCamera, up);
        }
        public void Dispose() { if (Root != null) UnityEngine.Object.Destroy(Root); }
    }
}
