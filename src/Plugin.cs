/*
 * Reskins the Ghost Girl from files in the plugin folder. On Awake it binds the config, loads the
 * skin texture and the sound clips into static fields, and then applies the Harmony patches. Those
 * fields are the shared state that DrakeCutout and the Start postfix read, so loading has to
 * finish before PatchAll runs. For each DressGirlAI, the postfix adds the cutout only when a
 * texture loaded, swaps her clips only when sounds are not muted, and renames her scan node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace DrakeMayeGhostGirl
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "belbevio.drakemayeghostgirl";
        public const string Name = "DrakeMayeGhostGirl";
        public const string Version = "1.1.0";

        /// <summary>
        /// Assigned first in Awake; every other class logs through it, so it is null before Awake
        /// runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static string PluginDir;

        /// <summary>
        /// DrakeCutout rereads Height, FloatHeight, Glow, HideOriginalModel and the music and mute
        /// entries every frame, so changing them takes effect at once. ImageFile is read only in
        /// Awake, while ReplaceSounds and ScanName are read only when a Ghost Girl starts.
        /// </summary>
        internal static ConfigEntry<string> ImageFile;
        internal static ConfigEntry<float> Height;
        internal static ConfigEntry<float> FloatHeight;
        internal static ConfigEntry<bool> Glow;
        internal static ConfigEntry<bool> HideOriginalModel;
        internal static ConfigEntry<bool> ReplaceSounds;
        internal static ConfigEntry<bool> ShowUpMusic;
        internal static ConfigEntry<float> ShowUpVolume;
        internal static ConfigEntry<bool> StopMusicWhenHidden;
        internal static ConfigEntry<bool> MuteGhostGirlSounds;
        internal static ConfigEntry<string> ScanName;

        /// <summary>
        /// Null when the image is missing or cannot be decoded; the patch then adds no cutout, so
        /// the vanilla model stays visible.
        /// </summary>
        internal static Texture2D SkinTexture;

        // Loaded on startup from the plugin's 'sounds' folder.
        internal static AudioClip ShowUpClip;                                          // sounds/showup.*
        /// <summary>
        /// Every file whose lowercased name starts with "appear" lands here, so appear.ogg,
        /// appear2.wav and appearX.mp3 all become entries.
        /// </summary>
        internal static List<AudioClip> AppearClips = new List<AudioClip>();           // sounds/appear*  (replaces her normal appear sounds)
        internal static AudioClip BreathingClip;                                       // sounds/breathing.*
        internal static AudioClip SkipWalkClip;                                        // sounds/skipwalk.*
        internal static AudioClip HeartbeatClip;                                       // sounds/heartbeat.*

        /// <summary>
        /// Order matters here: the logger is needed by the loaders, and the texture and sounds must
        /// be in place before the patches can fire.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            ImageFile = Config.Bind("Skin", "ImageFile", "drake.png",
                "PNG/JPG in the plugin folder to show instead of the Ghost Girl. A PNG with a transparent background looks best.");
            Height = Config.Bind("Skin", "Height", 0.95f,
                "How tall the picture is, in metres (width follows the image's shape). The default suits the head-and-shoulders photo. For a full-body picture use about 1.93 (Drake Maye is 6'4\") with FloatHeight 0.");
            FloatHeight = Config.Bind("Skin", "FloatHeight", 0.8f,
                "How far above the floor the bottom of the picture floats, in metres. 0 = standing on the floor.");
            Glow = Config.Bind("Skin", "Glow", false,
                "true = cutout ignores lighting and is always fully bright. false = lit like the real Ghost Girl (dark until your flashlight hits it).");
            HideOriginalModel = Config.Bind("Skin", "HideOriginalModel", true,
                "Hide the vanilla Ghost Girl model so only the cutout is visible.");

            // ---- sounds ----
            ShowUpMusic = Config.Bind("Sounds", "ShowUpMusic", true,
                "Play sounds/showup.wav (or .ogg/.mp3) from the start every time he shows up.");
            ShowUpVolume = Config.Bind("Sounds", "ShowUpVolume", 0.9f,
                "Volume of the show-up music, 0 to 1.");
            StopMusicWhenHidden = Config.Bind("Sounds", "StopMusicWhenHidden", true,
                "true = the music fades out when he disappears. false = it always plays to the end.");
            MuteGhostGirlSounds = Config.Bind("Sounds", "MuteGhostGirlSounds", true,
                "Silence all of the Ghost Girl's normal sounds (giggles, breathing, skipping, heartbeat).");
            ReplaceSounds = Config.Bind("Sounds", "ReplaceSounds", true,
                "Only used when MuteGhostGirlSounds is false: swap her individual sounds for files in the 'sounds' folder (appear*.ogg/.wav, breathing, skipwalk, heartbeat).");

            ScanName = Config.Bind("Skin", "ScanName", "Drake Maye",
                "Name shown if the Ghost Girl is scanned. Leave empty to keep the vanilla name.");

            // Path.Combine drops PluginDir when the configured value is an absolute path, so a
            // full path in ImageFile is used as is.
            SkinTexture = LoadTexture(Path.Combine(PluginDir, ImageFile.Value));
            LoadSounds(Path.Combine(PluginDir, "sounds"));
            new Harmony(Guid).PatchAll(Assembly.GetExecutingAssembly());
            Log.LogInfo($"DrakeMayeGhostGirl {Version} loaded. Image: {(SkinTexture != null ? "OK" : "MISSING")}");
        }

        /// <summary>
        /// Returns null in three cases: the file is missing, decoding fails, or an exception is
        /// thrown. Callers treat null as "no reskin".
        /// </summary>
        private static Texture2D LoadTexture(string path)
        {
            if (!File.Exists(path))
            {
                Log.LogWarning($"No image at {path} - the Ghost Girl will keep her normal look. Put a PNG there named {Path.GetFileName(path)}.");
                return null;
            }
            try
            {
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the image's
                // real dimensions. The final true asks for mipmaps.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!tex.LoadImage(File.ReadAllBytes(path)))
                {
                    Log.LogError($"Could not decode image {path} (use PNG or JPG).");
                    return null;
                }
                tex.name = "DrakeMayeSkin";
                // Clamp keeps bilinear filtering from sampling the opposite edge, which would show
                // as a thin fringe on the cutout's border.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                tex.anisoLevel = 4;
                // Uploads the pixels and rebuilds the mip chain; the CPU copy is kept readable.
                tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                return tex;
            }
            catch (Exception e)
            {
                Log.LogError($"Failed loading image: {e}");
                return null;
            }
        }

        /// <summary>
        /// Loads the sound files from the given folder by filename:
        ///   showup.*                         -> played every time the Ghost Girl appears
        ///   appear.*, appear2.*, appearX.*   -> her normal appear sounds (replaces all of them)
        ///   breathing.*                      -> breathing sound
        ///   skipwalk.*                       -> her skipping sound
        ///   heartbeat.*                      -> heartbeat music
        /// </summary>
        private static void LoadSounds(string dir)
        {
            // Without the folder, every clip stays null or empty. DrakeCutout then creates no
            // show-up music source, and SwapSounds changes nothing.
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.GetFiles(dir))
            {
                // Lowercased so that "ShowUp.WAV" and "showup.wav" both match "showup".
                string name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                AudioClip clip = null;
                // Files with any other name are never decoded.
                if (name == "showup" || name.StartsWith("appear") || name == "breathing" || name == "skipwalk" || name == "heartbeat")
                    clip = LoadAudio(file);
                // Files with an unsupported extension or a failed load are skipped. If both
                // showup.ogg and showup.wav exist, the one processed last fills the single slot.
                if (clip == null) continue;

                if (name == "showup") ShowUpClip = clip;
                else if (name.StartsWith("appear")) AppearClips.Add(clip);
                else if (name == "breathing") BreathingClip = clip;
                else if (name == "skipwalk") SkipWalkClip = clip;
                else if (name == "heartbeat") HeartbeatClip = clip;
                Log.LogInfo($"Loaded sound {Path.GetFileName(file)} ({clip.length:F1}s)");
            }
        }

        /// <summary>
        /// Maps the extension to an AudioType; anything other than .ogg, .wav or .mp3 returns null
        /// without touching the file.
        /// </summary>
        private static AudioClip LoadAudio(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            AudioType type;
            if (ext == ".ogg") type = AudioType.OGGVORBIS;
            else if (ext == ".wav") type = AudioType.WAV;
            else if (ext == ".mp3") type = AudioType.MPEG;
            else return null;

            try
            {
                using (var www = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
                {
                    var op = www.SendWebRequest();
                    // Blocks the calling thread, polling isDone until the request completes or ten
                    // seconds pass.
                    var deadline = DateTime.UtcNow.AddSeconds(10);
                    while (!op.isDone && DateTime.UtcNow < deadline) { }   // these are tiny local files
                    // Any non-success result logs the request's error text and returns null.
                    if (www.result != UnityWebRequest.Result.Success)
                    {
                        Log.LogError($"Could not load sound {path}: {www.error}");
                        return null;
                    }
                    var clip = DownloadHandlerAudioClip.GetContent(www);
                    // Named after the file without its extension, which is the name DrakeCutout
                    // reports in its log and diagnostics.
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    return clip;
                }
            }
            catch (Exception e)
            {
                Log.LogError($"Failed loading sound {path}: {e.Message}");
                return null;
            }
        }
    }

    /// <summary>
    /// The postfix runs after the vanilla Start on each DressGirlAI instance.
    /// </summary>
    [HarmonyPatch(typeof(DressGirlAI), "Start")]
    internal static class DressGirlStartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(DressGirlAI __instance)
        {
            try
            {
                // Two conditions apply here. The texture check means the model is never hidden
                // without a picture, and the GetComponent check keeps a second cutout off the same
                // object.
                if (Plugin.SkinTexture != null && __instance.GetComponent<DrakeCutout>() == null)
                    __instance.gameObject.AddComponent<DrakeCutout>().Init(__instance);

                // Swapping is skipped while her sounds are muted, because muted sources would play
                // the new clips silently anyway.
                if (Plugin.ReplaceSounds.Value && !Plugin.MuteGhostGirlSounds.Value)
                    SwapSounds(__instance);

                // An empty ScanName keeps the vanilla header text.
                if (!string.IsNullOrEmpty(Plugin.ScanName.Value))
                {
                    var scan = __instance.GetComponentInChildren<ScanNodeProperties>(true);
                    if (scan != null) scan.headerText = Plugin.ScanName.Value;
                }
            }
            catch (Exception e)
            {
                // Any failure is caught and logged here, so it goes no further than this postfix.
                Plugin.Log.LogError($"Reskin failed: {e}");
            }
        }

        /// <summary>
        /// A slot is replaced only when its file loaded. The heartbeat clip goes onto the
        /// heartbeatMusic source itself, so it needs that source to exist.
        /// </summary>
        private static void SwapSounds(DressGirlAI girl)
        {
            if (Plugin.AppearClips.Count > 0) girl.appearStaringSFX = Plugin.AppearClips.ToArray();
            if (Plugin.BreathingClip != null) girl.breathingSFX = Plugin.BreathingClip;
            if (Plugin.SkipWalkClip != null) girl.skipWalkSFX = Plugin.SkipWalkClip;
            if (Plugin.HeartbeatClip != null && girl.heartbeatMusic != null) girl.heartbeatMusic.clip = Plugin.HeartbeatClip;
        }
    }
}
