/*
 * Builds a throwaway game folder per test and drives the plug-in through the example host. The
 * constructor copies the repository's part files into a fresh temp root, writes the WAD and an
 * optional settings file, starts the host logging into Log, seeds Unity's random generator and
 * loads the global settings. Tests therefore construct Game before touching the plug-in. Dispose
 * clears the engine, restores console output and deletes the folder, and tests run one at a time
 * because they share these globals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using KerbalDoom.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KerbalDoom.Tests
{
    /// <summary>A game folder with the plug-in's parts and a test WAD, driven through the example host.</summary>
    sealed class Game : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "kerbaldoom-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Log = new StringWriter();
        public readonly GameHost Host;
        public string Wad => Path.Combine(Root, "test.wad");
        public Game(bool settings = true, byte[] wad = null, string extra = "")
        {
            // Climbs parent folders from the test binaries until one holds GameData.
            string repo = AppContext.BaseDirectory; while (!Directory.Exists(Path.Combine(repo, "GameData"))) repo = Path.GetDirectoryName(repo);
            string parts = Path.Combine(Root, "GameData/KerbalDoom/Parts"); Directory.CreateDirectory(parts);
            foreach (string f in Directory.GetFiles(Path.Combine(repo, "GameData/KerbalDoom/Parts"))) File.Copy(f, Path.Combine(parts, Path.GetFileName(f)));
            File.WriteAllBytes(Wad, wad ?? TestWad.Game());
            // The extra lines land inside the KERBAL_DOOM node, so callers can add keys such as
            // "landingGrace = 5".
            if (settings) { Directory.CreateDirectory(Path.GetDirectoryName(Settings)); File.WriteAllText(Settings, "KERBAL_DOOM\n{\n\twadPath = " + Wad + "\n" + extra + "\n}\n"); }
            Host = new GameHost(Root, Log); UnityEngine.Random.InitState(7);
            DoomGlobalSettings.Load();
        }
        public string Settings => Path.Combine(Root, "GameData/KerbalDoom/PluginData/settings.cfg");
        public void Run(params string[] lines) { foreach (string l in lines) Host.Run(l); }
        public string Output => Log.ToString();
        public KerbalDoomAddon Addon => KerbalDoomAddon.Instance;
        public List<DoomEnemy> Enemies => Field<List<DoomEnemy>>("enemies");
        /// <summary>
        /// Reads a non-public instance field of the live addon by name; T must match the field's
        /// type or the cast throws.
        /// </summary>
        public T Field<T>(string name) => (T)typeof(KerbalDoomAddon).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Addon);
        public void Dispose() { UnityEngine.Engine.Clear(); Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); try { Directory.Delete(Root, true); } catch (IOException) { } }
    }
}
