/*
 * Draws a Kerbal Doom button and a settings window on the KSP main menu with IMGUI, where the
 * player sets the WAD path, gameplay sliders, toggles and key names, then saves them. Start takes
 * the settings from DoomGlobalSettings and loads WAD art through TryLoadArt. OnGUI scales all
 * drawing to the screen height and toggles the window. In its finally block, OnGUI calls
 * CaptureNativeMenu with the open flag on every GUI event, so the game's own UGUI menu stops
 * taking clicks only while the window is open. DrawWindow edits the settings object in memory and
 * writes it only when Save is pressed, and OnDestroy restores the native menu and releases the
 * loaded assets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace KerbalDoom
{
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public sealed class DoomMainMenu : MonoBehaviour
    {
        /// <summary>
        /// Lock id given to InputLockManager; the same string must be used both to set the lock and
        /// to remove it.
        /// </summary>
        private const string MenuLock = "KerbalDoom.MainMenu";
        /// <summary>
        /// Position and size in the scaled GUI space of OnGUI; width and height are recomputed
        /// every frame, while x and y persist and are only clamped back onto the screen.
        /// </summary>
        private Rect window = new Rect(50, 50, 620, 590);
        private DoomGlobalSettings settings;
        private DoomAssets assets;
        private bool open;
        private Vector2 scroll;
        private const string OpeningStatus = "Сохраняются общие настройки мода. Изменения применяются при следующем входе в полёт.";
        private string status = "";
        /// <summary>
        /// Path that TryLoadArt last tried, whether or not it loaded; Save compares it with the
        /// edited path to decide whether art must be reloaded.
        /// </summary>
        private string assetPath = "";
        /// <summary>
        /// Maps each UGUI raycaster that CaptureNativeMenu disabled to the enabled state it had
        /// before the first disable, so closing the window can put each one back.
        /// </summary>
        private readonly Dictionary<GraphicRaycaster, bool> nativeRaycasters = new Dictionary<GraphicRaycaster, bool>();

        private void Start()
        {
            // The menu edits the object returned by Copy(), and nothing reaches disk until Save is
            // pressed in DrawWindow.
            settings = DoomGlobalSettings.Load().Copy();
            // A load error is shown here, but TryLoadArt below replaces the status when the WAD is
            // missing or unreadable.
            status = settings.LoadError.Length > 0
                ? "Ошибка настроек: " + settings.LoadError
                : OpeningStatus;
            TryLoadArt();
        }

        private void TryLoadArt()
        {
            // Any previous archive is disposed before a new one is opened, and assets stays null
            // whenever loading fails; that null is what DoomUi.Begin and DrawTitle then receive.
            if (assets != null)
                assets.Dispose();
            assets = null;
            // Recorded before the existence check, so even a missing path counts as the loaded
            // path for the comparison in Save.
            assetPath = settings.WadPath;
            if (string.IsNullOrEmpty(assetPath) || !File.Exists(assetPath))
            {
                status = "DOOM2.WAD не найден. Укажи путь ниже: настройки доступны и без WAD.";
                return;
            }
            try
            {
                assets = new DoomAssets(assetPath);
                // TryTexture returns null for a missing or unreadable title, so only a file that is
                // not a WAD reaches the catch below.
                assets.TryTexture("M_DOOM");
            }
            catch (Exception e)
            {
                status = "Не удалось прочитать WAD: " + e.Message;
                assets = null;
            }
        }

        private void OnGUI()
        {
            // Nothing is drawn until Start has loaded the settings.
            if (settings == null)
                return;
            // Main Menu UGUI may otherwise consume clicks under the Internal-space GUI.
            float scale = Mathf.Clamp(Screen.height / 800f, 0.65f, 1.7f);
            // The GUI is scaled by screen height over 800, clamped to 0.65..1.7: at 1080 pixels
            // the scale is 1.35 and the virtual screen is 800 high, while at 400 pixels the clamp
            // gives 0.65. screenW and screenH are the screen size in these scaled units, and every
            // rect below uses them.
            float screenW = Screen.width / scale;
            float screenH = Screen.height / scale;
            Matrix4x4 oldMatrix = GUI.matrix;
            int oldDepth = GUI.depth;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
            // A lower depth draws above other OnGUI windows; matrix and depth are both restored in
            // the finally block.
            GUI.depth = -1000;
            DoomUi.Begin(assets);
            try
            {
                // The button keeps a 20-unit margin from the right edge but never starts left of
                // x=15.
                Rect button = new Rect(Mathf.Max(15, screenW - 210), 20, 190, 42);
                if (GUI.Button(button, "KERBAL DOOM"))
                    open = !open;

                if (open)
                {
                    // At 1080 pixels (screenH 800) the window is 620 by 620 and y may range from
                    // 65 to 172; on small screens width and height shrink to fit, and the Max
                    // calls keep each clamp range non-empty when the window is larger than the
                    // space.
                    window.width = Mathf.Min(620f, screenW - 30f);
                    window.height = Mathf.Min(620f, screenH - 70f);
                    window.x = Mathf.Clamp(window.x, 8f, Mathf.Max(8f, screenW - window.width - 8f));
                    window.y = Mathf.Clamp(window.y, 65f, Mathf.Max(65f, screenH - window.height - 8f));
                    window = GUI.Window(618217, window, DrawWindow, "KERBAL DOOM — НАСТРОЙКИ");
                }
            }
            catch (Exception e)
            {
                // A drawing exception closes the window, so the finally block releases the native
                // menu instead of leaving it locked.
                open = false;
                status = "Ошибка меню: " + e.Message;
                Debug.LogException(e);
            }
            finally
            {
                // Runs on every OnGUI event, open or not, so raycasters that become active while
                // the window is open are disabled as well, and closing restores them.
                CaptureNativeMenu(open);
                DoomUi.End();
                GUI.matrix = oldMatrix;
                GUI.depth = oldDepth;
            }
        }

        /// <summary>
        /// With value true, sets a full control lock and disables every active, in-scene
        /// GraphicRaycaster; with false, resets each recorded raycaster to its saved state, clears
        /// the record and drops the lock. Calling it with false when nothing was captured only
        /// removes the lock.
        /// </summary>
        private void CaptureNativeMenu(bool value)
        {
            if (!value)
            {
                // Destroyed raycasters compare equal to null in Unity and are skipped.
                foreach (KeyValuePair<GraphicRaycaster, bool> pair in nativeRaycasters)
                {
                    if (pair.Key != null)
                        pair.Key.enabled = pair.Value;
                }
                nativeRaycasters.Clear();
                InputLockManager.RemoveControlLock(MenuLock);
                return;
            }
            InputLockManager.SetControlLock(ControlTypes.All, MenuLock);
            // FindObjectsOfTypeAll also returns assets and prefabs; the scene-validity and
            // activeInHierarchy checks keep only objects that are live in a loaded scene.
            GraphicRaycaster[] raycasters = Resources.FindObjectsOfTypeAll<GraphicRaycaster>();
            for (int i = 0; i < raycasters.Length; i++)
            {
                GraphicRaycaster current = raycasters[i];
                if (current == null || !current.gameObject.scene.IsValid() || !current.gameObject.activeInHierarchy)
                    continue;
                // Only the first sighting is recorded: on later calls the raycaster is already
                // disabled, and recording it again would store false as its original state.
                if (!nativeRaycasters.ContainsKey(current))
                    nativeRaycasters[current] = current.enabled;
                current.enabled = false;
            }
        }

        /// <summary>
        /// The window body is drawn with GUILayout in window-local coordinates; the 75 units of
        /// space leave room for the title art, which is drawn at a fixed rect.
        /// </summary>
        private void DrawWindow(int id)
        {
            DoomUi.DrawTitle(assets, new Rect(window.width * 0.5f - 110, 25, 220, 70));
            GUILayout.Space(75);
            GUILayout.Label("Путь к своей копии DOOM2.WAD");
            settings.WadPath = GUILayout.TextField(settings.WadPath ?? "");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Прочитать WAD / обновить оформление"))
            {
                status = OpeningStatus;
                TryLoadArt();
            }
            GUILayout.EndHorizontal();

            // The scroll area takes what is left after about 425 units of fixed content, with a
            // minimum of 100: a 620-high window gives 195.
            float scrollHeight = Mathf.Max(100f, window.height - 425f);
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(scrollHeight));
            settings.Sensitivity = Slider("Чувствительность мыши", settings.Sensitivity, 0.2f, 6f);
            settings.Movement = Slider("Скорость EVA (множитель)", settings.Movement, 0.5f, 3f);
            settings.WeaponSize = Slider("Размер оружия", settings.WeaponSize, 0.5f, 1.5f);
            settings.ShipDamage = Slider("Урон кораблям (0 — без разрушений)", settings.ShipDamage, 0f, 3f);
            settings.AmbientSpawns = GUILayout.Toggle(settings.AmbientSpawns,
                "Случайные встречи вне Кербина / домашнего мира");
            // The slider works in floats, so the limit is rounded to the nearest whole count
            // between 1 and 40.
            settings.AmbientLimit = Mathf.RoundToInt(Slider("Предел живых врагов", settings.AmbientLimit, 1, 40));
            settings.SpawnInterval = Slider("Интервал встреч, секунд", settings.SpawnInterval, 10f, 120f);
            settings.LandingGrace = Slider("Подготовка после посадки, секунд", settings.LandingGrace, 5f, 120f);
            settings.EasterEggs = GUILayout.Toggle(settings.EasterEggs,
                "Пасхалки и интернет-культура (только шутки, без скрытых читов)");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Режим:", GUILayout.Width(60));
            settings.ToggleKey = GUILayout.TextField(settings.ToggleKey, GUILayout.Width(70));
            GUILayout.Label("Меню:", GUILayout.Width(60));
            settings.MenuKey = GUILayout.TextField(settings.MenuKey, GUILayout.Width(70));
            GUILayout.EndHorizontal();
            GUILayout.Label("Названия клавиш Unity: F8, F7, Insert и т. п. Неверные или совпадающие клавиши заменяются на F8/F7.");
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Сохранить"))
            {
                try
                {
                    // If Save throws, the catch reports the error and the settings keep their
                    // edits, so the user can try again.
                    settings.Save();
                    status = "Сохранено. Новые параметры применятся при следующем входе в полёт, в том числе в существующем сохранении.";
                    // Art is reloaded only when the path differs from the last attempted one,
                    // ignoring case.
                    if (!string.Equals(assetPath, settings.WadPath, StringComparison.OrdinalIgnoreCase))
                        TryLoadArt();
                    // Editing continues on the result of Copy() instead of on the instance that
                    // was just saved.
                    settings = settings.Copy();
                }
                catch (Exception e)
                {
                    status = "Не удалось сохранить: " + e.Message;
                    Debug.LogWarning("[KerbalDoom] Settings save: " + e);
                }
            }
            if (GUILayout.Button("Стандартные параметры"))
            {
                // Changes only the in-memory settings; nothing is written until Save is pressed.
                settings.ResetOptions();
                status = "Параметры сброшены. Путь WAD и клавиши сохранены; нажми «Сохранить».";
            }
            if (GUILayout.Button("Закрыть"))
                open = false;
            GUILayout.EndHorizontal();
            GUILayout.Label(status, GUILayout.Height(50));
            // The quip appears only when the window is taller than 530 units, which requires a
            // scaled screen height above 600.
            if (settings.EasterEggs && window.height > 530)
                GUILayout.Label(DoomEasterEggs.Quip("mainmenu"), GUILayout.Height(35));
            // Only the top 24-unit strip drags the window, so the sliders and text fields keep
            // their mouse input.
            GUI.DragWindow(new Rect(0, 0, window.width, 24));
        }

        /// <summary>
        /// Shows the current value with one decimal above a horizontal slider and returns the
        /// slider's value, which GUILayout keeps within min..max.
        /// </summary>
        private static float Slider(string name, float value, float min, float max)
        {
            GUILayout.Label(name + ": " + value.ToString("0.0"));
            return GUILayout.HorizontalSlider(value, min, max);
        }

        /// <summary>
        /// Restores any disabled native raycasters and removes the control lock, even if the window
        /// is still open when the menu scene ends.
        /// </summary>
        private void OnDestroy()
        {
            CaptureNativeMenu(false);
            if (assets != null)
                assets.Dispose();
            assets = null;
        }
    }
}
