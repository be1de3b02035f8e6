/*
 * Checks the door logo panels: a placeholder texture shows as soon as a panel is initialized, and
 * after a request and two frames the panel shows a built 768x432 card. Built cards are written as
 * PNG files whose names are the SHA-1 of a variant key. The second test checks where cards come
 * from: a bundled file beside the plug-in first, then memory, then the disk cache, and only then a
 * newly generated card. The real and fake variants of one key must differ.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Repo2Mod;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Repo2Mod.Tests
{
    public class LogoCardTests
    {
        private static readonly Color Accent = new Color(0.2f, 0.6f, 1f);

        /// <summary>
        /// The file name is the lowercase hex SHA-1 of the UTF-8 key, 40 characters plus ".png";
        /// keys look like "panel::real::&lt;key&gt;", and fake ones add the seed, as in
        /// "panel::fake::panel-test::7".
        /// </summary>
        private static string CachePath(string variantKey) =>
            Path.Combine(TestGame.Folder, "BepInEx", "cache", "Repo2DoorsLogos",
                Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(variantKey))).ToLowerInvariant() + ".png");

        /// <summary>A door panel as the generator builds one, initialized but not yet asked for its card.</summary>
        private static Repo2LogoPanel NewPanel(string key, bool counterfeit)
        {
            var root = new GameObject("Test Panel");
            Repo2LogoPanel panel = root.AddComponent<Repo2LogoPanel>();
            panel.FrameRenderer = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<Renderer>();
            panel.ScreenImage = new GameObject("Screen").AddComponent<RawImage>();
            panel.LogoKey = key;
            panel.AccentColor = Accent;
            panel.UseFakeVariant = counterfeit;
            panel.VariantSeed = 7;
            // Initialize comes before any request; the first test expects the placeholder on the
            // screen right after it.
            panel.Initialize();
            return panel;
        }

        private static Texture2D LoadCard(string key, bool counterfeit = false)
        {
            Repo2LogoPanel panel = NewPanel(key, counterfeit);
            panel.EnsureTextureRequested();
            // Two frames are given for the requested card to reach the screen image before it is
            // read.
            Engine.RunFrames(2);
            return (Texture2D)panel.ScreenImage.texture;
        }

        /// <summary>
        /// LoadImage resizes the texture to the file's size, so the 2x2 start size does not matter,
        /// and rows come back bottom first, as GetPixels32 gives them for any texture.
        /// </summary>
        private static Color32[] Decode(string path)
        {
            var texture = new Texture2D(2, 2);
            Assert.True(ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false));
            return texture.GetPixels32();
        }

        [Fact]
        public void Panel_ShowsThePlaceholderAtOnceThenItsBuiltCardAndTheFakeDiffersFromTheReal()
        {
            TestGame.Boot();
            Repo2LogoPanel panel = NewPanel("panel-test", counterfeit: true);

            // Assert.Same expects the service to hand out one shared placeholder object for the
            // same accent, variant and seed.
            Assert.Same(Repo2DoorsLogoService.GetPlaceholderTexture(Accent, true, 7), panel.ScreenImage.texture);

            panel.EnsureTextureRequested();
            Engine.RunFrames(2);
            var fake = (Texture2D)panel.ScreenImage.texture;
            Assert.NotSame(Repo2DoorsLogoService.GetPlaceholderTexture(Accent, true, 7), fake);
            Assert.Equal((768, 432), (fake.width, fake.height));
            // The card on screen must match, pixel for pixel, the PNG written under the fake
            // variant key.
            Assert.Equal(fake.GetPixels32(), Decode(CachePath("panel::fake::panel-test::7")));
            Assert.NotEqual(fake.GetPixels32(), LoadCard("panel-test").GetPixels32());
        }

        [Fact]
        public void Cards_ComeFromTheBundleThenMemoryThenDiskElseAreGeneratedAndWrittenAsPng()
        {
            TestGame.Boot();

            // Generated: written to the cache as a PNG that reads back as the same picture.
            Texture2D generated = LoadCard("order-generated");
            Assert.Equal(generated.GetPixels32(), Decode(CachePath("panel::real::order-generated")));
            // A second load of the same key must return the very same object, which shows the
            // memory cache is used.
            Assert.Same(generated, LoadCard("order-generated"));

            // A corrupt cached file counts as missing and is replaced.
            File.WriteAllText(CachePath("panel::real::order-corrupt"), "not a png");
            Texture2D rebuilt = LoadCard("order-corrupt");
            Assert.Equal((768, 432), (rebuilt.width, rebuilt.height));
            Assert.Equal(rebuilt.GetPixels32(), Decode(CachePath("panel::real::order-corrupt")));

            // A card another process left on disk is taken from there.
            var other = new Texture2D(3, 2);
            other.SetPixels(Enumerable.Repeat(Color.red, 6).ToArray());
            File.WriteAllBytes(CachePath("panel::real::order-disk"), other.EncodeToPNG());
            Texture2D fromDisk = LoadCard("order-disk");
            Assert.Equal(other.GetPixels32(), fromDisk.GetPixels32());

            // A bundled card beside the plug-in wins over the memory cache.
            string bundled = Path.Combine(Path.GetDirectoryName(typeof(Repo2Plugin).Assembly.Location)!, "doors-logos", "real", "order-generated.png");
            Directory.CreateDirectory(Path.GetDirectoryName(bundled)!);
            File.WriteAllBytes(bundled, other.EncodeToPNG());
            try
            {
                // "order-generated" is already held in memory from above, so getting the red
                // picture back shows the bundled file takes precedence over memory; the texture
                // must also be named after the key.
                Texture2D shipped = LoadCard("order-generated");
                Assert.Equal(other.GetPixels32(), shipped.GetPixels32());
                Assert.Equal("order-generated", shipped.name);
            }
            finally
            {
                // Deleting the bundled file in finally keeps it from changing what later tests
                // load.
                File.Delete(bundled);
            }
        }
    }
}
