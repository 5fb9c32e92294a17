using System;
using System.Reflection;
using UnityEngine;

namespace DrakeMayeGhostGirl
{
    /// <summary>
    /// Builds a material that draws the picture with PNG/JPG transparency cut out.
    ///
    /// HDRP materials are built ("HDRP/Lit" for the lit version, "HDRP/Unlit" for the glow version) and
    /// HDRP's own fields are filled in (alpha clipping, double-sided, no culling).
    ///
    /// If the HDRP shader isn't found, the Ghost Girl's own material is copied, or else "Standard" is used.
    ///
    /// "Lit" shows her like the real Ghost Girl - dark until your flashlight hits it, picking up scene
    /// lighting. "Glow" skips lighting so she's always fully visible.
    /// </summary>
    internal static class CutoutMaterial
    {
        /// <summary>
        /// One material per mode, shared by every cutout. The texture and reference from the first
        /// call are used for the whole session.
        /// </summary>
        private static Material cachedLit, cachedGlow;

        public static Material Get(Texture2D tex, Renderer reference, bool glow)
        {
            var cached = glow ? cachedGlow : cachedLit;
            if (cached != null) return cached;

            // true fills the HDRP/Unlit slots. A copied material of hers gets the Lit-style slots
            // instead.
            bool unlitMode = glow;
            Shader shader = Shader.Find(glow ? "HDRP/Unlit" : "HDRP/Lit");
            Material mat;

            if (shader != null)
            {
                mat = new Material(shader);
            }
            else if (reference != null && reference.sharedMaterial != null)
            {
                Plugin.Log.LogWarning("HDRP shader not found; reusing the Ghost Girl's material.");
                // Copied so her shared material is not modified.
                mat = new Material(reference.sharedMaterial);
                unlitMode = false;
            }
            else
            {
                mat = new Material(Shader.Find("Standard"));  // best effort
            }

            mat.name = "DrakeMayeCutoutMat";

            if (unlitMode)
            {
                SetTex(mat, "_UnlitColorMap", tex);     // HDRP/Unlit main texture
                SetColor(mat, "_UnlitColor", Color.white);
            }
            else
            {
                SetTex(mat, "_BaseColorMap", tex);      // HDRP/Lit base color texture (so it's lit, not flat)
                SetColor(mat, "_BaseColor", Color.white);
                SetFloat(mat, "_Smoothness", 0.1f);
                SetFloat(mat, "_Metallic", 0f);
            }
            // The Set helpers skip properties the shader lacks, so one path serves all three
            // shader choices.
            SetTex(mat, "_MainTex", tex);               // legacy name, harmless under HDRP

            // Alpha clipping cuts away the image's transparent parts.
            SetFloat(mat, "_AlphaCutoffEnable", 1f);
            // Pixels with alpha below 0.5 are discarded.
            SetFloat(mat, "_AlphaCutoff", 0.5f);
            SetFloat(mat, "_UseShadowThreshold", 0f);
            mat.EnableKeyword("_ALPHATEST_ON");

            // Double-sided with no culling, so the picture shows from both sides.
            SetFloat(mat, "_DoubleSidedEnable", 1f);
            SetFloat(mat, "_CullMode", 0f);
            SetFloat(mat, "_CullModeForward", 0f);
            mat.EnableKeyword("_DOUBLESIDED_ON");

            // Must run after all properties are set, so the keywords and passes match them.
            ValidateHdrp(mat);

            if (glow) cachedGlow = mat; else cachedLit = mat;
            return mat;
        }

        private static void ValidateHdrp(Material mat)
        {
            // Lets HDRP set up its keywords and passes for the properties set above. Reflected (and fully
            // guarded) so it's skipped where HDRP or this method isn't available.
            try
            {
                var hd = Type.GetType("UnityEngine.Rendering.HighDefinition.HDMaterial, Unity.RenderPipelines.HighDefinition.Runtime");
                if (hd == null) return;
                // Exact-signature lookup; if it is not found, validate is null and nothing runs.
                var validate = hd.GetMethod("ValidateMaterial", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Material) }, null);
                validate?.Invoke(null, new object[] { mat });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("HDMaterial.ValidateMaterial failed: " + e.Message);
            }
        }

        private static void SetTex(Material m, string p, Texture t) { if (m.HasProperty(p)) m.SetTexture(p, t); }
        private static void SetColor(Material m, string p, Color c) { if (m.HasProperty(p)) m.SetColor(p, c); }
        private static void SetFloat(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }
    }
}
