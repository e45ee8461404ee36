/*
 * Holds the shared colour palette as read-only statics and builds the TextMeshPro fonts at runtime
 * from system font files. RegularFont and BoldFont stay null until EnsureFonts runs. For each face
 * it tries the font file, then an OS font by name, then the TMP default. It pins every asset it
 * creates so Unity's unused-asset sweep keeps it. A symbol face, when present, is built first and
 * attached as a fallback to both text faces, so glyphs they lack come from it.
 */
using BepInEx.Logging;
using TMPro;
using UnityEngine;

namespace TSTerrainGenerator.UI
{
    /// <summary>
    /// Single source of truth for colours + font. Dark navy panel, gold accent,
    /// Segoe UI rendered through TMP (so Cyrillic displays properly).
    /// </summary>
    public static class UiTheme
    {
        public static readonly Color WindowBg = new Color(0.078f, 0.094f, 0.125f, 0.97f);   // #14 18 20
        public static readonly Color TitleBarBg = new Color(0.106f, 0.129f, 0.176f, 1f);    // #1b 21 2d
        public static readonly Color SidebarBg = new Color(0.094f, 0.114f, 0.153f, 1f);     // left nav column
        public static readonly Color CardBg = new Color(0.122f, 0.145f, 0.200f, 1f);        // #1f 25 33
        public static readonly Color CardBgAlt = new Color(0.098f, 0.118f, 0.161f, 1f);     // #19 1e 29
        public static readonly Color InputBg = new Color(0.063f, 0.078f, 0.110f, 1f);       // #10 14 1c

        public static readonly Color BorderSubtle = new Color(0.196f, 0.227f, 0.302f, 1f);  // #32 3a 4d
        public static readonly Color BorderGold = new Color(0.847f, 0.651f, 0.282f, 0.85f); // #d8a648

        public static readonly Color TextPrimary = new Color(0.940f, 0.950f, 0.970f, 1f);
        public static readonly Color TextSecondary = new Color(0.730f, 0.770f, 0.850f, 1f);
        public static readonly Color TextMuted = new Color(0.510f, 0.560f, 0.650f, 1f);

        public static readonly Color Gold = new Color(0.886f, 0.698f, 0.329f, 1f);          // #e2b254
        public static readonly Color GoldBg = new Color(0.250f, 0.200f, 0.090f, 1f);

        public static readonly Color BtnDefault = new Color(0.165f, 0.196f, 0.267f, 1f);
        public static readonly Color BtnSubtle = new Color(0.133f, 0.157f, 0.216f, 1f);
        public static readonly Color BtnActiveTab = new Color(0.250f, 0.200f, 0.100f, 1f);
        public static readonly Color BtnPrimaryGreen = new Color(0.180f, 0.480f, 0.300f, 1f);
        public static readonly Color BtnPrimaryTeal = new Color(0.150f, 0.420f, 0.480f, 1f);
        public static readonly Color BtnDanger = new Color(0.510f, 0.184f, 0.184f, 1f);

        public static readonly Color Emerald = new Color(0.320f, 0.780f, 0.480f, 1f);
        public static readonly Color Teal = new Color(0.360f, 0.800f, 0.730f, 1f);
        public static readonly Color Amber = new Color(0.920f, 0.680f, 0.260f, 1f);

        private static TMP_FontAsset _symbolFallbackFont;
        public static TMP_FontAsset RegularFont { get; private set; }
        public static TMP_FontAsset BoldFont { get; private set; }

        /// <summary>
        /// This can be called more than once: it returns at once when both faces exist, and each
        /// step only fills a slot that is still null. Call it before any panel reads RegularFont or
        /// BoldFont.
        /// </summary>
        public static void EnsureFonts(ManualLogSource logger)
        {
            if (RegularFont != null && BoldFont != null)
            {
                return;
            }

            const string regularPath = @"C:\Windows\Fonts\segoeui.ttf";
            const string boldPath = @"C:\Windows\Fonts\segoeuib.ttf";
            const string symbolPath = @"C:\Windows\Fonts\seguisym.ttf";

            // The symbol face is built before the text faces so it can be attached to them below.
            // Without the file it stays null, and no fallback is attached.
            if (_symbolFallbackFont == null && System.IO.File.Exists(symbolPath))
            {
                _symbolFallbackFont = TryCreateFont(symbolPath, new[] { "Segoe UI Symbol" }, "SymbolFallback", logger);
            }

            if (RegularFont == null)
            {
                RegularFont = TryCreateFont(regularPath, new[] { "Segoe UI", "Arial", "Tahoma" }, "Regular", logger);
            }
            if (BoldFont == null)
            {
                // If the bold face cannot be built, BoldFont reuses the regular asset, so bold
                // text renders in the regular weight rather than being null.
                BoldFont = TryCreateFont(boldPath, new[] { "Segoe UI Bold", "Segoe UI", "Arial Bold", "Arial" }, "Bold", logger)
                           ?? RegularFont;
            }

            AttachFallback(RegularFont, _symbolFallbackFont);
            AttachFallback(BoldFont, _symbolFallbackFont);
        }

