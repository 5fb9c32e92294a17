/*
 * Covers the rules and failure paths behind the plugin's jobs: missing or undecodable pictures and
 * sounds, a second Start, renderers tagged DoNotSet, a game without the HDRP/Lit shader, music
 * carried on between showings, and muting that is lifted once. Private static Plugin methods are
 * reached by reflection through Call. The shader table and the material cache are static and
 * shared by every test, so the test that changes them puts both back in a finally block.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static DrakeMayeGhostGirl.Example.Program;
using static DrakeMayeGhostGirl.Tests.TestHost;

namespace DrakeMayeGhostGirl.Tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on.
    /// </summary>
    public class RuleTests
    {
        public RuleTests() => TestHost.Start();

        /// <summary>
        /// GetMethod gives null for a wrong name, which then fails with a NullReferenceException.
        /// An exception thrown inside the method arrives wrapped in a TargetInvocationException.
        /// </summary>
        private static object Call(string method, string path) =>
            typeof(Plugin).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { Path.Combine(PluginDir, path) });

        [Fact]
        public void WithoutAPictureHerLookStays()
        {
            // Text in a .png file checks the decode failure apart from the missing-file case.
            File.WriteAllText(Path.Combine(PluginDir, "junk.png"), "no picture in here");
            Assert.Null(Call("LoadTexture", "missing.png"));
            Assert.Null(Call("LoadTexture", "junk.png"));
            Assert.Contains("No image at", Log.ToString());
            Assert.Contains("Could not decode image", Log.ToString());

            // With no picture loaded, spawning must add no cutout and must leave her model
            // rendering.
            Plugin.SkinTexture = null;
            var girl = Spawn();
            Assert.Null(girl.GetComponent<DrakeCutout>());
            Assert.False(girl.skinnedMeshRenderers[0].forceRenderingOff);
        }

        [Fact]
        public void SoundFilesThatDontDecodeOrDontFitAreSkipped()
        {
            // appear3.ogg must be logged as a failed load, while appear4.txt and theme.wav must
            // not appear in the log at all.
            var log = Log.ToString();
            Assert.Contains("Could not load sound " + Path.Combine(PluginDir, "sounds", "appear3.ogg"), log);
            Assert.DoesNotContain("appear4.txt", log);
            Assert.DoesNotContain("theme.wav", log);
            // A folder that does not exist must not throw; the test only needs the call to return.
            Call("LoadSounds", "no such folder");
        }

        [Fact]
        public void ASecondStartAddsNoSecondCutout()
        {
            var girl = Spawn();
            // Start is called again by hand, after the host has already run it.
            girl.Start();
            Assert.Single(girl.GetComponentsInChildren<DrakeCutout>());
            // Only one quad named DrakeMayeCutout may exist under her.
            Assert.Single(girl.GetComponentsInChildren<MeshRenderer>(), r => r.gameObject.name == "DrakeMayeCutout");
        }

        [Fact]
        public void RendererTaggedDoNotSetIsPassedOverUnlessAllAre()
        {
            var girl = Spawn(g =>
            {
                // With her skinned renderer tagged DoNotSet, the layer is taken from the untagged
                // mesh renderer, which is 4.
                g.skinnedMeshRenderers[0].gameObject.tag = "DoNotSet";
                g.meshRenderers = new[] { new GameObject("Body") { layer = 4 }.AddComponent<MeshRenderer>() };
            });
            Assert.Equal(4, girl.GetComponent<DrakeCutout>().OriginalLayer);

            // When every renderer is tagged, the tagged one is still used, which gives 23.
            var tagged = Spawn(g => g.skinnedMeshRenderers[0].gameObject.tag = "DoNotSet");
            Assert.Equal(23, tagged.GetComponent<DrakeCutout>().OriginalLayer);
        }

        [Fact]
        public void WithoutTheHdrpShaderHerOwnMaterialIsCopied()
        {
            // The Lit material is cached in a private static field; clearing it makes the next
            // cutout build its material again.
            var cache = typeof(CutoutMaterial).GetField("cachedLit", BindingFlags.NonPublic | BindingFlags.Static);
            var kept = cache.GetValue(null);
            var lit = Shader.Find("HDRP/Lit");
            cache.SetValue(null, null);
            try
            {
                // The shader is removed inside the spawn callback, so it is already gone when the
                // cutout is made.
                var girl = Spawn(g => Shader.Available.Remove("HDRP/Lit"));
                var hers = girl.skinnedMeshRenderers[0].sharedMaterial;
                var copy = FindCutoutQuad(girl).sharedMaterial;
                Assert.NotSame(hers, copy);
                Assert.Same(hers.shader, copy.shader);
                Assert.Same(Plugin.SkinTexture, copy.GetTexture("_BaseColorMap"));
                // Her own material must not receive the picture; only the copy does.
                Assert.Null(hers.GetTexture("_BaseColorMap"));
            }
            finally
            {
                // Both the shader table and the cache are put back even when an assertion fails,
                // since later tests rely on them.
                Shader.Available["HDRP/Lit"] = lit;
                cache.SetValue(null, kept);
            }
        }

        [Fact]
        public void MusicStillPlayingCarriesOnAndItsSettingsAreKept()
        {
            var girl = Spawn();
            var music = Music(girl);
            Show(girl, true);
            Frames(4);
            Show(girl, false);
            Frames(2);
            Show(girl, true);
            Frames(1);
            // A time of 0.35 after seven frames means the music ran on through the two hidden
            // frames instead of restarting, and its volume is back at 0.9 after the partial fade.
            Assert.Equal(0.35f, music.time, 3);
            Assert.Equal(0.9f, music.volume);

            Plugin.StopMusicWhenHidden.Value = false;
            Show(girl, false);
            Frames(10);
            // With StopMusicWhenHidden off, ten hidden frames neither stop nor fade the music.
            Assert.True(music.isPlaying && music.volume == 0.9f);
            Plugin.ShowUpMusic.Value = false;
            // Turning ShowUpMusic off stops the music on the next frame.
            Frames(1);
            Assert.False(music.isPlaying);
        }

        [Fact]
        public void MutingIsKeptUpAndLiftedOnceWhenTurnedOff()
        {
            var girl = Spawn();
            girl.creatureVoice.mute = false;
            // Unmuting her voice is undone on the next frame, so muting is applied again every
            // frame.
            Frames(1);
            Assert.True(girl.creatureVoice.mute);
            Plugin.MuteGhostGirlSounds.Value = false;
            Frames(1);
            // Turning the setting off unmutes her once.
            Assert.False(girl.creatureVoice.mute);
            girl.creatureVoice.mute = true;
            Frames(1);
            // After that, a mute set elsewhere stays in place.
            Assert.True(girl.creatureVoice.mute);
        }
    }
}
