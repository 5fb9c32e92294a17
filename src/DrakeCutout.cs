using System;
using System.Collections.Generic;
using UnityEngine;

namespace DrakeMayeGhostGirl
{
    /// <summary>
    /// A cutout of the configured image that replaces the Ghost Girl's visible model. The quad always
    /// faces the player horizontally, so the picture never turns away from you as you walk around her;
    /// her hitbox and AI are untouched.
    ///
    /// The cutout is only added when a picture was loaded, so the original model is never hidden
    /// without something to show instead.
    ///
    /// Audio: her vanilla creature sounds are muted, and the show-up music from sounds/showup.*
    /// plays (in 2D, at full level) and fades out when she disappears.
    /// </summary>
    internal class DrakeCutout : MonoBehaviour
    {
        /// <summary>
        /// Fade length in seconds. Each frame lowers the volume by vol * deltaTime / FadeSeconds,
        /// so music at the configured volume reaches zero in exactly this time.
        /// </summary>
        private const float FadeSeconds = 0.75f;

        private Renderer reference;
        private GameObject quad;
        private MeshRenderer quadRenderer;

        private Renderer[] originals = new Renderer[0];
        private AudioSource[] girlSources = new AudioSource[0];
        private AudioSource music;
        private bool wasShowing;
        /// <summary>
        /// -1 means never applied. Unmuting runs only after a muted pass, so with muting off from
        /// the start her sources are never touched.
        /// </summary>
        private int appliedMute = -1;

        /// <summary>
        /// -1 sentinels force the first ApplySettings call to apply everything. Height is clamped
        /// to at least 0.2, and the bool settings map to 0 or 1, so none of them can equal -1.
        /// </summary>
        private float appliedHeight = -1f;
        private float appliedFloat = -1f;
        private int appliedGlow = -1;
        private int appliedHide = -1;

        /// <summary>
        /// Call once, right after AddComponent. Plugin.SkinTexture must be non-null, because
        /// ApplySettings divides by its size. LateUpdate does nothing until the quad exists.
        /// </summary>
        public void Init(DressGirlAI girl)
        {
            // Prefer the pieces the game renders with and 'sees' with.
            var renderers = new List<Renderer>();
            if (girl.skinnedMeshRenderers != null)
                foreach (var r in girl.skinnedMeshRenderers) if (r != null) renderers.Add(r);
            if (girl.meshRenderers != null)
                foreach (var r in girl.meshRenderers) if (r != null) renderers.Add(r);
            // Fallback when both game arrays are missing or hold only nulls. The true argument
            // includes inactive children.
            if (renderers.Count == 0)
                renderers.AddRange(girl.GetComponentsInChildren<SkinnedMeshRenderer>(true));

            originals = renderers.ToArray();

            // A real body part (skip renderers tagged DoNotSet).
            foreach (var r in originals)
            {
                // The reference decides the cutout's layer and visibility. If every renderer is
                // tagged, the first is used. With no renderers at all it stays null, and Sync then
                // keeps the cutout always on.
                if (r.CompareTag("DoNotSet")) continue;
                reference = r;
                break;
            }
            if (reference == null && originals.Length > 0) reference = originals[0];

            quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "DrakeMayeCutout";
            var col = quad.GetComponent<Collider>();
            // Remove the primitive's collider so the quad never blocks or catches hits; her own
            // hitbox stays.
            if (col != null) Destroy(col);
            // false keeps the local position and scale set in ApplySettings relative to her.
            quad.transform.SetParent(girl.transform, false);
            quadRenderer = quad.GetComponent<MeshRenderer>();
            quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            quadRenderer.receiveShadows = false;

            // Her vanilla sounds all go through AudioSources somewhere under her; mute every one.
            var sources = new List<AudioSource>(girl.GetComponentsInChildren<AudioSource>(true));
            // These may not sit under her transform, so they are added explicitly, without
            // duplicates.
            AudioSource[] known = { girl.creatureVoice, girl.creatureSFX, girl.heartbeatMusic };
            foreach (var s in known)
                if (s != null && !sources.Contains(s)) sources.Add(s);
            girlSources = sources.ToArray();

            // The show-up music, parented to her.
            if (Plugin.ShowUpClip != null)
            {
                var go = new GameObject("DrakeMayeShowUpMusic");
                go.transform.SetParent(girl.transform, false);
                music = go.AddComponent<AudioSource>();
                music.clip = Plugin.ShowUpClip;
                music.playOnAwake = false;
                music.loop = false;
                music.spatialBlend = 0f;   // 2D: plays at the full level wherever we stand, like a jump scare
                music.volume = 0f;
                // Sends the music through the same mixer group as her voice.
                if (girl.creatureVoice != null)
                    music.outputAudioMixerGroup = girl.creatureVoice.outputAudioMixerGroup;
            }

            // Apply before the first frame so the original is hidden and the cutout's visibility
            // is right at once.
            ApplySettings();
            Sync();
            Plugin.Log.LogInfo($"Ghost Girl reskinned ({originals.Length} original renderers hidden). " +
                               $"Shader: {quadRenderer.sharedMaterial.shader.name}. " +
                               $"Show-up music: {(music != null ? music.clip.name : "none")}. " +
                               $"Her sound sources: {girlSources.Length}.");
        }

