using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>The header icon of each popup type.</summary>
    [Serializable]
    public class PopupIcons
    {
        [SerializeField] private VectorImage _info;
        [SerializeField] private VectorImage _success;
        [SerializeField] private VectorImage _error;

        public VectorImage GetIconForType(PopupType type)
        {
            switch (type)
            {
                case PopupType.Info:
                    return _info;
                case PopupType.Success:
                    return _success;
                case PopupType.Error:
                    return _error;
                default:
                    return null;
            }
        }
    }
}
