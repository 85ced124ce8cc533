using System;
using System.Collections.Generic;
using UnityEngine;

namespace KerbalDoom
{
    /// <summary>
    /// The plug-in's own drawing helpers for one IMGUI pass: WAD font text, the status-bar
    /// backdrop and the title patch, each with a plain fallback when the WAD art is missing.
    /// </summary>
    public static class DoomUi
    {
        static Color savedColor = Color.white;
        /// <summary>
        /// The assets of the current GUI pass, given to Begin; null outside a pass.
        /// </summary>
        internal static DoomAssets Current { get; private set; }
        public static void Begin(DoomAssets assets) { Current = assets; savedColor = GUI.color; }
        public static void End() { GUI.color = savedColor; Current = null; }
        static string Glyph(char c) { return "STCFN" + ((int)c).ToString("000"); }
        /// <summary>
        /// HUD font patches cover codes 33 to 95 and a space advances 4 patch pixels; text the font
        /// cannot show, such as the Russian status lines, is drawn as a plain label.
        /// </summary>
        public static void DrawText(DoomAssets assets, string text, Rect rect, float scale)
        {
            if (string.IsNullOrEmpty(text)) return;
            string upper = text.ToUpperInvariant();
            List<Texture2D> glyphs = new List<Texture2D>();
            foreach (char c in upper)
            {
                Texture2D glyph = c == ' ' ? null : c < 33 || c > 95 || assets == null ? null : assets.TryTexture(Glyph(c));
                if (c != ' ' && glyph == null) { GUI.Label(rect, text); return; }
                glyphs.Add(glyph);
            }
            float x = rect.x, y = rect.y, line = 0f;
            foreach (Texture2D glyph in glyphs)
            {
                float width = (glyph == null ? 4f : glyph.width) * scale;
                // A new line starts when the rect's width runs out, never before the first glyph.
                if (x + width > rect.xMax && x > rect.x) { x = rect.x; y += line > 0f ? line : 8f * scale; line = 0f; }
                if (glyph != null) { GUI.DrawTexture(new Rect(x, y, width, glyph.height * scale), glyph); line = Math.Max(line, (glyph.height + 1) * scale); }
                x += width;
            }
        }
        /// <summary>
        /// Tiles the status-bar backdrop flat over the rect, or a dark solid colour without one.
        /// </summary>
        public static void DrawPanel(DoomAssets assets, Rect rect, bool framed)
        {
            Color old = GUI.color;
            Texture2D flat = assets == null ? null : assets.Flat("GRNROCK") ?? assets.Flat("FLOOR7_2");
            if (flat != null) GUI.DrawTextureWithTexCoords(rect, flat, new Rect(0f, 0f, rect.width / flat.width, rect.height / flat.height));
            else { GUI.color = new Color(.12f, .11f, .1f, .92f); GUI.DrawTexture(rect, Texture2D.whiteTexture); }
            if (framed)
            {
                GUI.color = new Color(.05f, .05f, .05f, 1f);
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 2f), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(rect.x, rect.yMax - 2f, rect.width, 2f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(rect.x, rect.y, 2f, rect.height), Texture2D.whiteTexture); GUI.DrawTexture(new Rect(rect.xMax - 2f, rect.y, 2f, rect.height), Texture2D.whiteTexture);
            }
            GUI.color = old;
        }
        /// <summary>
        /// The title patch scaled to fit the rect with its aspect kept, centred.
        /// </summary>
        public static void DrawTitle(DoomAssets assets, Rect rect)
        {
            Texture2D title = assets == null ? null : assets.TryTexture("M_DOOM");
            if (title == null) { GUI.Label(rect, "KERBAL DOOM", new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 26, fontStyle = FontStyle.Bold }); return; }
            float scale = Math.Min(rect.width / title.width, rect.height / title.height), width = title.width * scale, height = title.height * scale;
            GUI.DrawTexture(new Rect(rect.x + (rect.width - width) * .5f, rect.y + (rect.height - height) * .5f, width, height), title);
        }
    }

    /// <summary>
    /// The WAD pickup sprite of each DOOM cargo item, from the assets of the current GUI pass.
    /// </summary>
    public static class DoomInventoryIcons
    {
        static readonly Dictionary<string, string> sprites = new Dictionary<string, string>
        {
            { "kdPistol", "PISTA0" }, { "kdShotgun", "SHOTA0" }, { "kdSuperShotgun", "SGN2A0" }, { "kdChaingun", "MGUNA0" }, { "kdRocketLauncher", "LAUNA0" },
            { "kdPlasma", "PLASA0" }, { "kdChainsaw", "CSAWA0" }, { "kdBfg", "BFUGA0" }, { "kdBullets", "CLIPA0" }, { "kdShells", "SHELA0" },
            { "kdRockets", "ROCKA0" }, { "kdCells", "CELLA0" }, { "kdMedkit", "MEDIA0" }, { "kdArmor", "ARM1A0" }
        };
        public static Texture2D GetTexture(string partName)
        {
            string sprite;
            return DoomUi.Current == null || partName == null || !sprites.TryGetValue(partName, out sprite) ? null : DoomUi.Current.TryTexture(sprite);
        }
    }
}
