using System.Linq;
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
        public JobTests() => TestHost.Start();

        [Fact]
        public void SpawnedGirlIsReskinnedWithOneCutout()
        {
            var girl = Spawn();

            var quad = FindCutoutQuad(girl);
            Assert.NotNull(girl.GetComponent<DrakeCutout>());
            Assert.Same(girl.transform, quad.transform.parent);
            Assert.Null(quad.GetComponent<Collider>());
            Assert.Equal(ShadowCastingMode.Off, quad.shadowCastingMode);
            Assert.False(quad.receiveShadows);
            // Height 1.5 from the settings file; the 4x2 picture is twice as wide as tall.
            Assert.Equal(3f, quad.transform.localScale.x, 3);
            Assert.Equal(1.5f, quad.transform.localScale.y, 3);
            Assert.Equal(0.8f + 0.75f, quad.transform.localPosition.y, 3);
            Assert.True(girl.skinnedMeshRenderers[0].forceRenderingOff);
            Assert.Contains("Shader: HDRP/Lit. Show-up music: showup.", Log.ToString());
        }
    }
}
