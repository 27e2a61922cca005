/*
 * Decides once, in Awake, whether this object stays active, keeping it only when the current
 * device category is among the flags set in the inspector. Any category other than Ipad, Iphone
 * and IphoneX is treated as desktop, so such a device shows the object only if the Desktop flag is
 * set.
 */
using QuanoRen.Core;
using UnityEngine;

namespace QuanoRen.UI
{
    public class ShowOnDevice : MonoBehaviour
    {
        [SerializeField]
        DeviceCategoryFlags supportedDeviceFlags;

        void Awake()
        {
            switch (JigSingleton<GameManager>.Instance.CurrentDevice)
            {
                case DeviceCategory.Ipad:
                    gameObject.SetActive(supportedDeviceFlags.HasFlag(DeviceCategoryFlags.Ipad));
                    break;
                case DeviceCategory.Iphone:
                    gameObject.SetActive(supportedDeviceFlags.HasFlag(DeviceCategoryFlags.Iphone));
                    break;
                case DeviceCategory.IphoneX:
                    gameObject.SetActive(supportedDeviceFlags.HasFlag(DeviceCategoryFlags.IphoneX));
                    break;
                case DeviceCategory.Desktop:
                default:
                    gameObject.SetActive(supportedDeviceFlags.HasFlag(DeviceCategoryFlags.Desktop));
                    break;
            }
        }
    }

}
