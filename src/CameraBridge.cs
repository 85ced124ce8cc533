/*
 * Gives the player a first-person view by taking over the flight camera, either from an EVA kerbal
 * or from inside a crewed vessel, and hands it back afterward. Enter saves the camera rig's
 * parent, pose and field of view, the EVA movement settings, the jetpack toggle keys and, in a
 * cockpit, the internal camera's pose. It then detaches the camera and stops its self-update, and
 * Exit writes each saved value back and clears all state. Between them, Look turns mouse input
 * into pitch, yaw or heading, and Ensure poses the camera from that state while hiding the owner's
 * renderers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KerbalDoom
{
    /// <summary>
    /// Holds at most one session: owner is set by Enter and cleared by Exit, and IsFirstPerson and
    /// Cockpit are derived from it.
    /// </summary>
    public sealed class CameraBridge
    {
        Vessel owner;
        KerbalEVA eva;
        Transform oldParent;
        Vector3 oldLocalPosition;
        Quaternion oldLocalRotation;
        /// <summary>
        /// Original forceRenderingOff per renderer, recorded only the first time Hide meets it, so
        /// repeated Ensure calls never overwrite the real original with true.
        /// </summary>
        readonly Dictionary<Renderer, bool> renderers = new Dictionary<Renderer, bool>();
        readonly Dictionary<Camera, float> nearClips = new Dictionary<Camera, float>();
        /// <summary>
        /// Prior enabled state of each competing camera behaviour that Enter disabled, restored by
        /// Exit.
        /// </summary>
        readonly Dictionary<Behaviour, bool> competing = new Dictionary<Behaviour, bool>();
        /// <summary>
        /// Horizontal look direction on EVA, kept perpendicular to Up() so it stays tangent to the
        /// body's surface as the kerbal moves.
        /// </summary>
        Vector3 heading;
        public float Sensitivity = 2f;
        public float Speed = 1f;
        /// <summary>
        /// Pitch is clamped to ±85 degrees by Look; yaw is only used in a cockpit and stays within
        /// [-180, 180).
        /// </summary>
        float pitch, yaw, walk, run, strafe, oldFoV;
        /// <summary>
        /// These flags let Exit write values back only when Enter actually captured them.
        /// </summary>
        bool characterMode, characterToggle, movementSaved, rigSaved;
        /// <summary>
        /// blockedPack is a sentinel put in both jetpack toggle slots; Exit restores a slot only if
        /// it still holds this exact instance, so a binding changed in the meantime is kept.
        /// </summary>
        KeyCodeExtended originalPackPrimary, originalPackSecondary, blockedPack;
        /// <summary>
        /// Degrees subtracted from pitch in Ensure, decaying toward zero in Look.
        /// </summary>
        public float Recoil;
        CameraManager.CameraMode originalMode;
        InternalCamera internalController;
        Camera internalViewCamera;
        Kerbal internalKerbal;
        Transform internalParent;
        Vector3 internalLocalPosition;
        Quaternion internalLocalRotation;
        /// <summary>
        /// createdIva is true when SetupCockpit switched to IVA itself, which makes Exit return to
        /// flight mode.
        /// </summary>
        bool internalScriptEnabled, internalSaved, createdIva;
        public bool IsFirstPerson { get { return owner != null; } }
        public bool Cockpit { get { return owner != null && !owner.isEVA; } }
        /// <summary>
        /// Prefers the internal camera taken over in a cockpit, else the flight main camera, or
        /// null when neither exists.
        /// </summary>
        public Camera ViewCamera { get { return internalViewCamera != null ? internalViewCamera : (FlightCamera.fetch == null ? null : FlightCamera.fetch.mainCamera); } }
        /// <summary>
        /// Aim always follows the flight main camera, because Ensure poses it in world space in
        /// both modes.
        /// </summary>
        public Transform AimTransform { get { return FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null ? FlightCamera.fetch.mainCamera.transform : null; } }
        public bool Connect() { return FlightCamera.fetch != null && FlightCamera.fetch.mainCamera != null; }
        public void Enter(Vessel vessel)
        {
            // Throws before any state is touched when there is no vessel or flight camera.
            if (vessel == null || !Connect()) throw new InvalidOperationException("Flight camera is unavailable");
            eva = vessel.isEVA ? vessel.evaController : null;
            if (vessel.isEVA && eva == null) throw new InvalidOperationException("EVA controller unavailable");
            owner = vessel;
            if (eva != null)
            {
                walk = eva.walkSpeed; run = eva.runSpeed; strafe = eva.strafeSpeed;
                characterMode = eva.CharacterFrameMode; characterToggle = eva.CharacterFrameModeToggle;
                movementSaved = true;
            }
            // The competing camera is released before the rig is read, so the saved parent and
            // pose are the ones left after its reset.
            SuspendCompetingCamera(vessel);
            Transform camera = FlightCamera.fetch.transform;
            oldParent = camera.parent; oldLocalPosition = camera.localPosition; oldLocalRotation = camera.localRotation;
            oldFoV = FlightCamera.fetch.FieldOfView; rigSaved = true;
            CameraManager manager = CameraManager.Instance;
            originalMode = manager == null ? CameraManager.CameraMode.Flight : manager.currentCameraMode;
            if (Cockpit) SetupCockpit(manager);
            else
            {
                // Jetpack toggling is disabled only on EVA by swapping both bindings for a
                // KeyCode.None binding; the originals are kept for Exit.
                originalPackPrimary = GameSettings.EVA_TogglePack.primary;
                originalPackSecondary = GameSettings.EVA_TogglePack.secondary;
                blockedPack = new KeyCodeExtended(KeyCode.None);
                GameSettings.EVA_TogglePack.primary = blockedPack;
                GameSettings.EVA_TogglePack.secondary = blockedPack;
            }
            // Heading starts as the vessel's forward projected onto the surface plane; if that
            // projection's squared length is below 0.1 (forward within about 18 degrees of up),
            // the camera's forward is used instead.
            Vector3 up = Up();
            heading = SafeTangent(vessel.transform.forward, up);
            if (Vector3.ProjectOnPlane(vessel.transform.forward, up).sqrMagnitude < 0.1f) heading = SafeTangent(camera.forward, up);
            Camera viewCamera = FlightCamera.fetch.mainCamera;
            // The near plane is pulled in to 0.03 so geometry right at the eye is not clipped,
            // after saving the old value.
            if (viewCamera != null) { nearClips[viewCamera] = viewCamera.nearClipPlane; viewCamera.nearClipPlane = 0.03f; }
            // Stopping the camera's own update and detaching it with world pose kept lets Ensure
            // set world position and rotation directly.
            FlightCamera.fetch.DeactivateUpdate(); camera.SetParent(null, true);
            // Applies the movement overrides and poses the camera at once, so the first frame is
            // already first-person.
            Move(); Ensure(vessel);
        }
        /// <summary>
        /// Enters IVA if the mode is neither IVA nor Internal, re-checks because the switch can
        /// fail, then takes over the internal camera. It saves the camera's parent, local pose and
        /// enabled state, records the active IVA kerbal for hiding, and disables its script so
        /// Ensure can drive it. Any early return leaves internalSaved false, and Ensure then falls
        /// back to a pose from the vessel's reference transform.
        /// </summary>
        void SetupCockpit(CameraManager manager)
        {
            if (manager == null) return;
            if (manager.currentCameraMode != CameraManager.CameraMode.IVA && manager.currentCameraMode != CameraManager.CameraMode.Internal)
                createdIva = manager.SetCameraIVA();
            if (manager.currentCameraMode != CameraManager.CameraMode.IVA && manager.currentCameraMode != CameraManager.CameraMode.Internal) return;
            internalController = InternalCamera.Instance;
            if (internalController == null) return;
            internalViewCamera = internalController.GetComponent<Camera>();
            // A disabled internal camera counts as absent, so ViewCamera falls back to the flight
            // camera.
            if (internalViewCamera == null || !internalViewCamera.enabled) { internalViewCamera = null; return; }
            Transform target = internalController.transform;
            internalParent = target.parent; internalLocalPosition = target.localPosition; internalLocalRotation = target.localRotation;
            internalScriptEnabled = internalController.enabled; internalSaved = true;
            internalKerbal = manager.IVACameraActiveKerbal;
            internalController.enabled = false;
        }
        /// <summary>
        /// Searches every loaded assembly for two type names and disables all live Behaviour
        /// instances of them, recording each prior enabled state. On EVA it first uses reflection
        /// to call resetCamera(vessel) on the instance's fpCameraManager when its isFirstPerson
        /// flag is true. Any reflection error is only logged, and the behaviour is still disabled.
        /// </summary>
        void SuspendCompetingCamera(Vessel vessel)
        {
            string[] names = { "FirstPerson.FirstPersonEVA", "FirstPerson.ThroughTheEyes" };
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) foreach (string name in names)
            {
                Type type = assembly.GetType(name, false);
                if (type == null) continue;
                foreach (UnityEngine.Object instance in UnityEngine.Object.FindObjectsOfType(type))
                {
                    Behaviour behaviour = instance as Behaviour;
                    if (behaviour == null) continue;
                    if (eva != null)
                    {
                        try
                        {
                            FieldInfo field = type.GetField("fpCameraManager"); object manager = field == null ? null : field.GetValue(instance);
                            FieldInfo active = manager == null ? null : manager.GetType().GetField("isFirstPerson");
                            MethodInfo reset = manager == null ? null : manager.GetType().GetMethod("resetCamera");
                            if (active != null && reset != null && (bool)active.GetValue(manager)) reset.Invoke(manager, new object[] { vessel });
                        }
                        catch (Exception ex) { Debug.LogWarning("[KerbalDoom] Optional camera release: " + ex.Message); }
                    }
                    competing[behaviour] = behaviour.enabled; behaviour.enabled = false;
                }
            }
        }
        /// <summary>
        /// Undoes Enter's changes: key bindings, renderer visibility, near planes, EVA movement,
        /// the internal camera pose, the camera mode, the flight camera rig, and then the competing
        /// cameras. It finally resets every field, so the next Enter starts fresh and IsFirstPerson
        /// becomes false.
        /// </summary>
        public void Exit(Vessel vessel)
        {
            if (blockedPack != null)
            {
                if (object.ReferenceEquals(GameSettings.EVA_TogglePack.primary, blockedPack)) GameSettings.EVA_TogglePack.primary = originalPackPrimary;
                if (object.ReferenceEquals(GameSettings.EVA_TogglePack.secondary, blockedPack)) GameSettings.EVA_TogglePack.secondary = originalPackSecondary;
            }
            // Null keys are skipped so renderers or cameras destroyed during the session are
            // ignored.
            foreach (KeyValuePair<Renderer, bool> item in renderers) if (item.Key != null) item.Key.forceRenderingOff = item.Value;
            foreach (KeyValuePair<Camera, float> item in nearClips) if (item.Key != null) item.Key.nearClipPlane = item.Value;
            if (eva != null && movementSaved) { eva.walkSpeed = walk; eva.runSpeed = run; eva.strafeSpeed = strafe; eva.CharacterFrameMode = characterMode; eva.CharacterFrameModeToggle = characterToggle; }
            if (internalController != null && internalSaved)
            {
                internalController.transform.SetParent(internalParent, false); internalController.transform.localPosition = internalLocalPosition;
                internalController.transform.localRotation = internalLocalRotation; internalController.enabled = internalScriptEnabled;
            }
            CameraManager manager = CameraManager.Instance;
            // IVA is kept only when the player was already in IVA before Enter and the same vessel
            // is still active; if IVA was created, or taken over for a vessel no longer active,
            // flight mode is restored.
            bool keepIva = internalSaved && !createdIva && FlightGlobals.ActiveVessel == owner;
            if ((createdIva || (internalSaved && !keepIva)) && manager != null) manager.SetCameraFlight();
            if (FlightCamera.fetch != null && rigSaved)
            {
                Transform camera = FlightCamera.fetch.transform;
                // If the old parent no longer exists the camera goes to the pivot; local values
                // are then applied relative to whichever parent it got.
                camera.SetParent(oldParent != null ? oldParent : FlightCamera.fetch.GetPivot(), false);
                camera.localPosition = oldLocalPosition; camera.localRotation = oldLocalRotation; FlightCamera.fetch.SetFoV(oldFoV);
                // While IVA is kept, the flight camera stays without its own update.
                if (keepIva) FlightCamera.fetch.DeactivateUpdate(); else FlightCamera.fetch.ActivateUpdate();
            }
            foreach (KeyValuePair<Behaviour, bool> item in competing) if (item.Key != null) item.Key.enabled = item.Value;
            owner = null; eva = null; internalController = null; internalViewCamera = null; internalKerbal = null; blockedPack = null;
            movementSaved = false; rigSaved = false; internalSaved = false; createdIva = false; pitch = 0f; yaw = 0f;
            renderers.Clear(); nearClips.Clear(); competing.Clear();
        }
        /// <summary>
        /// In a cockpit, horizontal mouse motion changes yaw and wraps it, e.g. yaw 170 plus 20
        /// gives Repeat(370, 360) - 180 = -170. On EVA it rotates heading about Up() instead.
        /// Vertical motion lowers pitch and clamps it to ±85.
        /// </summary>
        public void Look(float dt, bool input)
        {
            if (owner == null) return;
            // Heading is re-projected on every call because Up() changes as the kerbal moves over
            // the body.
            if (!Cockpit) heading = SafeTangent(heading, Up());
            if (input)
            {
                float mouseX = Input.GetAxis("Mouse X") * Sensitivity;
                if (Cockpit) yaw = Mathf.Repeat(yaw + mouseX + 180f, 360f) - 180f;
                else heading = Quaternion.AngleAxis(mouseX, Up()) * heading;
                pitch = Mathf.Clamp(pitch - Input.GetAxis("Mouse Y") * Sensitivity, -85f, 85f);
            }
            // Recoil decays by 12 degrees per second even without input, so a recoil of 6 is gone
            // in 0.5 seconds.
            Recoil = Mathf.MoveTowards(Recoil, 0f, dt * 12f);
        }
        /// <summary>
        /// Speed is clamped to [0.5, 3]: Speed 1 gives walk and strafe 4.5 with run 8.5, and Speed
        /// 5 clamps to 3, giving 13.5 and 25.5.
        /// </summary>
        public void Move()
        {
            if (eva == null) return;
            eva.walkSpeed = 4.5f * Mathf.Clamp(Speed, 0.5f, 3f); eva.strafeSpeed = eva.walkSpeed; eva.runSpeed = 8.5f * Mathf.Clamp(Speed, 0.5f, 3f);
            eva.CharacterFrameMode = true; eva.CharacterFrameModeToggle = true;
        }
        public void Ensure(Vessel vessel)
        {
            if (owner == null || FlightCamera.fetch == null) return;
            if (eva != null) Hide(owner.GetComponentsInChildren<Renderer>(true));
            else if (internalKerbal != null) Hide(internalKerbal.GetComponentsInChildren<Renderer>(true));
            // Repeated on every call so the camera is always detached and not self-updating before
            // it is posed.
            FlightCamera.fetch.DeactivateUpdate(); Transform camera = FlightCamera.fetch.transform; camera.SetParent(null, true);
            if (Cockpit)
            {
                // Recoil raises the view by reducing pitch; yaw is applied on top of the seat's
                // own orientation.
                Quaternion local = Quaternion.Euler(pitch - Recoil, yaw, 0f);
                if (internalController != null && internalSaved && internalParent != null)
                {
                    internalController.enabled = false; Transform target = internalController.transform;
                    // Built from the saved local pose rather than the current transform, so
                    // rotation does not build up across calls.
                    target.position = internalParent.TransformPoint(internalLocalPosition);
                    target.rotation = internalParent.rotation * internalLocalRotation * local;
                    // The internal camera lives in internal space, so its pose is converted to
                    // world space for the flight camera.
                    camera.position = InternalSpace.InternalToWorld(target.position);
                    camera.rotation = InternalSpace.InternalToWorld(target.rotation);
                    if (internalViewCamera != null) FlightCamera.fetch.SetFoV(internalViewCamera.fieldOfView);
                }
                else
                {
                    Transform reference = owner.ReferenceTransform != null ? owner.ReferenceTransform : owner.transform;
                    camera.position = reference.position + reference.up * 0.4f;
                    // Without an internal camera, the view sits 0.4 units along the reference's up
                    // axis and looks along it, with negative forward as screen up.
                    camera.rotation = Quaternion.LookRotation(reference.up, -reference.forward) * local;
                }
                return;
            }
            Vector3 up = Up();
            // EVA eye point: 0.72 units above the kerbal's origin and 0.08 ahead along heading.
            camera.position = owner.transform.position + up * 0.72f + heading * 0.08f;
            camera.rotation = Quaternion.LookRotation(heading, up) * Quaternion.Euler(pitch - Recoil, 0f, 0f);
        }
        void Hide(Renderer[] values)
        {
            foreach (Renderer renderer in values)
            {
                if (!renderers.ContainsKey(renderer)) renderers[renderer] = renderer.forceRenderingOff;
                renderer.forceRenderingOff = true;
            }
        }
        /// <summary>
        /// Radial direction from the body's centre, computed in double precision before narrowing
        /// to float.
        /// </summary>
        Vector3 Up() { return (Vector3)((Vector3d)owner.transform.position - owner.mainBody.position).normalized; }
        /// <summary>
        /// Projects direction onto the plane normal to up; if the result is near zero, because
        /// direction is parallel to up, a cross product with a world axis gives a perpendicular
        /// instead, and a second axis covers up lying along the first.
        /// </summary>
        static Vector3 SafeTangent(Vector3 direction, Vector3 up)
        {
            Vector3 result = Vector3.ProjectOnPlane(direction, up).normalized;
            if (result.sqrMagnitude < 0.01f) result = Vector3.Cross(up, Vector3.right).normalized;
            if (result.sqrMagnitude < 0.01f) result = Vector3.Cross(up, Vector3.forward).normalized;
            return result;
        }
    }
}
