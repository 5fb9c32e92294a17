using System;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Audio;

namespace DrakeMayeGhostGirl.Example
{
    /// <summary>
    /// Does the host's part, as BepInEx and the game would: loads the plugin, sets up the local
    /// player, spawns a Ghost Girl as her prefab holds her, and runs frames while she hides, appears
    /// and vanishes, printing what a player would see and hear.
    /// </summary>
    internal static class Program
    {
        private const float FrameSeconds = 0.05f;

        private static void Main()
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            var player = SetUpLocalPlayer();
            var girl = SpawnGhostGirl();
            Step("She spawns, hidden from you (layer 23)", girl, 1);
            var body = girl.skinnedMeshRenderers[0];
            body.gameObject.layer = 0;
            Step("She appears in front of you", girl, 10);
            player.transform.position = new Vector3(5f, 0f, 0f);
            Step("You walk round to her side", girl, 10);
            body.gameObject.layer = 23;
            Step("She vanishes", girl, 5);
            Step("A moment later", girl, 15);
            body.gameObject.layer = 0;
            Step("She appears again", girl, 5);
        }

        /// <summary>
        /// The local player, 5 m in front of where girls spawn, with the gameplay camera at eye
        /// height.
        /// </summary>
        internal static PlayerControllerB SetUpLocalPlayer()
        {
            var network = new GameObject("NetworkManager").AddComponent<GameNetworkManager>();
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            player.transform.position = new Vector3(0f, 0f, -5f);
            var eyes = new GameObject("PlayerCamera") { tag = "MainCamera" };
            eyes.transform.SetParent(player.transform, false);
            eyes.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            player.gameplayCamera = eyes.AddComponent<Camera>();
            network.localPlayerController = player;
            return player;
        }

        /// <summary>
        /// A Ghost Girl as her prefab holds her, hidden on layer 23. The engine calls her Start on
        /// the next frame.
        /// </summary>
        internal static DressGirlAI SpawnGhostGirl()
        {
            var root = new GameObject("DressGirl(Clone)");
            var body = new GameObject("DressGirlModel") { layer = 23 };
            body.transform.SetParent(root.transform, false);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "DressGirlMat" };

            var girl = root.AddComponent<DressGirlAI>();
            girl.skinnedMeshRenderers = new[] { skin };
            girl.meshRenderers = new MeshRenderer[0];
            girl.creatureVoice = AddSource(root, "CreatureVoice");
            girl.creatureVoice.outputAudioMixerGroup = new AudioMixerGroup { name = "SFX" };
            girl.creatureSFX = AddSource(root, "CreatureSFX");
            girl.heartbeatMusic = AddSource(root, "HeartbeatMusic");
            var scan = new GameObject("ScanNode");
            scan.transform.SetParent(root.transform, false);
            scan.AddComponent<ScanNodeProperties>().headerText = "Ghost Girl";
            return girl;
        }

        private static AudioSource AddSource(GameObject root, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            return go.AddComponent<AudioSource>();
        }

        internal static MeshRenderer FindCutoutQuad(DressGirlAI girl) =>
            girl.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(r => r.gameObject.name == "DrakeMayeCutout");

        /// <summary>
        /// Runs frames as the engine would, each FrameSeconds long.
        /// </summary>
        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Frame(FrameSeconds);
        }

        private static void Step(string what, DressGirlAI girl, int frames)
        {
            Frames(frames);
            Console.WriteLine($"-- {what} ({frames * FrameSeconds:F2}s)");
            var cutout = girl.GetComponent<DrakeCutout>();
            var quad = FindCutoutQuad(girl);
            if (cutout == null || quad == null)
            {
                Console.WriteLine("   no cutout");
                return;
            }
            Console.WriteLine($"   cutout at {quad.transform.position}, scale {quad.transform.localScale}, picture faces {quad.transform.rotation * new Vector3(0f, 0f, -1f)}");
            Console.WriteLine($"   CutoutShowing={cutout.CutoutShowing} CutoutLayer={cutout.CutoutLayer} OriginalLayer={cutout.OriginalLayer} OriginalShowing={cutout.OriginalShowing}");
            Console.WriteLine($"   {cutout.MusicState}");
            Console.WriteLine($"   scan header: {girl.GetComponentInChildren<ScanNodeProperties>(true).headerText}");
        }
    }
}
