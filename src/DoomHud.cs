/*
 * Draws the status bar at the bottom of the screen through Unity's immediate-mode GUI, so it must
 * run during OnGUI. Every element is placed in the bar's native 320×32 pixel grid and scaled by
 * one whole-number factor, with the bar centred horizontally. All art comes from
 * DoomAssets.TryTexture, so a missing patch is simply skipped instead of drawn as a placeholder.
 */
using System;
using UnityEngine;

namespace KerbalDoom
{
    // Classic Doom status bar. Bar art is native-width; the action area above
    // it remains fully open so the spacecraft stays visible.
    public static class DoomHud
    {
        public const float NativeWidth = 320f, NativeHeight = 32f;
        public static float PixelScale(float width, float height)
        {
            // The scale is the largest whole factor that fits both 320 across and 200 down, and at
            // least 1: at 1920×1080, min(6, 5.4) floors to 5.
            return Mathf.Max(1f, Mathf.Floor(Mathf.Min(width / NativeWidth, height / 200f)));
        }
        public static float BarHeight(float width, float height)
        {
            return NativeHeight * PixelScale(width, height);
        }
        public static void Draw(DoomAssets assets, float width, float height, int health,
            int armor, int weapon, int[] ammo, bool infinite, int kills, float hurt,
            bool[] owned = null, int keyMask = 0, int skullMask = 0)
        {
            if (assets == null) return;
            float s = PixelScale(width, height), barH = NativeHeight * s;
            // At scale 5 on a 1920-wide screen, the bar is 160 pixels high and starts at left =
            // (1920 − 1600) / 2 = 160.
            float left = (width - NativeWidth * s) * .5f, top = height - barH;
            var oldColor = GUI.color;
            GUI.color = Color.white;
            DoomUi.DrawPanel(assets, new Rect(0, top, width, barH), false);
            Patch(assets, "STBAR", left, top, 0, 0, s);
            Patch(assets, "STARMS", left, top, 104, 0, s);
            // An out-of-range weapon index uses ammo slot 0.
            int ammoType = weapon >= 0 && weapon < WeaponSpec.All.Length
                ? WeaponSpec.All[weapon].AmmoSlot : 0;
            // Doom's fist and chainsaw do not consume ammo; their ammo count
            // is therefore hidden instead of shown as a false zero.
            bool infiniteWeapon = weapon >= 0 && weapon < WeaponSpec.All.Length &&
                                  WeaponSpec.All[weapon].Cost == 0;
            if (!infiniteWeapon)
            {
                if (infinite) DoomUi.DrawText(assets, "INF", new Rect(left + 3*s, top + 3*s, 40*s, 16*s), s);
                else Number(assets, Value(ammo, ammoType), 44, 3, left, top, s, true, 3);
            }
            Number(assets, Math.Max(0, health), 90, 3, left, top, s, true, 3);
            Patch(assets, "STTPRCNT", left, top, 90, 3, s);
            Number(assets, Math.Max(0, armor), 221, 3, left, top, s, true, 3);
            Patch(assets, "STTPRCNT", left, top, 221, 3, s);
            // Maps health to face levels 0..4: 100 or more gives 0, 50 gives 250 / 101 = 2, and 0
            // or below gives 4.
            int level = Mathf.Clamp((100 - Math.Min(100, health)) * 5 / 101, 0, 4);
            string face = health <= 0 ? "STFDEAD0" : hurt > .05f
                ? "STFOUCH" + level : "STFST" + level + (int)(Time.realtimeSinceStartup * 1.5f % 3);
            // If a face patch is missing, it falls back to frame 0 of the idle face at the same
            // level.
            if (assets.TryTexture(face) == null) face = "STFST" + level + "0";
            Patch(assets, face, left, top, 143, 0, s);
            // Maps the six arms positions to weapon indices; position 1 also lights up for weapon
            // 2.
            int[] slots = { 0, 1, 3, 4, 5, 7 };
            for (int i = 0; i < slots.Length; i++)
            {
                bool selected = weapon == slots[i] || (i == 1 && weapon == 2);
                // Without an ownership array, only the selected slot counts as owned.
                bool have = owned == null ? selected : Has(owned, slots[i]) || (i == 1 && Has(owned, 2));
                string name = (have ? "STYSNUM" : "STGNUM") + (i + 2);
                bool missing = assets.TryTexture(name) == null;
                // Fall back to the Y stack rather than showing Unity's white
                // replacement square if a third-party WAD omits grey patches.
                if (missing) name = "STYSNUM" + (i + 2);
                var slotColor = GUI.color;
                // A fallback patch for an unowned slot is tinted grey so it still looks unowned.
                if (!have && missing) GUI.color = new Color(.5f, .5f, .5f, 1f);
                // Arranged as 3 columns and 2 rows, spaced 12 and 10 native pixels apart.
                Patch(assets, name, left, top, 111 + (i % 3) * 12, 4 + (i / 3) * 10, s);
                GUI.color = slotColor;
            }
            // Yellow current/max pairs: bullets, shells, rockets, cells.
            int[] rows = { 5, 11, 17, 23 };
            for (int t = 0; t < 4; t++)
            {
                // Current ammo is right-aligned at x 288 and the cap at x 314.
                Number(assets, Value(ammo, t), 288, rows[t], left, top, s, false, 3);
                Number(assets, DoomInventory.AmmoCaps[t], 314, rows[t], left, top, s, false, 3);
            }
            for (int k = 0; k < 3; k++)
            {
                // Bit k marks key k; a set skull bit uses STKEYS k+3 and takes precedence over the
                // key.
                bool skull = (skullMask & (1 << k)) != 0;
                if (skull || (keyMask & (1 << k)) != 0) Patch(assets, "STKEYS" + (k + (skull ? 3 : 0)), left, top, 239, 3 + k * 10, s);
            }
            // When the margins beside the bar are wide enough, they show the
            // menu key and the kill count.
            if (left >= 54*s)
            {
                // These labels need a margin of at least 54 native pixels: at scale 5 that is 270
                // pixels, so a 1920-wide screen with left = 160 does not show them.
                DoomUi.DrawText(assets, "F7 MENU", new Rect(8*s, top + 5*s, left - 12*s, 10*s), s);
                DoomUi.DrawText(assets, "KILLS " + Math.Max(0, kills), new Rect(left + NativeWidth*s + 7*s, top + 5*s, left - 12*s, 20*s), s);
            }
            GUI.color = oldColor;
        }
        static bool Has(bool[] owned, int index)
        {
            // An index outside the array counts as not owned.
            return index >= 0 && index < owned.Length && owned[index];
        }
        static int Value(int[] values, int index)
        {
            // Missing arrays, bad indices and negative counts all read as 0.
            return values != null && index >= 0 && index < values.Length ? Math.Max(0, values[index]) : 0;
        }
        static void Number(DoomAssets assets, int value, float right, float y,
            float left, float top, float s, bool tall, int digits)
        {
            // Caps the value at 10^digits − 1, so with 3 digits 1500 shows as 999.
            string text = Math.Min(value, (int)Math.Pow(10, digits) - 1).ToString();
            string prefix = tall ? "STTNUM" : "STYSNUM";
            float x = right;
            // Digits are drawn from right to left, each moving x left by its own glyph width; a
            // missing glyph is skipped and leaves no gap.
            for (int i = text.Length - 1; i >= 0; i--)
            {
                var texture = assets.TryTexture(prefix + text[i]);
                if (texture == null) continue;
                x -= texture.width;
                GUI.DrawTexture(new Rect(left + x*s, top + y*s, texture.width*s, texture.height*s), texture);
            }
        }

        static void Patch(DoomAssets assets, string name, float left, float top,
            float x, float y, float scale)
        {
            var texture = assets.TryTexture(name);
            if (texture == null) return;
            // The offset and the patch size are both multiplied by the scale, keeping the art on
            // the native grid.
            GUI.DrawTexture(new Rect(left + x*scale, top + y*scale,
                texture.width*scale, texture.height*scale), texture);
        }
    }
}