        private static void AttachFallback(TMP_FontAsset target, TMP_FontAsset fallback)
        {
            // The identity check covers several lookups ending on the same TMP default asset,
            // which would otherwise list itself as its own fallback.
            if (target == null || fallback == null || target == fallback)
            {
                return;
            }

            if (target.fallbackFontAssetTable == null)
            {
                target.fallbackFontAssetTable = new System.Collections.Generic.List<TMP_FontAsset>();
            }
            // When bold fell back to RegularFont, both calls reach the same asset, and this check
            // keeps the symbol font from being added twice.
            if (!target.fallbackFontAssetTable.Contains(fallback))
            {
                target.fallbackFontAssetTable.Add(fallback);
            }
        }

        /// <summary>
        /// Returns the first source that yields an asset: the font file, then a dynamic OS font
        /// matched from osFallbackNames, then TMP's project default, which is returned unpinned. An
        /// exception in either attempt is logged as a warning and falls through to the next source.
        /// The logger may be null.
        /// </summary>
        private static TMP_FontAsset TryCreateFont(string ttfPath, string[] osFallbackNames, string label, ManualLogSource logger)
        {
            try
            {
                if (System.IO.File.Exists(ttfPath))
                {
                    // 48 pt sampling + 5 padding + SDFAA (antialiased) on a 1024x1024 atlas.
                    var asset = TMP_FontAsset.CreateFontAsset(
                        ttfPath,
                        0,
                        48,
                        5,
                        UnityEngine.TextCore.LowLevel.GlyphRenderMode.SDFAA,
                        1024,
                        1024);
                    if (asset != null)
                    {
                        // Lets the asset open extra atlas textures when dynamically added glyphs
                        // fill the first page.
                        asset.isMultiAtlasTexturesEnabled = true;
                        PinFontAsset(asset);
                        logger?.LogInfo($"Initialized Cyrillic TMP font ({label}) from '{ttfPath}'.");
                        return asset;
                    }
                }
            }
            catch (System.Exception e)
            {
                logger?.LogWarning($"Failed to create TMP font from '{ttfPath}': {e.Message}");
            }

            try
            {
                // The OS resolves the list to one of the named faces that is installed. The 32 is
                // the sampling size for this dynamic font.
                var fallbackOs = UnityEngine.Font.CreateDynamicFontFromOSFont(osFallbackNames, 32);
                if (fallbackOs != null)
                {
                    fallbackOs.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
                    var asset = TMP_FontAsset.CreateFontAsset(fallbackOs);
                    if (asset != null)
                    {
                        PinFontAsset(asset);
                        logger?.LogInfo($"Initialized Cyrillic TMP font ({label}) via OS fallback.");
                        return asset;
                    }
                }
            }
            catch (System.Exception e)
            {
                logger?.LogWarning($"Failed OS fallback TMP font ({label}): {e.Message}");
            }

            return TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Assets created at runtime are referenced by no scene, so Resources.UnloadUnusedAssets
        /// would destroy them. The flag is set on the asset, its material and its atlas texture
        /// because each is a separate object.
        /// </summary>
        private static void PinFontAsset(TMP_FontAsset asset)
        {
            asset.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            if (asset.material != null)
            {
                asset.material.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            }

            if (asset.atlasTexture != null)
            {
                asset.atlasTexture.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset;
            }
        }

        /// <summary>
        /// Shifts each channel by amount, clamps it to 0..1 and keeps alpha. For example,
        /// Lighten(BtnDefault, 0.05f) gives (0.215, 0.246, 0.317, 1).
        /// </summary>
        public static Color Lighten(Color c, float amount)
        {
            return new Color(
                Mathf.Clamp01(c.r + amount),
                Mathf.Clamp01(c.g + amount),
                Mathf.Clamp01(c.b + amount), c.a);
        }

        /// <summary>
        /// A channel already below amount ends at 0. For example, Darken(InputBg, 0.07f) yields (0,
        /// 0.008, 0.04, 1).
        /// </summary>
        public static Color Darken(Color c, float amount)
        {
            return new Color(
                Mathf.Clamp01(c.r - amount),
                Mathf.Clamp01(c.g - amount),
                Mathf.Clamp01(c.b - amount), c.a);
        }
    }
}
