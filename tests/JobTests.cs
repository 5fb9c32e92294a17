/*
 * Runs the plugin as the game would. Each test spawns the girl through the statically imported
 * helpers, changes settings through Plugin's config entries, steps the host with Frames, and then
 * checks the cutout quad, its material, its facing, the show-up music, the muting of her own
 * sounds and the log. A changed setting only shows after a frame, so each change is followed by
 * Frames before the check. The expected sizes, positions and timings come from the picture and
 * settings written before the plugin loads.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static DrakeMayeGhostGirl.Example.Program;
using static DrakeMayeGhostGirl.Tests.TestHost;

namespace DrakeMayeGhostGirl.Tests
{
    /// <summary>
    /// One test for each job the plugin offers, through the plugin as BepInEx and the game run it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so TestHost.Start runs before each one.
        /// </summary>
        public JobTests() => TestHost.Start();

        [Fact]
        public void SettingsFileHoldsEverySettingAndTheValuesWrittenThere()
        {
            var file = File.ReadAllText(ConfigPath);
            // The pattern counts lines that begin with a word followed by " = ", which is how each
            // setting is written. Comment and section lines do not match, so adding or removing a
            // setting changes the expected 11.
            Assert.Equal(11, Regex.Matches(file, @"^\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("[Sounds]", file);
            // ImageFile = wide.png was written into the file before the plugin loaded.
            Assert.Equal((4, 2), (Plugin.SkinTexture.width, Plugin.SkinTexture.height));
            Assert.Contains("loaded. Image: OK", Log.ToString());
        }

        [Fact]
        public void SoundFilesAreLoadedByTheirNames()
        {
            Assert.Equal(4f, Plugin.ShowUpClip.length, 3);
            // The names are sorted, so the order in which the files are found does not matter.
            Assert.Equal(new[] { "appear1", "appear2" }, Plugin.AppearClips.Select(c => c.name).OrderBy(n => n));
            Assert.Equal(("breathing", "skipwalk", "heartbeat"), (Plugin.BreathingClip.name, Plugin.SkipWalkClip.name, Plugin.HeartbeatClip.name));
            Assert.Contains("Loaded sound appear1.wav (4.0s)", Log.ToString());
        }

        [Fact]
        public void SpawnedGirlIsReskinnedWithOneCutout()
        {
            var girl = Spawn();

            var quad = FindCutoutQuad(girl);
            Assert.NotNull(girl.GetComponent<DrakeCutout>());
            // The quad must be a direct child of her object, so it follows her transform.
            Assert.Same(girl.transform, quad.transform.parent);
            Assert.Null(quad.GetComponent<Collider>());
            Assert.Equal(ShadowCastingMode.Off, quad.shadowCastingMode);
            Assert.False(quad.receiveShadows);
            // Height 1.5; the 4x2 picture is twice as wide as tall; its bottom floats at 0.8.
            Assert.Equal(3f, quad.transform.localScale.x, 3);
            Assert.Equal(1.5f, quad.transform.localScale.y, 3);
            // The quad's centre sits half its height above the float: 0.8 + 1.5 / 2 = 1.55.
            Assert.Equal(0.8f + 0.75f, quad.transform.localPosition.y, 3);
            // Her own model is hidden with forceRenderingOff, while the renderer itself stays
            // enabled.
            Assert.True(girl.skinnedMeshRenderers[0].forceRenderingOff);
            Assert.Contains("Shader: HDRP/Lit. Show-up music: showup.", Log.ToString());
        }

        [Fact]
        public void CutoutMaterialIsLitOrGlowsWithThePictureCutOut()
        {
            var girl = Spawn();
            var lit = FindCutoutQuad(girl).sharedMaterial;
            Assert.Equal("HDRP/Lit", lit.shader.name);
            Assert.Same(Plugin.SkinTexture, lit.GetTexture("_BaseColorMap"));
            // An alpha cutoff of 0.5 drops the picture's pixels below half opacity, and
            // double-sided keeps it visible from behind; the keywords must agree with the floats.
            Assert.Equal((1f, 0.5f, 1f), (lit.GetFloat("_AlphaCutoffEnable"), lit.GetFloat("_AlphaCutoff"), lit.GetFloat("_DoubleSidedEnable")));
            Assert.True(lit.IsKeywordEnabled("_ALPHATEST_ON") && lit.IsKeywordEnabled("_DOUBLESIDED_ON"));

            // The change only shows after a frame, when the quad's material becomes an HDRP/Unlit
            // one holding the same texture.
            Plugin.Glow.Value = true;
            Frames(1);
            var glow = FindCutoutQuad(girl).sharedMaterial;
            Assert.Equal("HDRP/Unlit", glow.shader.name);
            Assert.Same(Plugin.SkinTexture, glow.GetTexture("_UnlitColorMap"));
            // One material per mode, shared by every cutout.
            Assert.Same(glow, FindCutoutQuad(Spawn()).sharedMaterial);
        }

        [Fact]
        public void CutoutTurnsAboutTheVerticalToFaceThePlayer()
        {
            var quad = FindCutoutQuad(Spawn()).transform;
            var player = GameNetworkManager.Instance.localPlayerController;
            // With the player 5 along x, the picture must face straight along +x.
            player.transform.position = new Vector3(5f, 0f, 0f);
            Frames(1);
            AssertFaces(new Vector3(1f, 0f, 0f), quad);

            // With no local player, Camera.main is faced.
            GameNetworkManager.Instance.localPlayerController = null;
            player.transform.position = new Vector3(0f, 0f, 5f);
            Frames(1);
            AssertFaces(new Vector3(0f, 0f, 1f), quad);
        }

        /// <summary>
        /// expected is a unit direction on the ground plane; y must stay 0, so the quad only turns
        /// about the vertical.
        /// </summary>
        private static void AssertFaces(Vector3 expected, Transform quad)
        {
            // A quad's picture is on its back side.
            var facing = quad.rotation * new Vector3(0f, 0f, -1f);
            Assert.Equal(expected.x, facing.x, 3);
            Assert.Equal(0f, facing.y, 3);
            Assert.Equal(expected.z, facing.z, 3);
        }

        [Fact]
        public void CutoutShowsExactlyWhenSheShows()
        {
            var girl = Spawn();
            var cutout = girl.GetComponent<DrakeCutout>();
            var body = girl.skinnedMeshRenderers[0];
            // Nothing shows before Show, even though the cutout already exists.
            Assert.False(cutout.CutoutShowing);
            Show(girl, true);
            Frames(1);
            Assert.True(cutout.CutoutShowing);
            // A disabled body renderer hides the cutout on the next frame.
            body.enabled = false;
            Frames(1);
            Assert.False(cutout.CutoutShowing);
            // The renderer is enabled again first, so in this step only the inactive object hides
            // the cutout.
            body.enabled = true;
            body.gameObject.SetActive(false);
            Frames(1);
            Assert.False(cutout.CutoutShowing);
        }

        [Fact]
        public void ShowUpMusicPlaysWhenSheAppearsAndFadesOutWhenSheVanishes()
        {
            var girl = Spawn();
            var music = Music(girl);
            Assert.False(music.isPlaying);
            Show(girl, true);
            Frames(1);
            Assert.True(music.isPlaying);
            // Volume is 0.9 and spatialBlend is 0, so the music is heard the same everywhere
            // rather than from her position.
            Assert.Equal((0.9f, 0f), (music.volume, music.spatialBlend));
            // The music goes through the same mixer group as her voice.
            Assert.Same(girl.creatureVoice.outputAudioMixerGroup, music.outputAudioMixerGroup);

            Show(girl, false);
            // The fade must last past 14 frames and end by the 15th, when playback stops.
            Frames(14);
            Assert.True(music.isPlaying);
            Frames(1);
            Assert.False(music.isPlaying);
        }

        [Fact]
        public void HerOwnSoundsAreMuted()
        {
            // Her heartbeat source sits on an object outside her hierarchy, so muting must reach
            // it through her field and not only through her children.
            var girl = Spawn(g => g.heartbeatMusic = new GameObject("NotUnderHer").AddComponent<AudioSource>());
            // Every source under her is muted except the show-up music.
            Assert.All(girl.GetComponentsInChildren<AudioSource>().Where(s => s != Music(girl)), s => Assert.True(s.mute));
            Assert.True(girl.heartbeatMusic.mute);
            Assert.False(Music(girl).mute);
        }

        [Fact]
        public void HerSoundsAreReplacedOnlyWhenNotMuted()
        {
            var hers = new AudioClip { name = "breath" };
            var muted = Spawn(g => g.breathingSFX = hers);
            // While her sounds are muted, her own clip is left in place.
            Assert.Same(hers, muted.breathingSFX);

            // With muting off, her clips are swapped at spawn for the loaded ones.
            Plugin.MuteGhostGirlSounds.Value = false;
            var girl = Spawn(g => g.breathingSFX = hers);
            Assert.Equal(Plugin.AppearClips, girl.appearStaringSFX);
            Assert.Same(Plugin.BreathingClip, girl.breathingSFX);
            Assert.Same(Plugin.SkipWalkClip, girl.skipWalkSFX);
            Assert.Same(Plugin.HeartbeatClip, girl.heartbeatMusic.clip);
        }

        [Fact]
        public void ScanNameIsShownUnlessEmpty()
        {
            // includeInactive is true, so a scan node on an inactive child is still found.
            Assert.Equal("Drake Maye", Spawn().GetComponentInChildren<ScanNodeProperties>(true).headerText);
            Plugin.ScanName.Value = "";
            // An empty name keeps the game's own header.
            Assert.Equal("Ghost Girl", Spawn().GetComponentInChildren<ScanNodeProperties>(true).headerText);
        }

        [Fact]
        public void ChangedSettingsShowOnTheNextFrame()
        {
            var girl = Spawn();
            var quad = FindCutoutQuad(girl).transform;
            Plugin.Height.Value = 2f;
            Plugin.FloatHeight.Value = 0f;
            Plugin.HideOriginalModel.Value = false;
            Frames(1);
            // Height 2 gives a width of 2 × 4 / 2 = 4 and, with a float of 0, a centre at 0 + 2 /
            // 2 = 1.
            Assert.Equal(4f, quad.localScale.x, 3);
            Assert.Equal(1f, quad.localPosition.y, 3);
            // Turning HideOriginalModel off lets her model render again.
            Assert.False(girl.skinnedMeshRenderers[0].forceRenderingOff);

            // Height has a floor of 0.2.
            Plugin.Height.Value = -1f;
            Frames(1);
            // The value -1 is raised to the floor, so the y scale is 0.2.
            Assert.Equal(0.2f, quad.localScale.y, 3);
        }

        [Fact]
        public void DiagnosticMembersTellTheState()
        {
            var girl = Spawn();
            var cutout = girl.GetComponent<DrakeCutout>();
            // Before she shows, both layers read 23 and the original is reported hidden.
            Assert.Equal((23, 23, false), (cutout.CutoutLayer, cutout.OriginalLayer, cutout.OriginalShowing));
            Show(girl, true);
            Frames(2);
            // Two frames after Show, both layers read 0 and the original is reported showing.
            Assert.Equal((0, 0, true), (cutout.CutoutLayer, cutout.OriginalLayer, cutout.OriginalShowing));
            // The whole line is compared, so any change to its format or its fields must be
            // mirrored here.
            Assert.Equal("musicPlaying=True musicTime=0.1s/4.0s musicVolume=0.90 mixer=SFX loadState=Loaded herSoundsMuted=3/3", cutout.MusicState);
        }

        [Fact]
        public void DestroyingTheCutoutRemovesItsQuad()
        {
            var girl = Spawn();
            var quad = FindCutoutQuad(girl);
            // The stub destroys at once, so the quad's object is gone before the next line.
            UnityEngine.Object.Destroy(girl.GetComponent<DrakeCutout>());
            // == is used because a destroyed object only equals null through the engine's
            // operator; Assert.Null compares the reference and would fail.
            Assert.True(quad == null);
            // Finding the quad again yields nothing, since a destroyed child is removed from her
            // children.
            Assert.Null(FindCutoutQuad(girl));
        }
    }
}