        private void UpdateAudio()
        {
            int mute = Plugin.MuteGhostGirlSounds.Value ? 1 : 0;
            // Re-applied every frame, so a source unmuted by anything else is muted again on the
            // next LateUpdate.
            if (mute == 1)
            {
                foreach (var s in girlSources)
                    if (s != null && !s.mute) s.mute = true;
            }
            else if (appliedMute == 1)
            {
                foreach (var s in girlSources)
                    if (s != null) s.mute = false;
            }
            appliedMute = mute;

            if (music == null) return;

            bool showing = CutoutShowing;
            float vol = Mathf.Clamp01(Plugin.ShowUpVolume.Value);

            if (!Plugin.ShowUpMusic.Value)
            {
                if (music.isPlaying) music.Stop();
            }
            else if (showing)
            {
                // Starts only on the hidden-to-shown edge. If it is still playing from a previous
                // appearance, it carries on instead of restarting.
                if (!wasShowing && !music.isPlaying)   // just appeared: start from the top
                {
                    music.time = 0f;
                    music.Play();
                }
                // Set every frame while showing, which also cancels a fade in progress.
                music.volume = vol;
            }
            else if (music.isPlaying && Plugin.StopMusicWhenHidden.Value)
            {
                // Linear fade, e.g. vol 0.9, deltaTime 0.02 s: 0.024 per frame, zero after 0.75 s.
                // With StopMusicWhenHidden false it plays on to its end at the current volume.
                music.volume = Mathf.MoveTowards(music.volume, 0f, vol * Time.deltaTime / FadeSeconds);
                // Stopping here means the next appearance restarts the music from the top.
                if (music.volume <= 0.001f) music.Stop();
            }
            // Only reached when music exists, because of the early return above.
            wasShowing = showing;
        }

        private void ApplySettings()
        {
            // Floor of 0.2 m keeps the quad from collapsing or flipping on zero or negative config
            // values.
            float height = Mathf.Max(0.2f, Plugin.Height.Value);
            float floatH = Plugin.FloatHeight.Value;
            if (height != appliedHeight || floatH != appliedFloat)
            {
                var tex = Plugin.SkinTexture;
                quad.transform.localPosition = new Vector3(0f, floatH + height * 0.5f, 0f);
                // Width follows the image's aspect: a 1000x1500 image at height 0.95 gets width
                // 0.633. The centre is lifted by half the height so the bottom sits at floatH.
                quad.transform.localScale = new Vector3(height * tex.width / tex.height, height, 1f);
                appliedHeight = height;
                appliedFloat = floatH;
            }

            int glow = Plugin.Glow.Value ? 1 : 0;
            if (glow != appliedGlow)
            {
                // CutoutMaterial caches one material per mode, so toggling Glow switches between
                // two shared materials.
                quadRenderer.sharedMaterial = CutoutMaterial.Get(Plugin.SkinTexture, reference, glow == 1);
                appliedGlow = glow;
            }

            int hide = Plugin.HideOriginalModel.Value ? 1 : 0;
            if (hide != appliedHide)
            {
                foreach (var r in originals)
                    if (r != null) r.forceRenderingOff = hide == 1;
                appliedHide = hide;
            }
        }

        private void LateUpdate()
        {
            if (quad == null) return;
            // Order matters: UpdateAudio reads CutoutShowing, which Sync has just refreshed.
            ApplySettings();   // config can change in the pause menu at any time
            Sync();
            UpdateAudio();

            Camera cam = null;
            var nm = GameNetworkManager.Instance;
            // Prefer the local player's gameplay camera. With no camera at all, the quad keeps its
            // last rotation.
            if (nm != null && nm.localPlayerController != null) cam = nm.localPlayerController.gameplayCamera;
            if (cam == null) cam = Camera.main;
            if (cam == null) return;

            Vector3 toCam = quad.transform.position - cam.transform.position;
            // Flattened so it turns only about the vertical axis and never tilts.
            toCam.y = 0f;
            // Guards against LookRotation with a near-zero vector when the camera is straight
            // above or at the quad.
            if (toCam.sqrMagnitude > 0.0001f)
                quad.transform.rotation = Quaternion.LookRotation(toCam, Vector3.up);
        }

        private void Sync()
        {
            if (reference == null)
            {
                quadRenderer.enabled = true;
                return;
            }
            // Copy the layer so cameras cull the cutout exactly as they cull her.
            quad.layer = reference.gameObject.layer;

            // The cutout is visible exactly when the original would have been - that's our "seen" state.
            quadRenderer.enabled = reference.enabled && reference.gameObject.activeInHierarchy;
        }

        // ---- diagnostic state ----

        public bool CutoutShowing => quadRenderer != null && quadRenderer.enabled && quad.layer != 23;
        public int CutoutLayer => quad != null ? quad.layer : -1;
        public int OriginalLayer => reference != null ? reference.gameObject.layer : -1;
        /// <summary>
        /// Same test as CutoutShowing, applied to the original renderer.
        /// </summary>
        public bool OriginalShowing => reference != null && reference.enabled && reference.gameObject.activeInHierarchy && reference.gameObject.layer != 23;

        public string MusicState
        {
            get
            {
                int muted = 0;
                foreach (var s in girlSources) if (s != null && s.mute) muted++;
                string m = music == null ? "music=none"
                                         : $"musicPlaying={music.isPlaying} musicTime={music.time:F1}s/{music.clip.length:F1}s " +
                                           $"musicVolume={music.volume:F2} mixer={(music.outputAudioMixerGroup != null ? music.outputAudioMixerGroup.name : "none")} " +
                                           $"loadState={music.clip.loadState}";
                return $"{m} herSoundsMuted={muted}/{girlSources.Length}";
            }
        }

        private void OnDestroy()
        {
            // Also removes the quad if only this component is destroyed while she stays.
            if (quad != null) Destroy(quad);
        }
    }
}
