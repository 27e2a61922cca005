/*
 * Shows a logo for the tenant that owns a jig. The current tenant gets the style's logo image. Any
 * other tenant with a positive id and a jig id triggers a branding request to the server, and the
 * Base64 logo from the reply is decoded into a sprite. The default logo is assigned whenever the
 * current-tenant branch is not taken.
 */
using QuanoRen.Analytics;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen.UI
{
    /// <summary>
    /// This image will change its sprite based on whether the current tenant is the most recently retrieved one's.
    /// </summary>
    public class JigTenantLogoImage : Image
    {
        [SerializeField] private int _tenantId;
        
        [SerializeField] private string _jigId;
        
        [SerializeField] private Sprite _defaultLogo;
        
        public void RetrieveImage(string jigId, int tenantId)
        {
            _tenantId = tenantId;
            _jigId = jigId;
            
            if (_tenantId == JigSingleton<AccountManager>.Instance.CurrentTenantId)
            {
                sprite = JigUIStyle.Current.Images[StyleImage.LogoUrl];
                return;
            }

            if (_tenantId > 0 && !_jigId.IsNullOrEmpty())
            {
                JigSingleton<ServerManager>.Instance.RequestTenantBranding(_tenantId,_jigId, tenantBranding =>
                {
                    if(!tenantBranding.LogoBase64.IsNullOrEmpty())
                    {
                        // Keeps only the text after the first comma. A logo string with no comma
                        // yields no sprite.
                        var tokenizeString = tenantBranding.LogoBase64.Split(',');

                        if (tokenizeString?.Length > 1)
                        {
                            sprite = JigUtilities.ToTexture2DFromBase64(tokenizeString[1]).ToSprite();
                        }
                    }
                });
            }

            // Reached by every caller that is not the current tenant, including those with id 0 or
            // an empty jig id. A decoded branding logo that arrives after this line replaces the
            // default.
            sprite = _defaultLogo;
        }
    }
}
