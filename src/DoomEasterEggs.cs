/*
 * Shows short notices during active play when certain events happen: ammo running out, kills
 * crossing 42, 69 or 1337, pressing F, or typing IDDQD. Tick is called repeatedly with the current
 * ammo and kill counts and finds these events by comparing against the previous call's values,
 * which are kept in static fields. At most one notice goes out every 14 real-time seconds, and
 * Reset clears all of that state.
 */
using System;
using UnityEngine;

namespace KerbalDoom
{
    // KSP-specific Easter eggs. They change no controls or player resources and can
    // be disabled from the persisted global menu setting.
    public static class DoomEasterEggs
    {
        /// <summary>
        /// Real time before which new notices are dropped.
        /// </summary>
        static float nextNotice;
        /// <summary>
        /// Starting at -1 means the first tick can never count as ammo running out, since that
        /// needs a previous value above zero.
        /// </summary>
        static int lastAmmo = -1;
        /// <summary>
        /// Highest kill count seen so far, so each threshold fires only once until Reset.
        /// </summary>
        static int lastKills;
        /// <summary>
        /// The last letters typed, uppercased, at most five.
        /// </summary>
        static string typed = "";

        static readonly string[] menuQuips =
        {
            "Да, эта ракета запускает DOOM.",
            "All your orbit are belong to us.",
            "Ответ: 42. Вопрос всё ещё на орбите.",
            "404: аэродинамика не найдена. Демоны найдены.",
            "За пределами атмосферы никто не услышит твой ping.",
        };

        public static string Quip(string eventName)
        {
            switch (eventName ?? "")
            {
                case "empty": return "404: боезапас не найден. Проверь инвентарь, а не роутер.";
                case "respect": return "F. Уважение экипажу и всем разгонным ступеням.";
                case "42": return "42. Ответ на главный вопрос жизни, вселенной и этой волны.";
                case "69": return "69 устранений. Центр управления одобрительно кивает.";
                case "1337": return "1337. Орбитальный уровень мастерства подтверждён.";
                case "iddqd": return "IDDQD распознано. Бессмертие включается открыто в меню — магии за спиной нет.";
                case "orbit": return "Можно ли запустить DOOM на ракете? Телеметрия отвечает: да.";
                case "map": return "Космический аппарат в DOOM. Кажется, установка системных требований пошла не по плану.";
                // Picks a different menu line every 12 seconds: ticks divided by 10^7 gives
                // seconds, then by 12, then modulo 5. At 60 seconds the index is 5 % 5 = 0.
                default: return menuQuips[(int)(DateTime.UtcNow.Ticks / 10000000L / 12L % menuQuips.Length)];
            }
        }

        public static void Tick(bool modeActive, int ammo, int kills, Action<string> notify)
        {
            if (!modeActive || notify == null || !DoomGlobalSettings.Current.EasterEggs) return;
            string quip = null;
            // keyboardControl == 0 means no IMGUI text field has focus, so typing in a field does
            // not count. Later checks overwrite the quip, so IDDQD wins over thresholds,
            // thresholds over empty ammo, and empty ammo over F.
            if (Input.GetKeyDown(KeyCode.F) && GUIUtility.keyboardControl == 0) quip = Quip("respect");
            if (ammo == 0 && lastAmmo > 0) quip = Quip("empty");
            foreach (int threshold in new[] { 42, 69, 1337 })
                if (kills >= threshold && lastKills < threshold) quip = Quip(threshold.ToString());
            lastAmmo = ammo;
            lastKills = Math.Max(lastKills, kills);
            if (GUIUtility.keyboardControl == 0)
            {
                foreach (char c in Input.inputString)
                    if (char.IsLetter(c))
                    {
                        typed += char.ToUpperInvariant(c);
                        if (typed.Length > 5) typed = typed.Substring(typed.Length - 5);
                    }
                if (typed == "IDDQD") { quip = Quip("iddqd"); typed = ""; }
            }
            // A quip that arrives during the cooldown is discarded, not queued.
            if (quip != null && Time.realtimeSinceStartup >= nextNotice)
            {
                nextNotice = Time.realtimeSinceStartup + 14f;
                notify(quip);
            }
        }

        public static void Reset()
        {
            typed = ""; lastAmmo = -1; lastKills = 0; nextNotice = 0f;
        }
    }
}
