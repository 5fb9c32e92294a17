using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using static DrakeMayeGhostGirl.Example.Program;

// The plugin's settings, pictures and clips are static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrakeMayeGhostGirl.Tests
{
    /// <summary>
    /// Loads the plugin once for the run, as BepInEx does, with a settings file and test files in
    /// its folder, and puts the settings back before each test.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// A 4x2 PNG: a picture twice as wide as it is tall.
        /// </summary>
        private const string WidePng = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAYAAAB/qH1jAAAAEklEQVR42mP4z8DwHxkzoAsAAA8hD/H+RRRjAAAAAElFTkSuQmCC";

        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly string PluginDir = AppContext.BaseDirectory;
        internal static readonly string ConfigPath = Path.GetFullPath("BepInEx/config/belbevio.drakemayeghostgirl.cfg");
        private static PlayerControllerB player;
        private static Texture2D picture;

        internal static void Start()
        {
            if (player == null) Load();
            Plugin.SkinTexture = picture;
            Plugin.Height.Value = 1.5f;
            Plugin.FloatHeight.Value = 0.8f;
            Plugin.Glow.Value = false;
            Plugin.HideOriginalModel.Value = true;
            Plugin.ReplaceSounds.Value = true;
            Plugin.ShowUpMusic.Value = true;
            Plugin.ShowUpVolume.Value = 0.9f;
            Plugin.StopMusicWhenHidden.Value = true;
            Plugin.MuteGhostGirlSounds.Value = true;
            Plugin.ScanName.Value = "Drake Maye";
            GameNetworkManager.Instance.localPlayerController = player;
            player.transform.position = new Vector3(0f, 0f, -5f);
        }

        private static void Load()
        {
            File.WriteAllBytes(Path.Combine(PluginDir, "wide.png"), Convert.FromBase64String(WidePng));
            var sounds = Path.Combine(PluginDir, "sounds");
            foreach (var name in new[] { "appear1", "appear2", "breathing", "skipwalk", "heartbeat" })
                File.Copy(Path.Combine(sounds, "showup.wav"), Path.Combine(sounds, name + ".wav"), true);
            File.WriteAllText(Path.Combine(sounds, "appear3.ogg"), "no sound in here");
            File.WriteAllText(Path.Combine(sounds, "appear4.txt"), "not a sound format");
            File.WriteAllText(Path.Combine(sounds, "theme.wav"), "not one of the names");
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[Skin]\nImageFile = wide.png\nHeight = 1.5\n");

            Console.SetOut(Log);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            picture = Plugin.SkinTexture;
            player = SetUpLocalPlayer();
        }

        /// <summary>
        /// Spawns a girl and runs the frame in which the engine calls her Start.
        /// </summary>
        internal static DressGirlAI Spawn(Action<DressGirlAI> prefab = null)
        {
            var girl = SpawnGhostGirl();
            prefab?.Invoke(girl);
            Frames(1);
            return girl;
        }

        internal static AudioSource Music(DressGirlAI girl) =>
            girl.GetComponentsInChildren<AudioSource>(true).Single(s => s.gameObject.name == "DrakeMayeShowUpMusic");

        /// <summary>
        /// Her body shows on layer 0; the game hides her on layer 23.
        /// </summary>
        internal static void Show(DressGirlAI girl, bool showing) => girl.skinnedMeshRenderers[0].gameObject.layer = showing ? 0 : 23;
    }
}
