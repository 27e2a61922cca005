/*
 * Holds a UI theme as hex colors keyed by slot plus sprite images, and pushes it to every stylable
 * component in the scene. Apply records the style in the static Current, which Active returns;
 * until then Active builds a fresh Default. Serialize stores sprites as PNG bytes in RawImages and
 * writes XML to the common style folder, and Deserialize reverses this or falls back to the
 * built-in logos.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using QuanoRen.Darwin;
using UnityEngine;
using Vectrosity;

namespace QuanoRen.UI
{
    [Serializable()]
    public class JigUIStyle
    {
        public const string DefaultJigStyle = "style1";

        /// <summary>
        /// Set by Apply and read through Active; excluded from the XML.
        /// </summary>
        [XmlIgnore] public static JigUIStyle Current;

        /// <summary>
        /// Alpha per brand tier used by GetBrandColor; all tiers share the primary color and differ
        /// only in opacity.
        /// </summary>
        public const float COLOR_BRAND_PRIMARY_ALPHA = 1f;
        public const float COLOR_BRAND_SECONDARY_ALPHA = 0.73f;
        public const float COLOR_BRAND_TERTIARY_ALPHA = 0.46f;
        public const float COLOR_BRAND_SUBTLE_ALPHA = 0.2f;

        /// <summary>
        /// Hex strings such as "304DE4", parsed on each GetColor call.
        /// </summary>
        public SerializableDictionaryXML<StyleColor, string> Colors;
        /// <summary>
        /// Runtime sprites that are not serialized, so Serialize encodes them into RawImages and
        /// Deserialize rebuilds them.
        /// </summary>
        [XmlIgnore] private Dictionary<StyleImage, Sprite> _images;
        /// <summary>
        /// PNG bytes per image slot, the only form in which images reach the XML file.
        /// </summary>
        public SerializableDictionaryXML<StyleImage, Byte[]> RawImages;

        public bool HasCustomLogo;

        public bool IsPro;

        // Returns the default Jig style
        public static JigUIStyle Default
        {
            get
            {
                // Builds a new instance on each access, so callers may change it freely;
                // UIController.Instance must exist at that moment.
                var toReturn = new JigUIStyle
                {
                    Colors = new SerializableDictionaryXML<StyleColor, string>
                    {
                        {StyleColor.Color1, "304DE4"},
                        {StyleColor.Color2, "101B31"}
                    },
                    _images = new Dictionary<StyleImage, Sprite>
                    {
                        {StyleImage.LogoUrl, UIController.Instance.DefaultJigLogo}
                    },
                    IsPro = false,
                };
                return toReturn;
            }
        }
        
        public static JigUIStyle DefaultPro
        {
            get
            {
                var toReturn = new JigUIStyle
                {
                    Colors = new SerializableDictionaryXML<StyleColor, string>
                    {
                        {StyleColor.Color1, "304DE4"},
                        {StyleColor.Color2, "101B31"}
                    },
                    _images = new Dictionary<StyleImage, Sprite>
                    {
                        {StyleImage.LogoUrl, UIController.Instance.DefaultProJigLogo}
                    },
                    IsPro = true,
                };
                return toReturn;
            }
        }

        // Returns the current UI style
        public static JigUIStyle Active => Current == null ? Default : Current;

        // Returns the bitmap-based images dictionary
        [XmlIgnore] public Dictionary<StyleImage, Sprite> Images => _images;

        // Clone a UI Style object
        public JigUIStyle Clone()
        {
            // The dictionaries are new, so adding or removing keys on the clone leaves this style
            // alone, while the sprite objects themselves are shared.
            var clonedStyle = new JigUIStyle
            {
                Colors = new SerializableDictionaryXML<StyleColor, string>(),
                _images = new Dictionary<StyleImage, Sprite>(),
                HasCustomLogo = HasCustomLogo,
                IsPro = IsPro
            };
            if (Colors != null && Colors.Any())
            {
                foreach (var color in Colors)
                {
                    clonedStyle.Colors.Add(color.Key, color.Value);
                }
            }

            if (Images != null && Images.Any())
            {
                foreach (var image in Images)
                {
                    clonedStyle.Images.Add(image.Key, image.Value);
                }
            }

            return clonedStyle;
        }

        // Returns a color based on a StyleColor enum
        public Color GetColor(StyleColor styleColor)
        {
            // Falls back when the slot is missing or its hex does not parse; for example, a style
            // whose Colors lack Color2 returns the default tenant secondary color.
            if (Colors.TryGetValue(styleColor, out var hexValue))
            {
                var convertedColor = hexValue.HexToColor();
                if (convertedColor.HasValue)
                {
                    return convertedColor.Value;
                }
            }

            // Only Color1 maps to the primary fallback, and any other slot gets the secondary one.
            return styleColor == StyleColor.Color1 ? JigColors.DEFAULT_TENANT_PRIMARY : JigColors.DEFAULT_TENANT_SECONDARY;
        }

        public Color GetBrandColor(BrandColor brandColor)
        {
            // Primary, and any tier not listed below, stays fully opaque.
            float alpha = 1;
            switch (brandColor)
            {
                case BrandColor.ColorBrandSecondary:
                    alpha = COLOR_BRAND_SECONDARY_ALPHA;
                    break;
                case BrandColor.ColorBrandTertiary:
                    alpha = COLOR_BRAND_TERTIARY_ALPHA;
                    break;
                case BrandColor.ColorBrandSubtle:
                    alpha = COLOR_BRAND_SUBTLE_ALPHA;
                    break;
            }
            // Every tier derives from Color1, so ColorBrandTertiary yields Color1 with alpha 0.46.
            return GetColor(StyleColor.Color1).DuplicateWithAlpha(alpha);
        }

        // Applies the theme to all the graphic objeccts in the scene that implement IStilisedUI
        public void Apply()
        {
            Current = this;

            // Each found component decides for itself how to use the theme.
            var allObjects = JigUtilities.FindAllObjectsOfType<IStylableUI>();

            foreach (var obj in allObjects)
            {
                obj.ApplyTheme(this);
            }
        }

        // Applies the theme to all the images in the scene that are stylised
        public void ApplyOnlyImages()
        {
            // Touches only JigUIImage components and, unlike Apply, leaves Current unchanged.
            var allObjects = JigUtilities.FindAllObjectsOfType<JigUIImage>();

            foreach (var obj in allObjects)
            {
                obj.ApplyTheme(this);
            }
        }

        // Serializes the style into a file
        public void Serialize(string fileName)
        {
            try
            {
                // Rebuilt on each call, so bytes from an earlier call are dropped before writing.
                RawImages = new SerializableDictionaryXML<StyleImage, Byte[]>();
                if (Images != null && Images.Any())
                {
                    foreach (var image in Images)
                    {
                        // Unreadable textures cannot be PNG-encoded and are skipped; without a
                        // custom logo no bytes are stored, so Deserialize restores the default
                        // logos.
                        if (HasCustomLogo && image.Value.texture.isReadable)
                        {
                            RawImages.Add(image.Key, image.Value.texture.EncodeToPNG());
                        }
                    }
                }

                var newFile = File.Create(Path.Combine(FileIOCore.CommonStyleFolder, fileName));
                var serializer = new XmlSerializer(typeof(JigUIStyle));
                // Writes public fields only: Colors, RawImages, HasCustomLogo and IsPro.
                serializer.Serialize(newFile, this);
                newFile.Close();
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, and callers get no signal of failure.
                Debug.LogError($"Exception while trying to serialize a JigUIStyle :\n{e}");
            }
        }

        // Deserializes a file into a UI Style
        public static JigUIStyle Deserialize(string fileName)
        {
            var filePath = Path.Combine(FileIOCore.CommonStyleFolder, fileName);

            if (!File.Exists(filePath))
            {
                Debug.Log($"Couldnt find and deserialize the file {fileName}");
                // A missing file yields null rather than a default style, so callers must handle
                // null.
                return null;
            }

            try
            {
                var existingFile = File.Open(filePath, FileMode.Open);
                JigUIStyle jigUIStyle;
                jigUIStyle = (JigUIStyle)new XmlSerializer(typeof(JigUIStyle)).Deserialize(existingFile);
                existingFile.Close();
                jigUIStyle._images = new Dictionary<StyleImage, Sprite>();
                if (jigUIStyle.RawImages != null && jigUIStyle.RawImages.Any())
                {
                    foreach (var rawImage in jigUIStyle.RawImages)
                    {
                        // LoadImage resizes this 1x1 texture to the decoded PNG's dimensions.
                        var textureFile = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                        textureFile.LoadImage(rawImage.Value);
                        textureFile.Apply();
                        jigUIStyle.Images.Add(rawImage.Key, textureFile.ToSprite());
                    }
                }
                else
                {
                    // With no stored bytes, each StyleImage slot takes the matching built-in logo,
                    // chosen by IsPro; a fresh Default or DefaultPro is built for every slot.
                    foreach (StyleImage styleImage in Enum.GetValues(typeof(StyleImage)))
                    {
                        jigUIStyle.Images.Add(styleImage, jigUIStyle.IsPro ? DefaultPro.Images[styleImage] : Default.Images[styleImage]);
                    }
                }

                return jigUIStyle;
            }
            catch (Exception e)
            {
                Debug.LogError($"Exception while trying to deserialize a JigUIStyle :\n{e}");
            }

            return null;
        }
    }
}
