/*
 * Makes each of the mod's named tutorials appear at most once while the process runs: Show skips
 * names already in Shown or already among the game's unlocked tutorials, looks up the TutorialDec
 * by name, and unlocks it through the game's TutorialManager.
 */
using System;
using Ascent.Engine;
using Ascent.UI;

namespace AshWeather
{
    static class Tutorials
    {
        internal const string Calendar = "AshWeather_Calendar";
        internal const string Frost = "AshWeather_Frost";
        internal const string Exposure = "AshWeather_Exposure";

        /// <summary>
        /// Compared with ordinal comparison, so a name matches only with exactly the same case.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> Shown =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

        internal static void Show(string name)
        {
            if (Shown.Contains(name)) return;
            try
            {
                // A tutorial the game already lists is recorded here and is not unlocked a second
                // time.
                foreach (var t in TutorialManager.UnlockedTutorials)   // the game's own used-list, by name
                    if (t?.DecName == name) { Shown.Add(name); return; }
                var dec = Dec.Database<TutorialDec>.Get(name);
                if (dec == null) { WeatherMod.Log("tutorial: " + name + " is missing from the dec database"); Shown.Add(name); return; }  // retry would nag every turn
                // This returns without recording the name, so a later call can still show it once
                // tutorials are switched on.
                if (!Settings.Active.GeneralSettings.EnableTutorial) return;   // the game's own switch, read not written
                TutorialManager.UnlockTutorial(dec);
                WeatherMod.Log("tutorial: showed " + name);
                Shown.Add(name);
            }
            catch (Exception e) { WeatherMod.Log("tutorial: showing " + name + " failed: " + e.Message); Shown.Add(name); }  // one failure must not be retried every turn
        }
    }
}
