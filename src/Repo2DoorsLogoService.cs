/*
 * Builds 768x432 card textures for the 2 Doors logos and defines small in-level behaviours: a
 * timed camera shake, teleport triggers, a spinning sentinel that hurts nearby players, and a mine
 * that arms and explodes. A card request tries a bundled PNG first, then a card cached in memory
 * or on disk, and otherwise draws a procedural logo from a hash of the logo key and composites it
 * onto a gradient background with a border and a stripe. Textures are shared through one static
 * dictionary keyed by strings, and some are also written as PNGs named by the SHA-1 of their key.
 * Initialize must set the directories before any cache path is built, and both internal entry
 * points call it first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Repo2Mod
{
    internal static class Repo2DoorsLogoService
    {
        /// <summary>
        /// The card size every built texture uses; the logo area (48,32,672,362), the stripe and
        /// the border offsets are laid out for it.
        /// </summary>
        private const int CardWidth = 768;
        private const int CardHeight = 432;
        /// <summary>
        /// Side of the procedural logo texture; only its lower-left 256x256 region is drawn on, and
        /// FindOpaqueBounds later crops away the empty rest.
        /// </summary>
        private const int FallbackSourceSize = 512;

        /// <summary>
        /// In-memory cache shared by every request; entries are overwritten by later stores under
        /// the same key, and nothing in this class removes them.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Source keys being generated; LoadSourceTexture checks it to wait for another coroutine's
        /// result instead of building the same source twice.
        /// </summary>
        private static readonly HashSet<string> PendingTextureKeys = new HashSet<string>();

        private static string cacheDirectory = string.Empty;
        private static string bundledCardsDirectory = string.Empty;
        /// <summary>
        /// Guards Initialize so the directories are resolved and created only once.
        /// </summary>
        private static bool initialized;

        internal static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            // The cache folder sits under the BepInEx cache path and is created here, so
            // File.WriteAllBytes in CacheTexture has a directory to write into.
            cacheDirectory = Path.Combine(Paths.CachePath, "Repo2DoorsLogos");
            Directory.CreateDirectory(cacheDirectory);
            // Bundled cards live beside the plugin assembly; if the assembly location yields no
            // directory, the BepInEx plugin folder is used instead.
            var pluginDirectory = Path.GetDirectoryName(typeof(Repo2Plugin).Assembly.Location) ?? Paths.PluginPath;
            bundledCardsDirectory = Path.Combine(pluginDirectory, "doors-logos");
        }

        /// <summary>
        /// Returns a card synchronously without touching any file, drawn over a procedural source.
        /// </summary>
        internal static Texture2D GetPlaceholderTexture(Color accentColor, bool counterfeit, int variantSeed)
        {
            Initialize();
            // Colour channels are formatted to three decimals, so accents differing by less than
            // about 0.0005 share one texture; the key also seeds the procedural shape, so a
            // different seed or counterfeit flag changes the shape too.
            var cacheKey = $"placeholder::{accentColor.r:F3}:{accentColor.g:F3}:{accentColor.b:F3}:{counterfeit}:{variantSeed}";
            if (TextureCache.TryGetValue(cacheKey, out var cachedTexture))
            {
                return cachedTexture;
            }

            var fallbackTexture = BuildCardTexture(GenerateFallbackSource(cacheKey, accentColor), accentColor, counterfeit, variantSeed);
            // Placeholders stay in memory only and are never written to disk.
            CacheTexture(cacheKey, fallbackTexture, false);
            return fallbackTexture;
        }

        /// <summary>
        /// Coroutine that delivers a finished card through onReady, which is called once on every
        /// path; the bundled and cached paths return without waiting a frame.
        /// </summary>
        internal static IEnumerator LoadPanelTexture(
            string logoUrl,
            string logoKey,
            Color accentColor,
            bool counterfeit,
            int variantSeed,
            Action<Texture2D?> onReady)
        {
            Initialize();
            // Real cards are keyed by logo key alone and counterfeits also by seed; accent colour
            // is in neither key, so the first card built or cached for a key is returned for later
            // requests whatever accent they pass.
            var variantKey = counterfeit ? $"panel::fake::{logoKey}::{variantSeed}" : $"panel::real::{logoKey}";

            // A bundled PNG wins over any generated card and is also stored under variantKey in
            // memory, though not on disk.
            var bundledTexture = TryLoadBundledPanelTexture(logoKey, counterfeit);
            if (bundledTexture != null)
            {
                CacheTexture(variantKey, bundledTexture, false);
                onReady(bundledTexture);
                yield break;
            }

            // Looks in memory, then in the on-disk cache, which persists between sessions.
            var cachedFinalTexture = TryGetTexture(variantKey);
            if (cachedFinalTexture != null)
            {
                onReady(cachedFinalTexture);
                yield break;
            }

            Texture2D? sourceTexture = null;
            // Under StartCoroutine, yielding the nested enumerator runs it to completion before
            // this coroutine resumes, so the lambda has set sourceTexture by the next line.
            yield return LoadSourceTexture(
                logoUrl,
                logoKey,
                accentColor,
                loadedTexture => { sourceTexture = loadedTexture; });

            // Guard in case the callback assigned nothing; the procedural source is drawn from
            // logoKey.
            sourceTexture ??= GenerateFallbackSource(logoKey, accentColor);
            var finalTexture = BuildCardTexture(sourceTexture, accentColor, counterfeit, variantSeed);
            // Finished panel cards are persisted so later sessions find them through TryGetTexture
            // without rebuilding.
            CacheTexture(variantKey, finalTexture, true);
            onReady(finalTexture);
        }

        /// <summary>
        /// Supplies the uncomposited logo for logoKey, reusing a source cached in memory or on disk
        /// when present.
        /// </summary>
        private static IEnumerator LoadSourceTexture(string logoUrl, string logoKey, Color accentColor, Action<Texture2D> onReady)
        {
            var sourceKey = $"source::{logoKey}";
            var cachedSource = TryGetTexture(sourceKey);
            if (cachedSource != null)
            {
                onReady(cachedSource);
                yield break;
            }

            // Another coroutine has marked this key as in progress: poll each frame for up to 12
            // seconds of unscaled time, which ignores Time.timeScale, then take its result if it
            // appeared.
            if (PendingTextureKeys.Contains(sourceKey))
            {
                var timeoutAt = Time.unscaledTime + 12.0f;
                while (PendingTextureKeys.Contains(sourceKey) && Time.unscaledTime < timeoutAt)
                {
                    yield return null;
                }

                cachedSource = TryGetTexture(sourceKey);
                if (cachedSource != null)
                {
                    onReady(cachedSource);
                    yield break;
                }
            }

            // The pending mark brackets generation so concurrent requests for the same key can
            // detect it; the source is persisted under its "source::" key.
            PendingTextureKeys.Add(sourceKey);
            var loadedTexture = GenerateFallbackSource(logoKey, accentColor);
            CacheTexture(sourceKey, loadedTexture, true);
            PendingTextureKeys.Remove(sourceKey);
            onReady(loadedTexture);
        }

        /// <summary>
        /// Memory first, then disk; a disk hit is promoted into memory without being rewritten, so
        /// later lookups skip the file read. Returns null when neither holds the key.
        /// </summary>
        private static Texture2D? TryGetTexture(string key)
        {
            if (TextureCache.TryGetValue(key, out var cachedTexture))
            {
                return cachedTexture;
            }

            var diskTexture = LoadTextureFromDisk(GetCachePath(key));
            if (diskTexture != null)
            {
                CacheTexture(key, diskTexture, false);
            }

            return diskTexture;
        }

        private static Texture2D? TryLoadBundledPanelTexture(string logoKey, bool counterfeit)
        {
            Initialize();
            if (string.IsNullOrWhiteSpace(bundledCardsDirectory))
            {
                return null;
            }

            // Example: the logo key "Red Door!" becomes "red_door_.png" and, for a counterfeit, is
            // looked up in doors-logos/fake.
            var fileName = $"{SanitizeAssetName(logoKey)}.png";
            var bundledPath = Path.Combine(bundledCardsDirectory, counterfeit ? "fake" : "real", fileName);
            // A bundled card is read once and then kept in memory under its path.
            if (!TextureCache.TryGetValue(bundledPath, out var bundledTexture))
            {
                // CacheTexture ignores null, so a missing or unreadable file is not remembered and
                // is read again on the next call.
                bundledTexture = LoadTextureFromDisk(bundledPath);
                CacheTexture(bundledPath, bundledTexture, false);
            }

            return bundledTexture;
        }

        /// <summary>
        /// Applies the shared sampling settings and HideAndDontSave, then stores the texture under
        /// key, replacing any earlier entry; a null texture is skipped entirely.
        /// </summary>
        private static void CacheTexture(string key, Texture2D? texture, bool persistToDisk)
        {
            if (texture == null)
            {
                return;
            }

            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // This replaces the anisoLevel 2 set by LoadTextureFromDisk and BuildCardTexture, so
            // every cached texture ends up at level 0.
            texture.anisoLevel = 0;
            texture.hideFlags = HideFlags.HideAndDontSave;
            TextureCache[key] = texture;

            if (!persistToDisk)
            {
                return;
            }

            try
            {
                // The file name is the SHA-1 hex of the key; a failed write is only logged, and
                // the texture stays cached in memory.
                File.WriteAllBytes(GetCachePath(key), texture.EncodeToPNG());
            }
            catch (Exception ex)
            {
                Repo2Plugin.Log.LogWarning($"2 Doors could not persist cached texture '{key}': {ex.Message}");
            }
        }

        /// <summary>
        /// Returns null when the file is absent, when decoding fails (the temporary texture is
        /// destroyed first) or when reading throws; only a thrown exception is logged.
        /// </summary>
        private static Texture2D? LoadTextureFromDisk(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                var bytes = File.ReadAllBytes(path);
                // The 2x2 size is temporary; LoadImage resizes the texture to the decoded image's
                // dimensions.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = Path.GetFileNameWithoutExtension(path),
                    hideFlags = HideFlags.HideAndDontSave
                };
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                texture.anisoLevel = 2;

                // Passing false keeps the texture readable, which GetPixels32 in FindOpaqueBounds
                // and EncodeToPNG in CacheTexture need when a loaded texture is reused.
                if (!ImageConversion.LoadImage(texture, bytes, false))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }

                return texture;
            }
            catch (Exception ex)
            {
                Repo2Plugin.Log.LogWarning($"2 Doors could not read cached texture '{path}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Hashing the key gives a flat file name inside cacheDirectory even for keys holding "::"
        /// or path separators, such as bundled paths.
        /// </summary>
        private static string GetCachePath(string key)
        {
            var hash = CreateSha1(key);
            return Path.Combine(cacheDirectory, $"{hash}.png");
        }

        /// <summary>
        /// Keeps letters, digits, '-', '.' and '_' (lowercased) and turns every other character
        /// into '_', so length is preserved; null, empty or whitespace-only input becomes
        /// "unknown".
        /// </summary>
        private static string SanitizeAssetName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "unknown";
            }

            var builder = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                if (char.IsLetterOrDigit(character) || character == '-' || character == '.' || character == '_')
                {
                    builder.Append(char.ToLowerInvariant(character));
                    continue;
                }

                builder.Append('_');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Produces 40 lowercase hex characters from the 20-byte SHA-1 of the UTF-8 text.
        /// </summary>
        private static string CreateSha1(string value)
        {
            using var sha = SHA1.Create();
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
            var builder = new StringBuilder(hash.Length * 2);
            foreach (var hashByte in hash)
            {
                builder.Append(hashByte.ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Copies pixels into a new readable RGBA32 texture; if GetPixels32 or SetPixels32 throws,
        /// it encodes the source as PNG and decodes that into the clone instead.
        /// </summary>
        private static Texture2D CloneTexture(Texture2D source)
        {
            var clone = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
            {
                name = source.name + " [Clone]",
                hideFlags = HideFlags.HideAndDontSave
            };
            clone.wrapMode = TextureWrapMode.Clamp;
            clone.filterMode = FilterMode.Bilinear;
            clone.anisoLevel = 2;

            try
            {
                clone.SetPixels32(source.GetPixels32());
                clone.Apply(false, false);
            }
            catch
            {
                var fallbackBytes = source.EncodeToPNG();
                ImageConversion.LoadImage(clone, fallbackBytes, false);
            }

            return clone;
        }

        /// <summary>
        /// Draws a deterministic logo: the same key and accent always give the same pixels, because
        /// shape sizes and the diamond-or-circle choice come from bits of the key's SHA-1.
        /// </summary>
        private static Texture2D GenerateFallbackSource(string logoKey, Color accentColor)
        {
            var stableHash = GetStableHash(logoKey);
            var texture = new Texture2D(FallbackSourceSize, FallbackSourceSize, TextureFormat.RGBA32, false)
            {
                name = $"Fallback {logoKey}",
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.wrapMode = TextureWrapMode.Clamp;

            // Starts fully transparent so FindOpaqueBounds can crop to the drawn shapes.
            var pixels = new Color[FallbackSourceSize * FallbackSourceSize];
            var background = new Color(0, 0, 0, 0);
            for (var index = 0; index < pixels.Length; index++)
            {
                pixels[index] = background;
            }

            // Only the centre of this rect is used: (36+92, 36+92) = (128,128), the same point the
            // diamond and circle use.
            var center = new Rect(36, 36, 184, 184);
            var mainColor = Color.Lerp(Color.white, accentColor, 0.45f);
            DrawRing(pixels, FallbackSourceSize, FallbackSourceSize, center.center, 66, 18, mainColor);
            // The low four bits give 20 to 35 pixels; the next rect takes bits 4-7 for width 80 to
            // 95 and bits 8-10 for height 12 to 19, and the masks keep these non-negative even
            // when the hash is negative.
            var accentHeight = 20 + (stableHash & 15);
            DrawRoundedRect(
                pixels,
                FallbackSourceSize,
                FallbackSourceSize,
                new Rect(52, 112, 152, accentHeight),
                accentColor,
                8);
            DrawRoundedRect(
                pixels,
                FallbackSourceSize,
                FallbackSourceSize,
                new Rect(88, 80, 80 + ((stableHash >> 4) & 15), 12 + ((stableHash >> 8) & 7)),
                Color.Lerp(Color.white, accentColor, 0.25f),
                6);

            // Bit 0 is also the low bit of accentHeight, so a diamond always pairs with an even
            // bar height and a circle with an odd one.
            if ((stableHash & 1) == 0)
            {
                DrawDiamond(pixels, FallbackSourceSize, FallbackSourceSize, new Vector2(128, 128), 46f, Color.Lerp(accentColor, Color.white, 0.25f));
            }
            else
            {
                DrawFilledCircle(pixels, FallbackSourceSize, FallbackSourceSize, new Vector2(128, 128), 34f, Color.Lerp(accentColor, Color.white, 0.3f));
            }

            // SetPixels fills rows from the bottom, matching the y index used by the drawing
            // helpers.
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Draws the background per pixel, then the border and stripe, then the scaled source logo;
        /// each layer is blended over the previous one, so the logo ends on top.
        /// </summary>
        private static Texture2D BuildCardTexture(Texture2D sourceLogo, Color accentColor, bool counterfeit, int variantSeed)
        {
            var card = new Texture2D(CardWidth, CardHeight, TextureFormat.RGBA32, false)
            {
                name = "2 Doors Card",
                hideFlags = HideFlags.HideAndDontSave
            };
            card.wrapMode = TextureWrapMode.Clamp;
            card.filterMode = FilterMode.Bilinear;
            card.anisoLevel = 2;

            var pixels = new Color[CardWidth * CardHeight];
            var topColor = new Color(0.05f, 0.06f, 0.09f);
            var bottomColor = new Color(0.08f, 0.10f, 0.16f);

            for (var y = 0; y < CardHeight; y++)
            {
                // verticalT runs from 0 at the bottom row to 1 at the top, giving bottomColor at y
                // 0 and topColor at y 431.
                var verticalT = y / (float)Mathf.Max(1, CardHeight - 1);
                var rowColor = Color.Lerp(bottomColor, topColor, verticalT);
                for (var x = 0; x < CardWidth; x++)
                {
                    var horizontalT = x / (float)Mathf.Max(1, CardWidth - 1);
                    // Normalized distance to the nearest edge times 2.5, clamped; it reaches 1
                    // only where both t values lie within 0.4 to 0.6, in the middle of the card.
                    var vignette = Mathf.Clamp01(Mathf.Min(Mathf.Min(horizontalT, 1f - horizontalT), Mathf.Min(verticalT, 1f - verticalT)) * 2.5f);
                    // Edge pixels get 65% of the row colour mixed with black, the middle 100%.
                    var baseColor = Color.Lerp(Color.black, rowColor, 0.65f + vignette * 0.35f);
                    // Glow peaks at 1 on the vertical centre line and falls to 0.05 at the left
                    // and right edges (0.5 x 1.9 = 0.95); it tints up to 16% toward a tenth of the
                    // accent.
                    var glow = 1.0f - Mathf.Clamp01(Mathf.Abs(horizontalT - 0.5f) * 1.9f);
                    baseColor = Color.Lerp(baseColor, accentColor * 0.1f, glow * 0.16f);
                    pixels[y * CardWidth + x] = baseColor;
                }
            }

            DrawBorder(pixels, CardWidth, CardHeight, accentColor);
            DrawAccentStripe(pixels, CardWidth, CardHeight, accentColor, counterfeit);

            // The crop trims transparent margins, so the drawn shapes, not the whole 512 texture,
            // are fitted into the logo rect.
            var crop = FindOpaqueBounds(sourceLogo);
            // Logo area inside the 12-pixel border: x 48 to 720 and y 32 to 394, below the stripe
            // that starts at row 406.
            var logoRect = new Rect(48, 32, 672, 362);
            CompositeLogo(pixels, CardWidth, CardHeight, sourceLogo, crop, logoRect, counterfeit, accentColor, variantSeed);

            card.SetPixels(pixels);
            card.Apply(false, false);
            return card;
        }

        /// <summary>
        /// Fits the cropped logo inside targetRect while keeping its aspect ratio, centres it, and
        /// blends each resampled pixel onto destination; an empty crop draws nothing.
        /// </summary>
        private static void CompositeLogo(
            Color[] destination,
            int destWidth,
            int destHeight,
            Texture2D sourceLogo,
            RectInt crop,
            Rect targetRect,
            bool counterfeit,
            Color accentColor,
            int variantSeed)
        {
            if (crop.width <= 0 || crop.height <= 0)
            {
                return;
            }

            var sourceAspect = crop.width / (float)crop.height;
            var targetAspect = targetRect.width / targetRect.height;
            float drawWidth;
            float drawHeight;

            // Example: a square crop (aspect 1) in the 672x362 rect (aspect about 1.86) takes this
            // branch, drawing 362x362 with startX = 48 + (672-362)/2 = 203.
            if (targetAspect > sourceAspect)
            {
                drawHeight = targetRect.height;
                drawWidth = drawHeight * sourceAspect;
            }
            else
            {
                drawWidth = targetRect.width;
                drawHeight = drawWidth / sourceAspect;
            }

            var startX = targetRect.x + (targetRect.width - drawWidth) * 0.5f;
            var startY = targetRect.y + (targetRect.height - drawHeight) * 0.5f;

            var columns = Mathf.CeilToInt(drawWidth);
            var rows = Mathf.CeilToInt(drawHeight);

            for (var y = 0; y < rows; y++)
            {
                for (var x = 0; x < columns; x++)
                {
                    // u and v map the first and last drawn pixel to the crop's edges; a size of
                    // one pixel or less samples the middle.
                    var u = drawWidth <= 1 ? 0.5f : x / Mathf.Max(1f, drawWidth - 1);
                    var v = drawHeight <= 1 ? 0.5f : y / Mathf.Max(1f, drawHeight - 1);
                    var srcX = Mathf.Lerp(crop.xMin / (float)sourceLogo.width, crop.xMax / (float)sourceLogo.width, u);
                    var srcY = Mathf.Lerp(crop.yMin / (float)sourceLogo.height, crop.yMax / (float)sourceLogo.height, v);
                    // GetPixelBilinear takes normalized coordinates and needs a readable texture.
                    var sample = sourceLogo.GetPixelBilinear(srcX, srcY);
                    // Near-transparent samples are skipped so the background shows through
                    // untouched.
                    if (sample.a <= 0.01f)
                    {
                        continue;
                    }

                    // Lightens each kept pixel by 8% toward white before blending.
                    sample = Color.Lerp(sample, Color.white, 0.08f);
                    // A counterfeit is a near miss: its colour channels are rotated, the variant seed
                    // picking the direction, so a fake card never matches the real one.
                    if (counterfeit)
                    {
                        // Even seed maps (r,g,b) to (g,b,r), odd seed to (b,r,g); alpha is
                        // unchanged.
                        sample = (variantSeed & 1) == 0 ? new Color(sample.g, sample.b, sample.r, sample.a) : new Color(sample.b, sample.r, sample.g, sample.a);
                    }

                    var destX = Mathf.RoundToInt(startX + x);
                    var destY = Mathf.RoundToInt(startY + y);
                    // Rounding can land outside the card, so such positions are dropped rather
                    // than wrapped.
                    if (destX < 0 || destX >= destWidth || destY < 0 || destY >= destHeight)
                    {
                        continue;
                    }

                    var destinationIndex = destY * destWidth + destX;
                    destination[destinationIndex] = AlphaBlend(destination[destinationIndex], sample);
                }
            }
        }

        /// <summary>
        /// Returns the bounding box of pixels whose 8-bit alpha exceeds 12 (about 5%); if none do,
        /// the full texture is returned.
        /// </summary>
        private static RectInt FindOpaqueBounds(Texture2D source)
        {
            var pixels = source.GetPixels32();
            var minX = source.width;
            var minY = source.height;
            var maxX = -1;
            var maxY = -1;

            for (var y = 0; y < source.height; y++)
            {
                for (var x = 0; x < source.width; x++)
                {
                    var alpha = pixels[y * source.width + x].a;
                    if (alpha <= 12)
                    {
                        continue;
                    }

                    if (x < minX)
                    {
                        minX = x;
                    }

                    if (y < minY)
                    {
                        minY = y;
                    }

                    if (x > maxX)
                    {
                        maxX = x;
                    }

                    if (y > maxY)
                    {
                        maxY = y;
                    }
                }
            }

            if (maxX < minX || maxY < minY)
            {
                return new RectInt(0, 0, source.width, source.height);
            }

            // Example: opaque pixels from x 44 to 211 give x 44 and width 211 - 44 + 1 = 168; the
            // +1 makes the maximum inclusive.
            return new RectInt(minX, minY, maxX - minX + 1, maxY - minY + 1);
        }

        /// <summary>
        /// Blends two bands: the outer 6 pixels at 95% accent and pixels 6 to 11 from each edge at
        /// 20%. Multiplying a Color by a float also scales alpha, so with an opaque accent the
        /// inner band is both dimmed and 20% opaque.
        /// </summary>
        private static void DrawBorder(Color[] pixels, int width, int height, Color accentColor)
        {
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var isOuterEdge = x < 6 || x >= width - 6 || y < 6 || y >= height - 6;
                    var isInnerEdge = x < 12 || x >= width - 12 || y < 12 || y >= height - 12;
                    if (!isInnerEdge)
                    {
                        continue;
                    }

                    var index = y * width + x;
                    if (isOuterEdge)
                    {
                        pixels[index] = AlphaBlend(pixels[index], accentColor * 0.95f);
                        continue;
                    }

                    // Example: accent (1,0,0,1) times 0.2 is (0.2,0,0,0.2); over opaque black,
                    // AlphaBlend gives red 0.2 x 0.2 = 0.04.
                    pixels[index] = AlphaBlend(pixels[index], accentColor * 0.20f);
                }
            }
        }

        private static void DrawAccentStripe(Color[] pixels, int width, int height, Color accentColor, bool counterfeit)
        {
            const int stripeHeight = 10;
            // On the 432-pixel card the stripe covers rows 406 to 415, near the top because row 0
            // is the bottom, and columns 26 to 741.
            var stripeTop = height - stripeHeight - 16;

            for (var y = stripeTop; y < stripeTop + stripeHeight; y++)
            {
                for (var x = 26; x < width - 26; x++)
                {
                    // mix goes from 0 at the left end to about 0.22 at the right, brightening the
                    // stripe toward white; the 0.72 factor leaves it partly transparent.
                    var horizontalT = (x - 26) / Mathf.Max(1f, width - 52f);
                    var mix = horizontalT * 0.22f;
                    var stripeColor = Color.Lerp(accentColor * 0.5f, Color.white, mix);
                    pixels[y * width + x] = AlphaBlend(pixels[y * width + x], stripeColor * 0.72f);
                }
            }
        }

        /// <summary>
        /// Scans every pixel of the buffer, so its cost follows the texture size rather than the
        /// ring's.
        /// </summary>
        private static void DrawRing(Color[] pixels, int width, int height, Vector2 center, float radius, float thickness, Color color)
        {
            // The ring is drawn out to thickness on each side of the radius, with alpha fading to 0
            // at the band edges.
            var innerRadius = Mathf.Max(0f, radius - thickness);
            // Example: radius 66 and thickness 18 give a band from 48 to 84, with alpha 1 at 66,
            // 0.5 at 75 and 0 at 84.
            var outerRadius = radius + thickness;

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    // Distances use pixel centres (x + 0.5), as the circle, diamond and rounded
                    // rect also do.
                    var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), center);
                    if (distance < innerRadius || distance > outerRadius)
                    {
                        continue;
                    }

                    var alpha = Mathf.Clamp01(1f - (Mathf.Abs(distance - radius) / Mathf.Max(1f, thickness)));
                    var index = y * width + x;
                    pixels[index] = AlphaBlend(pixels[index], new Color(color.r, color.g, color.b, alpha));
                }
            }
        }

        /// <summary>
        /// Hard-edged disc: each pixel whose centre lies within radius is blended with color, with
        /// no antialiasing.
        /// </summary>
        private static void DrawFilledCircle(Color[] pixels, int width, int height, Vector2 center, float radius, Color color)
        {
            var radiusSq = radius * radius;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var delta = new Vector2(x + 0.5f, y + 0.5f) - center;
                    if (delta.sqrMagnitude > radiusSq)
                    {
                        continue;
                    }

                    var index = y * width + x;
                    pixels[index] = AlphaBlend(pixels[index], color);
                }
            }
        }

        /// <summary>
        /// Uses L1 distance, so the shape is a square turned 45 degrees whose corners lie radius
        /// away from center along the axes.
        /// </summary>
        private static void DrawDiamond(Color[] pixels, int width, int height, Vector2 center, float radius, Color color)
        {
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var dx = Mathf.Abs(x + 0.5f - center.x);
                    var dy = Mathf.Abs(y + 0.5f - center.y);
                    if ((dx + dy) > radius)
                    {
                        continue;
                    }

                    var index = y * width + x;
                    pixels[index] = AlphaBlend(pixels[index], color);
                }
            }
        }

        /// <summary>
        /// Visits only pixels within the rect's bounds, clipped to the buffer.
        /// </summary>
        private static void DrawRoundedRect(Color[] pixels, int width, int height, Rect rect, Color color, float radius)
        {
            var minX = rect.min.x;
            var minY = rect.min.y;
            var maxX = rect.max.x;
            var maxY = rect.max.y;

            for (var y = Mathf.FloorToInt(minY); y < Mathf.CeilToInt(maxY); y++)
            {
                for (var x = Mathf.FloorToInt(minX); x < Mathf.CeilToInt(maxX); x++)
                {
                    if (x < 0 || x >= width || y < 0 || y >= height)
                    {
                        continue;
                    }

                    // Clamping the pixel centre into the rect shrunk by radius finds the nearest
                    // corner-circle centre; inside the shrunk rect dx and dy are 0, so only the
                    // rounded corners reject pixels.
                    var cornerX = Mathf.Clamp(x + 0.5f, minX + radius, maxX - radius);
                    var cornerY = Mathf.Clamp(y + 0.5f, minY + radius, maxY - radius);
                    var dx = x + 0.5f - cornerX;
                    var dy = y + 0.5f - cornerY;
                    if ((dx * dx) + (dy * dy) > radius * radius)
                    {
                        continue;
                    }

                    var index = y * width + x;
                    pixels[index] = AlphaBlend(pixels[index], color);
                }
            }
        }

        /// <summary>
        /// "Over" compositing of non-premultiplied colours; example: red at alpha 0.5 over opaque
        /// black gives alpha 1 and red 0.5. When both alphas are zero it returns Color.clear
        /// instead of dividing by zero.
        /// </summary>
        private static Color AlphaBlend(Color background, Color overlay)
        {
            var outAlpha = overlay.a + (background.a * (1f - overlay.a));
            if (outAlpha <= 0.0001f)
            {
                return Color.clear;
            }

            // overlay * overlay.a also scales the alpha channel, but the next line replaces it
            // with outAlpha.
            var result = (overlay * overlay.a + background * background.a * (1f - overlay.a)) / outAlpha;
            result.a = outAlpha;
            return result;
        }

        /// <summary>
        /// Big-endian int from the first four SHA-1 bytes, so the same key gives the same value in
        /// every run; the result can be negative.
        /// </summary>
        private static int GetStableHash(string value)
        {
            unchecked
            {
                using var sha = SHA1.Create();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
                return (hash[0] << 24) | (hash[1] << 16) | (hash[2] << 8) | hash[3];
            }
        }
    }

    /// <summary>
    /// Shakes the camera near its own position every 2.5 seconds of scaled game time.
    /// </summary>
    internal sealed class Repo2RunController : MonoBehaviour
    {
        internal int Seed;
        internal string SectorName = string.Empty;
        private float pulseTimer;

        private void Update()
        {
            // Time.deltaTime is scaled, so the interval stretches when the game slows and stops
            // while timeScale is 0.
            pulseTimer += Time.deltaTime;
            if (pulseTimer < 2.5f)
            {
                return;
            }

            // Resetting to zero rather than subtracting drops any time past 2.5 s.
            pulseTimer = 0f;
            SemiFunc.CameraShakeDistance(transform.position, 0.1f, 0.15f, 0f, 22f);
        }
    }

    /// <summary>
    /// One end of a one-way teleporter: entering its trigger moves the local avatar to Target; two
    /// anchors pointing at each other make a two-way pair.
    /// </summary>
    internal sealed class Repo2PortalAnchor : MonoBehaviour
    {
        /// <summary>
        /// Shared by every anchor and keyed by avatar instance ID, so arriving inside the target's
        /// trigger does not send the avatar straight back.
        /// </summary>
        private static readonly Dictionary<int, float> Cooldowns = new Dictionary<int, float>();

        internal Repo2PortalAnchor? Target;
        internal float CooldownSeconds = 1.2f;
        internal Vector3 ExitOffset = Vector3.forward * 2.25f;

        private void OnTriggerEnter(Collider other)
        {
            if (Target == null)
            {
                return;
            }

            var avatar = other.GetComponentInParent<PlayerAvatar>();
            if (avatar == null || !Repo2AvatarUtil.IsLocalAvatar(avatar))
            {
                return;
            }

            var avatarId = avatar.GetInstanceID();
            // readyAt was set with the sending anchor's CooldownSeconds and uses scaled game time.
            if (Cooldowns.TryGetValue(avatarId, out var readyAt) && readyAt > Time.time)
            {
                return;
            }

            TeleportAvatar(avatar);
            // Stored after the teleport, so the cooldown counts from arrival.
            Cooldowns[avatarId] = Time.time + CooldownSeconds;
        }

        private void TeleportAvatar(PlayerAvatar avatar)
        {
            // ExitOffset is in the target's local space; example: a target at (10,0,0) facing +X
            // gives an exit at (12.25,0,0) with the default offset.
            var exitPosition = Target!.transform.position + Target.transform.TransformDirection(ExitOffset);
            var exitRotation = Target.transform.rotation;

            avatar.Spawn(exitPosition, exitRotation);

            // Clears momentum carried from before the jump.
            var body = avatar.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            // The player controller transform is moved too, for the local avatar only.
            if (Repo2AvatarUtil.IsLocalAvatar(avatar) && PlayerController.instance != null)
            {
                PlayerController.instance.transform.SetPositionAndRotation(exitPosition, exitRotation);
            }

            if (AssetManager.instance != null)
            {
                // The effect prefab is read by reflection from a field named prefabTeleportEffect,
                // passing null as the default; when nothing is returned no effect is spawned.
                var effect = Repo2Reflect.GetField<GameObject>(AssetManager.instance, "prefabTeleportEffect", null);
                if (effect != null)
                {
                    UnityEngine.Object.Instantiate(effect, exitPosition, exitRotation);
                }
            }
        }
    }

    /// <summary>
    /// Spinning turret that, every FireCooldown seconds, hurts the first local, enabled avatar
    /// within Range and in line of sight.
    /// </summary>
    internal sealed class Repo2PulseSentinel : MonoBehaviour
    {
        internal float Range = 6.5f;
        internal int Damage = 10;
        internal float FireCooldown = 1.8f;
        internal Light? CoreLight;

        private float fireTimer;

        private void Update()
        {
            transform.Rotate(0f, 120f * Time.deltaTime, 0f, Space.Self);
            if (CoreLight != null)
            {
                // Intensity swings between 1.4 and 3.6.
                CoreLight.intensity = 2.5f + Mathf.Sin(Time.time * 5f) * 1.1f;
            }

            fireTimer -= Time.deltaTime;
            // fireTimer is only reset when a target is found, so with nobody in range it stays at
            // or below zero and the sentinel fires at once when an avatar enters range.
            if (fireTimer > 0f)
            {
                return;
            }

            var target = FindLocalTarget();
            if (target == null)
            {
                return;
            }

            fireTimer = FireCooldown;
            var health = target.GetComponent<PlayerHealth>();
            if (health != null)
            {
                health.HurtOther(Damage, target.transform.position, false, -1);
            }

            // The shake happens even when the target has no PlayerHealth.
            SemiFunc.CameraShakeDistance(transform.position, 1.2f, 0.12f, 0f, 18f);
        }

        /// <summary>
        /// Returns the first qualifying avatar in PlayerList order, or null.
        /// </summary>
        private PlayerAvatar? FindLocalTarget()
        {
            if (GameDirector.instance == null)
            {
                return null;
            }

            foreach (var avatar in GameDirector.instance.PlayerList)
            {
                if (avatar == null || !Repo2AvatarUtil.IsLocalAvatar(avatar) || Repo2AvatarUtil.IsDisabledAvatar(avatar))
                {
                    continue;
                }

                var toTarget = avatar.transform.position - transform.position;
                if (toTarget.sqrMagnitude > Range * Range)
                {
                    continue;
                }

                // The ray starts one unit above the sentinel and ignores triggers; a hit on
                // anything but this avatar blocks the shot, while a ray that hits nothing still
                // counts as clear.
                if (Physics.Raycast(transform.position + Vector3.up, toTarget.normalized, out var hit, Range, ~0, QueryTriggerInteraction.Ignore))
                {
                    var hitAvatar = hit.transform.GetComponentInParent<PlayerAvatar>();
                    if (hitAvatar != avatar)
                    {
                        continue;
                    }
                }

                return avatar;
            }

            return null;
        }
    }

    /// <summary>
    /// Mine with three states: idle until an avatar comes within TriggerRadius, then armed for a
    /// 0.85 s fuse while its emission flashes, then exploded and destroyed.
    /// </summary>
    internal sealed class Repo2GlitchMine : MonoBehaviour
    {
        internal float TriggerRadius = 2.4f;
        internal float ExplosionRadius = 4.5f;
        internal int Damage = 24;

        private float armTimer;
        private bool armed;
        private bool exploded;
        private Renderer? cachedRenderer;

        private void Awake()
        {
            cachedRenderer = GetComponentInChildren<Renderer>();
        }

        private void Update()
        {
            if (exploded)
            {
                return;
            }

            // Arming is one-way: leaving the trigger radius does not disarm it.
            if (!armed)
            {
                if (PlayerInRange(TriggerRadius))
                {
                    armed = true;
                    armTimer = 0.85f;
                }

                return;
            }

            armTimer -= Time.deltaTime;
            // Renderer.material returns a per-renderer instance, so flashing changes only this
            // mine's material.
            if (cachedRenderer != null && cachedRenderer.material.HasProperty("_EmissionColor"))
            {
                // PingPong of time x 8 over 1 completes a full cycle every 0.25 s.
                var pulse = Mathf.PingPong(Time.time * 8f, 1f);
                cachedRenderer.material.SetColor("_EmissionColor", Color.Lerp(Color.red * 0.1f, Color.white * 0.9f, pulse));
            }

            if (armTimer <= 0f)
            {
                Explode();
            }
        }

        private bool PlayerInRange(float radius)
        {
            if (GameDirector.instance == null)
            {
                return false;
            }

            foreach (var avatar in GameDirector.instance.PlayerList)
            {
                if (avatar == null || !Repo2AvatarUtil.IsLocalAvatar(avatar) || Repo2AvatarUtil.IsDisabledAvatar(avatar))
                {
                    continue;
                }

                if (Vector3.Distance(avatar.transform.position, transform.position) <= radius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Damage uses ExplosionRadius (4.5 by default), larger than the 2.4 trigger, and reaches
        /// only avatars still within it when the fuse ends.
        /// </summary>
        private void Explode()
        {
            // Set first so Update does nothing during the 0.08 s before the object is destroyed.
            exploded = true;
            transform.localScale *= 1.75f;

            if (GameDirector.instance != null)
            {
                foreach (var avatar in GameDirector.instance.PlayerList)
                {
                    if (avatar == null || !Repo2AvatarUtil.IsLocalAvatar(avatar) || Repo2AvatarUtil.IsDisabledAvatar(avatar))
                    {
                        continue;
                    }

                    if (Vector3.Distance(avatar.transform.position, transform.position) > ExplosionRadius)
                    {
                        continue;
                    }

                    var health = avatar.GetComponent<PlayerHealth>();
                    if (health != null)
                    {
                        health.HurtOther(Damage, avatar.transform.position, false, -1);
                    }
                }
            }

            SemiFunc.CameraShakeDistance(transform.position, 3.5f, 0.22f, 0f, 22f);
            UnityEngine.Object.Destroy(gameObject, 0.08f);
        }
    }
}
