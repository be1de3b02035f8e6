/*
 * Shows a logo on one door panel and colors the panel by solved and correct state. Its public
 * fields are filled first; Initialize then copies the renderer materials, shows a placeholder
 * texture from Repo2DoorsLogoService and applies idle colors. EnsureTextureRequested later starts
 * one coroutine that loads the real texture and applies it. SetSolvedState only records two flags
 * and recolors the frame, screen emission and indicator light. The copied materials are destroyed
 * with the panel.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Repo2Mod
{
    internal sealed class Repo2LogoPanel : MonoBehaviour
    {
        internal Renderer ScreenRenderer;
        internal RawImage ScreenImage;
        internal AspectRatioFitter AspectFitter;
        internal Renderer FrameRenderer;
        internal Light IndicatorLight;
        /// <summary>
        /// Passed unchanged to Repo2DoorsLogoService for both the placeholder and the loaded
        /// texture.
        /// </summary>
        internal string LogoKey = string.Empty;
        internal string LogoUrl = string.Empty;
        internal Color AccentColor = Color.white;
        internal bool UseFakeVariant;
        internal int VariantSeed;

        private bool initialized;
        private bool solved;
        private bool correct;
        /// <summary>
        /// Never cleared, so each panel starts at most one load.
        /// </summary>
        private bool requestStarted;
        private Material screenMaterial;
        private Material frameMaterial;

        /// <summary>
        /// Runs once; later calls return at once. It must run before EnsureTextureRequested, which
        /// ignores panels not yet initialized.
        /// </summary>
        internal void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            Repo2DoorsLogoService.Initialize();

            // Renderer.material gives this renderer its own material instance, so recoloring one
            // panel leaves other panels unchanged.
            screenMaterial = ScreenRenderer != null ? ScreenRenderer.material : null;
            frameMaterial = FrameRenderer.material;

            if (ScreenImage != null)
            {
                ScreenImage.texture = null;
                ScreenImage.color = Color.white;
                ScreenImage.raycastTarget = false;
            }

            // A placeholder built from the accent color and variant settings fills the screen
            // until a loaded texture replaces it.
            ApplyTexture(Repo2DoorsLogoService.GetPlaceholderTexture(AccentColor, UseFakeVariant, VariantSeed));
            ApplyIdleColors();
        }

        internal void EnsureTextureRequested()
        {
            // Calls before Initialize are dropped, not queued; a later call, such as from
            // WarmVisuals, must start the load.
            if (!initialized || requestStarted)
            {
                return;
            }

            requestStarted = true;
            StartCoroutine(LoadPanelTextureRoutine());
        }

        internal void SetSolvedState(bool isSolved, bool isCorrect)
        {
            solved = isSolved;
            correct = isCorrect;
            ApplyIdleColors();
        }

        private void OnDestroy()
        {
            // The per-renderer copies made in Initialize belong to this panel alone.
            if (screenMaterial != null)
            {
                Destroy(screenMaterial);
            }

            if (frameMaterial != null)
            {
                Destroy(frameMaterial);
            }
        }

        private IEnumerator LoadPanelTextureRoutine()
        {
            Texture2D loadedTexture = null;
            // The service reports its texture through the callback; a null result keeps the
            // placeholder.
            yield return Repo2DoorsLogoService.LoadPanelTexture(LogoUrl, LogoKey, AccentColor, UseFakeVariant, VariantSeed, texture => loadedTexture = texture);

            if (loadedTexture != null)
            {
                ApplyTexture(loadedTexture);
            }

            // ApplyTexture resets the screen emission to a faint white, so the state-based colors
            // are written back afterwards, as in Initialize.
            ApplyIdleColors();
        }

        private void ApplyTexture(Texture2D texture)
        {
            // A null texture changes nothing.
            if (texture == null)
            {
                return;
            }

            if (ScreenImage != null)
            {
                ScreenImage.texture = texture;
                ScreenImage.color = Color.white;
            }

            if (AspectFitter != null)
            {
                // Example: a 512 by 256 texture gives 2; a zero height falls back to 1 instead of
                // dividing by zero.
                AspectFitter.aspectRatio = texture.height <= 0 ? 1f : (float)texture.width / texture.height;
            }

            if (screenMaterial != null)
            {
                // Sets whichever of these texture slots the shader has, plus mainTexture, and
                // whitens the base colors so the logo is not tinted.
                SetTextureIfPresent(screenMaterial, "_BaseColorMap", texture);
                SetTextureIfPresent(screenMaterial, "_BaseMap", texture);
                SetTextureIfPresent(screenMaterial, "_MainTex", texture);
                screenMaterial.mainTexture = texture;
                SetColorIfPresent(screenMaterial, "_Color", Color.white);
                SetColorIfPresent(screenMaterial, "_BaseColor", Color.white);
                SetColorIfPresent(screenMaterial, "_EmissionColor", Color.white * 0.08f);
            }
        }

        /// <summary>
        /// Frame color, frame emission and indicator light follow the accent; the screen gets only
        /// a faint accent emission.
        /// </summary>
        private void ApplyIdleColors()
        {
            Color neutral = new Color(0.34f, 0.36f, 0.4f);
            // Accent is grey until solved, then green for the correct panel and red for the other.
            Color accent = solved ? (correct ? new Color(0.18f, 0.95f, 0.55f) : new Color(1f, 0.16f, 0.22f)) : neutral;
            Color screenTint = solved
                ? (correct ? new Color(0.97f, 1f, 0.98f) : new Color(0.24f, 0.07f, 0.09f))
                : new Color(0.08f, 0.1f, 0.14f);

            if (frameMaterial != null)
            {
                if (frameMaterial.HasProperty("_Color"))
                {
                    frameMaterial.SetColor("_Color", accent);
                }

                if (frameMaterial.HasProperty("_EmissionColor"))
                {
                    frameMaterial.SetColor("_EmissionColor", accent * 0.4f);
                }
            }

            if (screenMaterial != null)
            {
                // The tint applies only to an untextured screen; once ApplyTexture sets
                // mainTexture, the screen color stays white.
                if (screenMaterial.mainTexture == null && screenMaterial.HasProperty("_Color"))
                {
                    screenMaterial.SetColor("_Color", screenTint);
                }

                if (screenMaterial.HasProperty("_EmissionColor"))
                {
                    screenMaterial.SetColor("_EmissionColor", accent * 0.12f);
                }
            }

            if (ScreenImage != null)
            {
                ScreenImage.color = Color.white;
            }

            if (IndicatorLight != null)
            {
                IndicatorLight.color = accent;
                // Solved panels light at 4.2, idle ones at 0.95.
                IndicatorLight.intensity = solved ? 4.2f : 0.95f;
            }
        }

        /// <summary>
        /// The property check lets one call serve shaders that lack some of the names.
        /// </summary>
        private static void SetTextureIfPresent(Material material, string propertyName, Texture texture)
        {
            if (material.HasProperty(propertyName))
            {
                material.SetTexture(propertyName, texture);
            }
        }

        private static void SetColorIfPresent(Material material, string propertyName, Color color)
        {
            if (material.HasProperty(propertyName))
            {
                material.SetColor(propertyName, color);
            }
        }
    }
}
