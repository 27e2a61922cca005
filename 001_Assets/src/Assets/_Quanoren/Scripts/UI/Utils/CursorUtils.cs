/*
 * Switches the hardware cursor among a fixed set of cursor types and remembers the last type
 * requested. Each type maps to a Resources texture path and a hot spot, and each texture is loaded
 * on first use and cached in its entry. Default has no path and resolves to a null texture, which
 * gives Unity's system cursor, as does any type missing from the table.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuanoRen.UI.Utils
{
    public static class CursorUtils
    {
        private class CursorData
        {
            private Texture2D _texture;
            private readonly string _textureName;

            public Vector2 HotSpot { get; private set; }
            public Texture2D Texture
            {
                get
                {
                    // A texture that fails to load is not cached, so every later request for that
                    // type loads and warns again and falls back to the system cursor.
                    if (_texture == null && _textureName != null)
                    {
                        _texture = Resources.Load<Texture2D>(_textureName);
                        if (_texture == null)
                        {
                            Debug.LogWarning("[CursorUtils] Cursor texture not found in Resources: " + _textureName);
                        }
                    }
                    return _texture;
                }
            }

            public CursorData(string textureName, Vector2 hotSpot)
            {
                _textureName = textureName;
                HotSpot = hotSpot;
            }
        }

        /// <summary>
        /// Hot spots are the pixel positions in each image that mark the click point, for example
        /// (12, 7) for the pointer and (16, 16) for the others.
        /// </summary>
        private static readonly Dictionary<CursorType, CursorData> _cursors = new Dictionary<CursorType, CursorData>()
        {
            {
                CursorType.Default,
                new CursorData(null, Vector2.zero)
            },
            {
                CursorType.OpenHand,
                new CursorData("Cursor/Icon_Open_Hand", new Vector2(16, 16))
            },
            {
                CursorType.ClosedHand,
                new CursorData("Cursor/Icon_Closed_Hand", new Vector2(16, 16))
            },
            {
                CursorType.Pointer,
                new CursorData("Cursor/Icon_Pointer", new Vector2(12, 7))
            },
            {
                CursorType.Target,
                new CursorData("Cursor/Icon_Target", new Vector2(16, 16))
            },
            {
                CursorType.HorizontalResize,
                new CursorData("Cursor/Icon_Horizontal_Resize", new Vector2(16, 16))
            }
        };

        public static CursorType CurrentType { get; private set; }

        public static void SetCursor(CursorType cursorType)
        {
            if (_cursors.TryGetValue(cursorType, out var cursorData))
            {
                Cursor.SetCursor(cursorData.Texture, cursorData.HotSpot, CursorMode.Auto);
            }
            else
            {
                Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            }
            // The type is recorded even when its texture failed to load or it is not in the table,
            // so it reflects the request rather than what is drawn.
            CurrentType = cursorType;
        }
    }
}
