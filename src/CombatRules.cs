/*
 * Pure rules for combat and layout: whether ambient encounters may occur, part durability from
 * mass, screen placement of weapon sprite frames and the lowest opaque sprite row; PartDamageState
 * tracks damage against that durability.
 */
using System;
using UnityEngine;

namespace KerbalDoom
{
    public static class CombatRules
    {
        public static bool AmbientAllowed(string bodyName, bool homeWorld, bool terrain, bool landed, bool splashed, double altitude) {
            // Allowed only off the home world and on any body other than one named Kerbin
            // (case-insensitive), on terrain, landed, not splashed and below altitude 40.
            return !homeWorld && !string.Equals(bodyName, "Kerbin", StringComparison.OrdinalIgnoreCase) && terrain && landed && !splashed && altitude < 40.0;
        }
        public static float PartDurability(float mass) {
            // 60 plus 120 per unit of mass, clamped to [50, 1000]: negative mass gives 60, mass 2
            // gives 300, mass 10 gives 1000.
            return Math.Max(50f, Math.Min(1000f, 60f + Math.Max(0f, mass) * 120f));
        }
        public struct Placement { public float X, Y, Width, Height; }
        public static Placement WeaponPlacement(WadArchive.Patch frame, WadArchive.Patch ready, float width, float height, float hud, float scale) {
            // Anchors every frame to the ready frame's bottom-centre, placed 2 pixels above the
            // HUD, so offsets stay consistent.
            float readyScreenX = width * 0.5f + (ready.Left - ready.Width * 0.5f) * scale;
            float readyScreenY = height - hud - 2f + (ready.Top - ready.Height) * scale;
            return new Placement { X = readyScreenX - frame.Left * scale, Y = readyScreenY - frame.Top * scale, Width = frame.Width * scale, Height = frame.Height * scale };
        }
        public static int BottomOpaqueRow(WadArchive.Patch patch) {
            // Reads the alpha byte of RGBA pixels from the bottom row up; a fully transparent
            // patch returns its last row.
            for (int y = patch.Height - 1; y >= 0; y--)
                for (int x = 0; x < patch.Width; x++) if (patch.Pixels[(y * patch.Width + x) * 4 + 3] != 0) return y;
            return patch.Height - 1;
        }
    }

    public sealed class PartDamageState {
        public float Health { get; private set; }
        public PartDamageState(float mass) { Health = CombatRules.PartDurability(mass); }
        /// <summary>
        /// Negative damage counts as zero; returns true once health reaches zero and on every later
        /// call.
        /// </summary>
        public bool Apply(int damage) { Health = Math.Max(0f, Health - Math.Max(0, damage)); return Health <= 0f; }
    }
}
