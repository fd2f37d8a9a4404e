using System;
using System.IO;
using BepInEx;
using BraleNo;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalmeRa.Tests
{
    /// <summary>
    /// Plays BepInEx and the game for one test: a fresh scene and session, a config folder of the
    /// test's own, and the plug-in loaded as BepInEx loads it. Disposing unloads it.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        internal readonly string ConfigFolder = Directory.CreateTempSubdirectory("ralmera").FullName;
        internal readonly Launch Plugin;

        internal Host(string config = null, Action<string> beforeLoad = null)
        {
            Engine.Reset();
            Menu.m_visible = false;
            ZInput.SetButton("Use", false);
            Input.SetKey(KeyCode.Escape, false);
            Localization.Initialize();
            BrivovelTranslator.translations.Clear();
            if (config != null) File.WriteAllText(Path.Combine(ConfigFolder, Launch.PluginGUID + ".cfg"), config);
            beforeLoad?.Invoke(ConfigFolder);
            Paths.ConfigPath = ConfigFolder;
            GameScene.StartSession();
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Launch>();
        }

        /// <summary>The local player, with an ObjectDB that has the mead and SoftDeath.</summary>
        internal Player Local(int meads = 0, Vector3 position = default)
        {
            ObjectDB db = GameScene.CreateObjectDB();
            Player player = GameScene.CreatePlayer("Alice", position);
            Player.m_localPlayer = player;
            if (meads > 0) player.GetInventory().AddItem(db.GetItemPrefab("MeadHealthMinor"), meads);
            return player;
        }

        internal static void Step(int frames = 1, float seconds = 0.1f)
        {
            for (int i = 0; i < frames; i++) Engine.Step(seconds);
        }

        internal static void Kill(Character character)
        {
            character.Damage(new HitData { m_damage = 10000f });
        }

        public void Dispose()
        {
            if (Plugin != null) UnityEngine.Object.Destroy(Plugin.gameObject);
            Engine.Reset();
            Directory.Delete(ConfigFolder, true);
        }
    }
}
