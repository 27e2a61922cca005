using System;
using System.Linq;
using System.Collections.Generic;
using QuanoRen.Extensions;
using QuanoRen.Core;
using QuanoRen.Core.Data;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Video;
using DG.Tweening;

namespace QuanoRen.JigElements
{
    /// <summary>
    /// Element within the scene that can have a material, color, alpha, etc on it.
    /// </summary>
    public class RenderedElement : JigElement
    {
        private Tweener _colorTween;
        private Renderer _renderer;

        private bool _actionShaderEnabled;
        private bool _resizeAfterThumbnailSet;


        private Color startEmissive;
        private MeshFilter _meshFilter;
        private int _triangleCount = -1;
        public Renderer Renderer
        {
            get
            {
                // Unity's null check also treats a destroyed component as null, so the renderer is
                // fetched again in that case.
                if (_renderer == null)
                {
                    _renderer = GetComponent<Renderer>();
                }

                return _renderer;
            }
        }

        public bool IsRendererEnabled => Renderer != null && Renderer.enabled;
        public override bool SupportsDuplication => IsInnerParent();

        public override JigElementType ElementType => IsInnerParent() ? JigElementType.InnerParent : JigElementType.RenderedPart;
        public Tweener ColorTween => _colorTween;

        public MeshFilter MeshFilter
        {
            get
            {
                if (_meshFilter == null)
                {
                    TryGetComponent(out _meshFilter);
                }

                return _meshFilter;
            }
        }
        public int MeshTriangleCount
        {
            get
            {
                // -1 marks "not counted yet". A successful count is cached from then on.
                if (_triangleCount == -1)
                {
                    CalculateTriangleCount();
                }

                return _triangleCount;
            }
        }

        protected override void Start()
        {
            base.Start();

            // Reading Renderer.material gives this renderer its own material instance in Unity, so
            // the emission captured here is this element's copy.
            if (Renderer != null && Renderer.material.TryGetColor("_EmissionColor", out Color startEmission))
            {
                startEmissive = startEmission;
            }
        }

        protected override void Update()
        {
            base.Update();

            if (Renderer != null)
            {
                // Each frame the material type follows the current alpha. Below 0.999 the element
                // uses the Fade list, and at 0.999 or above it uses the Opaque list.
                if (Renderer.material.color.a < 0.999f)
                {
                    if (MaterialType != MaterialTypes.Fade)
                        SetMaterialType(MaterialTypes.Fade);
                }
                else if (Renderer.material.color.a >= 0.999f)
                {
                    if (MaterialType != MaterialTypes.Opaque)
                    {
                        //Set alpha to 1 so that we can get the instance opaque materials from the cache
                        Color color = Renderer.material.color;
                        // Alpha is forced to exactly 1 before the switch. SetMaterialType copies
                        // the old instance's properties into the new material, so this opaque
                        // alpha carries across.
                        color.a = 1;
                        Renderer.material.color = color;

                        SetMaterialType(MaterialTypes.Opaque);
                    }
                }
                // Texture scrolling only runs while a renderer exists. Hidden elements still
                // scroll, because only a null renderer is skipped.
                AnimateMaterials();
            }
        }

        public override bool IsTweening()
        {
            // A tween on the material counts as well as any tween reported by the base class.
            return base.IsTweening() || (Renderer != null && DOTween.IsTweening(Renderer.material));
        }

        protected override Vector3 GetSpinCenter()
        {
            Bounds bounds = Renderer.bounds;
            // Only direct children's renderers widen the bounds. Deeper descendants are not
            // included.
            foreach (Transform child in transform)
            {
                if (child.TryGetComponent(out Renderer childRenderer))
                    bounds.Encapsulate(childRenderer.bounds);
            }

            return bounds.center;
        }

        public override void Show(bool setHiddenFlag)
        {
            base.Show(setHiddenFlag);
            // An element hidden in the hierarchy keeps its collider and renderer off even when
            // shown. Inner parents never toggle their own.
            if (!IsInnerParent() && !IsHiddenInHierarchy)
            {
                if (TryGetComponent(out Collider col))
                    col.enabled = true;
                Renderer.enabled = true;
            }
        }

        public override void Hide(bool setHiddenFlag)
        {
            base.Hide(setHiddenFlag);
            if (!IsInnerParent())
            {
                if (TryGetComponent(out Collider col))
                    col.enabled = false;
                Renderer.enabled = false;
            }
        }

        public virtual void Fade(float value, float duration, Action callback = null)
        {
            this.DoFadeAndSwitchMaterial(value, duration)
                .OnComplete(() => callback?.Invoke());
        }

        public void ToggleActionShader(bool isOn)
        {
            _actionShaderEnabled = isOn;
            ApplyActionShader();
        }
        
        private void ApplyActionShader()
        {
            // Inner parents and elements without a renderer keep the flag, but no keywords are
            // touched.
            if (IsInnerParent() || Renderer == null) return;
            Material material = Renderer.material;
            if (material == null) return;
            Shader shader = material.shader;
            
            // Check if both keywords are supported
            if (!shader.keywordSpace.keywordNames.Contains("_ACTION_ON") ||
                !shader.keywordSpace.keywordNames.Contains("_ACTION_OFF")) return;
            
            // Create local keywords
            LocalKeyword onKeyword = new LocalKeyword(shader, "_ACTION_ON");
            LocalKeyword offKeyword = new LocalKeyword(shader, "_ACTION_OFF");
            
            // Enable/disable based on state
            material.SetKeyword(onKeyword, _actionShaderEnabled);
            // The two keywords are always set as opposites, so exactly one is enabled. Shaders
            // lacking either keyword are left as they are.
            material.SetKeyword(offKeyword, !_actionShaderEnabled);
        }

        /// <summary>
        /// No material type switch happens here. Update moves the element to Fade or Opaque on the
        /// next frame, based on this alpha.
        /// </summary>
        public void SetElementAlpha(float value)
        {
            Color currentColor = Renderer.material.color;
            Renderer.material.color = new Color(currentColor.r, currentColor.g, currentColor.b, value);
        }

        public void UpdateRenderer()
        {
            Renderer.enabled = !IsHiddenInHierarchy;
        }

        public void SetColor(Color color, bool recursive, float duration = 0, float tolerance = 0, bool preserveAlpha = false, Action callback = null, EaseFunction ease = null)
        {
            if (recursive)
            {
                // Only direct original children are updated, because they are called with
                // recursive false. Children get the ease but not the callback, so the callback
                // fires once, for this element only.
                JigElement[] children = GetOriginalChildren();
                if (children != null && children.Length > 0)
                {
                    foreach (JigElement child in children)
                    {
                        if (child is RenderedElement renderedChild)
                            renderedChild.SetColor(color, false, duration, tolerance, preserveAlpha, ease: ease);
                    }
                }
            }

            // Inner parents have no material of their own. When recursive is true their children
            // were handled above; otherwise the call does nothing.
            if (IsInnerParent())
                return;
            
            if (Renderer == null || Renderer.material == null)
                return;

            // Kill(true) completes the running tween, so its OnComplete still runs. The previous
            // target color is written, the previous callback fires, and only then does the new
            // color change start from that settled state.
            _colorTween?.Kill(true);

            if (preserveAlpha)
                color = color.DuplicateWithAlpha(Renderer.material.color.a);

            // The current alpha is capped at .99 before the switch because Update switches back to
            // Opaque whenever alpha is at least 0.999. Without the cap, a material at alpha 1
            // would flip back to Opaque on the next frame, before the tween lowers it.
            if (color.a < 0.99f && MaterialType != MaterialTypes.Fade)
            {
                //HAK-3941 the target color's alpha needs to be at least .99 to prevent the material from switching to opaque. 
                Renderer.material.color = Renderer.material.color.DuplicateWithAlpha(.99f);
                SetMaterialType(MaterialTypes.Fade);
            }

            if (duration == 0f)
            {
                Renderer.material.color = color;
                // With no tween, visibility is decided at once. An alpha of 0.001 or below, or
                // being hidden in the hierarchy, turns the renderer off.
                Renderer.enabled = color.a > 0.001f && !IsHiddenInHierarchy;
                callback?.Invoke();
            }
            else
            {
                // When the hidden state has just changed, the element is moved to Fade first, so
                // the tween can run through partial alpha on a material that supports it.
                if (HiddenStateChanged)
                {
                    // When making an element visible, set the async mat before tweening
                    SetMaterialType(MaterialTypes.Fade);

                    //We want to make it fully transparent before tweening
                    if (!IsHiddenInHierarchy)
                    {
                        // Becoming visible: the tween starts from alpha 0 and rises to the target
                        // alpha.
                        Renderer.material.color = Renderer.material.color.DuplicateWithAlpha(0f);
                    }
                    else
                    {
                        // Becoming hidden: the start alpha is capped at .99 so Update keeps the
                        // Fade material, and the target alpha is forced to 0. Whatever alpha the
                        // caller passed is ignored here.
                        float startAlpha = Mathf.Min(Renderer.material.color.a,.99f);
                        Renderer.material.color = Renderer.material.color.DuplicateWithAlpha(startAlpha);
                        color.a = 0;
                    }
                }

                // The tween targets the material itself, which is why IsTweening also asks DOTween
                // about Renderer.material.
                _colorTween = Renderer.material.DOColor(color, duration, tolerance).OnComplete(() =>
                {
                    Renderer.material.color = color;
                    // Only an exact alpha of 1 returns the element to Opaque here. A value such as
                    // 0.9995 stays on Fade until Update sees it is at least 0.999.
                    if (color.a == 1 && MaterialType != MaterialTypes.Opaque)
                    {
                        // This happens just first after tween is complete so that nothing flickers
                        SetMaterialType(MaterialTypes.Opaque);
                    }
                    callback?.Invoke();
                })
                .OnKill(() =>
                {
                    // Clearing the field on kill means a finished or killed tween is never killed
                    // again by the next SetColor or SetAlpha.
                    _colorTween = null;
                });

                if(ease != null)
                    _colorTween?.SetEase(ease);
            }
        }

        public void SetAlpha(float alpha, bool recursive, float duration = 0, float tolerance = 0)
        {
            // Inner parents always forward to their children, even when recursive is false,
            // because the children hold the materials.
            if (IsInnerParent() || recursive)
            {
                JigElement[] children = GetOriginalChildren();
                if (children != null && children.Length > 0)
                {
                    foreach (JigElement child in children)
                    {
                        if (child is RenderedElement renderedChild)
                            renderedChild.SetAlpha(alpha, false, duration, tolerance);
                    }
                }
            }

            // An inner parent's own renderer, if it has one, gets the alpha directly, with no
            // tween and no material type switch.
            if (IsInnerParent())
            {
                if (Renderer != null)
                    Renderer.material.color = Renderer.material.color.DuplicateWithAlpha(alpha);
                return;
            }
            
            _colorTween?.Kill(true);

            if (alpha < 0.99f && MaterialType != MaterialTypes.Fade)
            {
                //HAK-3941 the target color's alpha needs to be at least .99 to prevent the material from switching to opaque. 
                Renderer.material.color = Renderer.material.color.DuplicateWithAlpha(.99f);
                SetMaterialType(MaterialTypes.Fade);
            }

            // Fading an already disabled renderer to 0 would show nothing, so it is applied at
            // once.
            if(alpha <= 0f && !Renderer.enabled)
            {
                duration = 0f;
            }

            if (duration == 0)
            {
                Renderer.material.color = Renderer.material.color.DuplicateWithAlpha(alpha);
                UpdateRendererVisibility();
            }
            else
            {
                // Renderer visibility follows the target alpha, not the tweened value, and is set
                // before the tween starts.
                UpdateRendererVisibility();

                _colorTween = Renderer.material.DOColor(Renderer.material.color.DuplicateWithAlpha(alpha), duration, tolerance)
                    .OnComplete(() =>
                    {
                        UpdateRendererVisibility();
                        // As in SetColor, only an exact alpha of 1 returns the element to the
                        // Opaque material.
                        if (alpha == 1 && MaterialType != MaterialTypes.Opaque)
                        {
                            SetMaterialType(MaterialTypes.Opaque);
                        }
                    })
                    .OnKill(() =>
                    {
                        _colorTween = null;
                    });
            }

            void UpdateRendererVisibility()
            {
                Renderer.enabled = alpha > 0.001f && !IsHiddenInHierarchy;
            }
        }

        public override void CastClickRay()
        {
            Vector2 mousePos = Input.mousePosition;
            
            Camera cam = Camera.main;
            
            // The ray starts at the near clip plane under the pointer.
            Vector3 screenTapPosition = new Vector3(mousePos.x, mousePos.y, cam.nearClipPlane);
            Ray ray = cam.ScreenPointToRay(screenTapPosition);

            // The pulse is centered on the first element-layer surface the ray hits, which need
            // not be this element.
            if (Physics.Raycast(ray, out RaycastHit hit, Mathf.Infinity, JigSingleton<GameManager>.Instance.JigElementLayerMask))
            {
                StartPulse(hit.point);
            }
        }

        private void StartPulse(Vector3 center)
        {
            JigUtilities.TryGetElementBounds(this.gameObject, out Bounds b, false);
            
            // The largest half-extent is clamped to [0.005, 0.5]. For example, extents of (2, 0.1,
            // 0.3) give 0.5.
            float maxSize = Mathf.Max(b.extents.x, b.extents.y, b.extents.z);

            maxSize = Mathf.Clamp(maxSize, 0.005f, 0.5f);
            
            // An inner parent pulses only its first child, and only while that child's renderer is
            // enabled.
            if (gameObject.IsInnerParent() && transform.childCount > 0)
            {
                RenderedElement child = transform.GetChild(0).GetComponent<RenderedElement>();
                if (child.Renderer.enabled)
                {
                    if (child.Renderer.material.HasFloat("_ObjectSize"))
                    {
                        child.Renderer.material.SetFloat("_ObjectSize", maxSize);
                    }
                    if (child.Renderer.material.HasVector("_PulseCenter"))
                    {
                        child.Renderer.material.SetVector("_PulseCenter", center);
                    }
                    if (child.Renderer.material.HasFloat("_PulseStartTime"))
                    {
                        child.Renderer.material.SetFloat("_PulseStartTime", Time.time);
                    }
                }
            }
            else if (Renderer.enabled)
            {
                if (Renderer.material.HasFloat("_ObjectSize"))
                {
                    Renderer.material.SetFloat("_ObjectSize", maxSize);
                }
                if (Renderer.material.HasVector("_PulseCenter"))
                {
                    Renderer.material.SetVector("_PulseCenter", center);
                }
                if (Renderer.material.HasFloat("_PulseStartTime"))
                {
                    Renderer.material.SetFloat("_PulseStartTime", Time.time);
                }
            }
        }

        private void AnimateMaterials()
        {
            if (!JigSingleton<GameManager>.Instance.IsJigLoaded) return;

            // The main texture offset moves by speed × deltaTime on each axis. For example, a
            // speed of 0.5 at 60 fps adds about 0.0083 per frame.
            if(Renderer.material.shader.name == "QuanoRen/Flow") {
                float deltaX = Time.deltaTime * Renderer.material.GetFloat("_ScrollXSpeed");
                float deltaY = Time.deltaTime * Renderer.material.GetFloat("_ScrollYSpeed");
                Vector2 currentOffset = Renderer.material.GetTextureOffset("_MainTex");
                Renderer.material.SetTextureOffset("_MainTex", new Vector2(currentOffset.x + deltaX, currentOffset.y + deltaY));
            }
        }

        #region Video

        public void SetVideo(JigVideoAsset videoAsset, bool resizeAspectRatio = false, bool updateData = true)
        {
            // Children receive the call with updateData at its default, so their stage data is
            // updated even when this call passed false.
            if (IsInnerParent())
            {
                //If this is an inner parent, apply the video to children instead, since they are the ones who have the materials.
                List<RenderedElement> children = this.GetChildren<RenderedElement>();
                foreach(RenderedElement childElement in children)
                {
                    childElement.SetVideo(videoAsset, resizeAspectRatio);
                }
            } 
            else
            {
                // With no current video and an asset that does not exist, there is nothing to set
                // or clear. Materials that forbid custom textures never take a video.
                if ((!HasVideo && !JigVideoAsset.Exists(videoAsset)) || 
                    !Renderer.material.AllowsCustomTextures())
                {
                    return;
                }

                // The old asset's thumbnail handler is removed so that a late thumbnail for the
                // old video cannot set its texture here.
                JigAsset oldJigAsset = Video?.GetJigAsset();
                if (oldJigAsset != null)
                {
                    oldJigAsset.OnThumbnailSet -= OnVideoThumbnailSet;
                }

                //Reset other video player
                if (Video?.VideoUID != videoAsset?.VideoUID && _currentVideoPlayer != null)
                {
                    _currentVideoPlayer.Pause();
                }

                _video = videoAsset;
                // The clear path stops the placeholder, drops the player reference and empties
                // _MainTex, and also clears the stored video when updateData is set.
                if(!HasVideo)
                {   
                    SetLoading(false);

                    _currentVideoPlayer = null;
                     //Before backing out, we need to do a few things to reset the texture.
                    //They should all be null, but just in case something is messed up, fix it.
                    Renderer.material.SetTexture("_MainTex", null);

                    if (updateData)
                        CurrentStageData?.Material?.SetVideo(null);
                    return;
                }

                if (updateData)
                    CurrentStageData?.Material?.SetVideo(videoAsset);

                JigAsset jigAsset = Video.GetJigAsset();
                if (jigAsset != null)
                {
                    _currentVideoPlayer = JigSingleton<VideoManager>.Instance.GetOrCreateVideoPlayer(Video);
                    if (jigAsset.Thumbnail != null)
                    {   

                        SetVideoTexture(_currentVideoPlayer);

                        if (resizeAspectRatio)
                        {
                            FitToVideoPlayer();
                        }
                    }
                    else
                    {
                        // Until the thumbnail arrives, a looping placeholder clip is shown, and
                        // any resize waits for OnVideoThumbnailSet.
                        SetLoading(true);
                        _resizeAfterThumbnailSet = resizeAspectRatio;
                        // Removing before adding keeps a single subscription when SetVideo is
                        // called repeatedly before the thumbnail arrives.
                        jigAsset.OnThumbnailSet -= OnVideoThumbnailSet;
                        jigAsset.OnThumbnailSet += OnVideoThumbnailSet;
                    }
                }
            }
        }

        private void FitToVideoPlayer()
        {
            // The ratio is width / height, and only the X scale changes. For example, 1920x1080
            // gives about 1.78, turning an X scale of 1 into 1.78. Each call multiplies again.
            float videoAspectRatio = (float) _currentVideoPlayer.width / (float) _currentVideoPlayer.height;
            //Although we resize the aspect ratio, we don't update the aspect ratio property as that would
            // make this data wrong because there would no way to know if the ration had been changed or not.
            Scale = new Vector3(Scale.x * videoAspectRatio, Scale.y, Scale.z);
        }

        /// <summary>
        /// This is a one-shot handler. It unsubscribes itself, removes the placeholder, and carries
        /// out any playback or resize deferred while the thumbnail was missing.
        /// </summary>
        private void OnVideoThumbnailSet(JigAsset sender, Texture2D texture)
        {
            //Get rid of callback
            sender.OnThumbnailSet -= OnVideoThumbnailSet;

            // Loading placeholder for 1st frame
            SetLoading(false);

            if(_currentVideoPlayer != null)
            {
                SetVideoTexture(_currentVideoPlayer);

                if(_shouldPlayAfterVideoLoaded)
                {
                    _shouldPlayAfterVideoLoaded = false;
                    PlayVideo();
                }
            }

            if (_resizeAfterThumbnailSet)
            {
                _resizeAfterThumbnailSet = false;
                FitToVideoPlayer();
            }
        }

        //For the 1st frame when the video has yet to load
        private void SetLoading(bool isOn)
        {
            if (isOn)
            {
                // The placeholder player is created lazily and reused while loading. Its prepare
                // handler fires once per player.
                if (_loadingPlayer == null)
                {
                    _loadingPlayer = gameObject.AddComponent<VideoPlayer>();
                    _loadingPlayer.isLooping = true;
                    _loadingPlayer.clip = JigSingleton<VideoManager>.Instance.VideoPlaceholderClip;
                    _loadingPlayer.prepareCompleted += LoadingPreparedCompleted;
                }
                _loadingPlayer.Play();
            }
            else if (_loadingPlayer != null)
            {
                _loadingPlayer.Stop();
                // The component is destroyed when loading ends. Unity's null check then reports it
                // as null, so the next SetLoading(true) creates a new one.
                Destroy(_loadingPlayer);
            }
        }

        private void LoadingPreparedCompleted(VideoPlayer videoPlayer)
        {
            // The handler unsubscribes itself so that only the first prepare applies the wrap mode
            // and texture.
            videoPlayer.prepareCompleted -= LoadingPreparedCompleted;

            if (videoPlayer.texture != null)
            {
                videoPlayer.texture.wrapMode = JigSingleton<VideoManager>.Instance.VideoTextureWrapMode;
            }
            SetVideoTexture(videoPlayer);
        }

        private void SetVideoTexture(VideoPlayer player)
        {
            if (Renderer.material.HasProperty("_MainTex"))
            {
                Renderer.material.mainTexture = player.texture;
            }
        }

        public void PlayVideo()
        {
            // Playback only happens on a visible element with a video and a renderer of its own.
            // Hidden elements are skipped and wait for the next stage change or placement.
            if(IsInnerParent())
            {
                return;
            }

            if (!HasVideo)
            {
                return;
            }

            if(IsHiddenInHierarchy)
            {
                return;
            }

            if (_currentVideoPlayer == null)
            {
                // Should not make a video player if the renderer is disabled
                _currentVideoPlayer = JigSingleton<VideoManager>.Instance.GetOrCreateVideoPlayer(Video);
            }
            if (_currentVideoPlayer.isPlaying)
            {
                return;
            }

            // An unprepared player is still told to play. The flag also lets OnVideoThumbnailSet
            // start it once the thumbnail arrives.
            if (!_currentVideoPlayer.isPrepared)
            {
                _shouldPlayAfterVideoLoaded = true;
            }

            SetVideoTexture(_currentVideoPlayer);

            // Rewinding to frame 0 makes every start begin from the first frame.
            if (_currentVideoPlayer.frame != 0)
            {
                _currentVideoPlayer.frame = 0; // Ensure the reloaded video starts from the beginning. If not done, resets the application focus.
            }
            _currentVideoPlayer.Play();
        }

        #endregion

        public void ApplyTexture(JigTexture jigTexture, bool pushStateToHistory, bool updateData = true, bool recursive = true, bool resetColor = true)
        {
            if (jigTexture == null)
                return;

            // Children are called without recursion and without pushing history, so the history
            // step is pushed once, by the element the call started on.
            if (recursive)
            {
                List<JigElement> children = GetChildren(false, true);
                foreach (JigElement child in children)
                {
                    if (child == null)
                        continue;

                    if (child is RenderedElement renderedChild)
                        renderedChild.ApplyTexture(jigTexture, false, updateData, false, resetColor);
                }
            }

            //If this is an inner parent, we applied the material to all the children, so we don't need to do anything
            if (IsInnerParent())
            {
                // History is only pushed on the inner parent path. A plain element never pushes,
                // even when pushStateToHistory is true.
                if (pushStateToHistory)
                {
                    JigSingleton<HistoryManager>.Instance.PushStateToHistory();
                }
                return;
            }

            Material material = Renderer.material;

            if (!material.AllowsCustomTextures())
            {
                return;
            }

            if (updateData)
            {
                UpdateTextureData(jigTexture, recursive);
            }

            // Each map type turns on its shader keyword only when the shader has the matching
            // property. Keywords are never turned off here.
            switch (jigTexture.TextureType)
            {
                case "normal":
                    if (material.HasProperty("_BumpMap"))
                    {
                        material.EnableKeyword("_NORMALMAP");
                    }
                    break;
                case "metallic":
                case "rma":
                    if (material.HasProperty("_MetallicGlossMap"))
                    {
                        material.EnableKeyword("_METALLICGLOSSMAP");
                    }
                    break;
                case "occlusion":
                    if (material.HasProperty("_OcclusionMap"))
                    {
                        material.EnableKeyword("_OCCLUSIONMAP");
                    }
                    break;
                case "height":
                    if (material.HasProperty("_ParallaxMap"))
                    {
                        material.EnableKeyword("_PARALLAXMAP");
                    }
                    break;
                case "emission":
                    if(material.HasProperty("_EmissionMap"))
                    {
                        material.EnableKeyword("_EMISSIONMAP");
                    }
                    break;
                default:
                    break;
            }

            if (material.HasProperty(jigTexture.ShaderPropertyName))
            {
                material.SetTexture(jigTexture.ShaderPropertyName, jigTexture.UnityTexture);
            }

            // A diffuse or untyped texture moves the color from the import default to white, so
            // the texture is not tinted. Other colors are kept.
            bool shouldKeepColor = (jigTexture.TextureType == "diffuse" || jigTexture.TextureType.IsNullOrEmpty()) && resetColor;

            if (shouldKeepColor)
            {
                SetDefaultMaterialColor(Color.white);
            }

            // After an rma texture, all three strengths are set to 1 and written to the stage
            // data.
            if (updateData && jigTexture.TextureType == "rma")
            {
                SetRMA(1f, 1f, 1f, updateData);
            }
        }

        /// Remove the texture from the renderer. Defaults to being able to remove all non-diffuse textures.
        // Set texturePropertyName to _MainTex to remove a diffuse or video texture.
        public void RemoveTexture(string texturePropertyName, bool updateStepData = true, bool recursive = true, bool resetColor = true)
        {
            // Inner parents always forward removal to their children, even when recursive is
            // false.
            if (recursive || IsInnerParent())
            {
                List<JigElement> children = GetChildren(false, true);
                foreach (JigElement child in children)
                {
                    if (child is RenderedElement renderedChild)
                        renderedChild.RemoveTexture(texturePropertyName, updateStepData, false, resetColor);
                }
            }

            if (IsInnerParent())
                return;

            if (Renderer == null || Renderer.material == null)
            {
                return;
            }

            string shaderTexturePropertyName = JigTextureType.JigToShader(texturePropertyName);
            if (Renderer.material.GetTexture(shaderTexturePropertyName) == null)
            {
                // Already no texture

                //HAK3691 For Video texture
                //When a shader doesn't have a texture, texture.SetTexture(null) is called, however there are two different
                //cases where texture.SetTexture(null) is called and having a texture needs to be verified
                //1. Properties are always applied for all materials when changing materials, so the first check is needed
                //to check whether a video texture is set, so it can be removed properly
                //2. Another case is where a shader uses a different property, such as the hexade shader, that doesn't have _MainTex
                //so wants to remove _MainTex and do a texture.setTexture(), but does not need to also check if there is material data
                ElementStageData stageData = CurrentStageData;
                if(stageData == null
                    || !stageData.Material.TryGetProperty(shaderTexturePropertyName, ShaderPropertyType.Texture, out MaterialProperty existingProperty) 
                    || existingProperty.TextureValue?.IsSet != true)
                {
                    return;
                }
            }

            // The parameter may be a Jig type or a shader property name. It is mapped to the Jig
            // type here and to the shader name above.
            switch (JigTextureType.ShaderToJig(texturePropertyName))
            {
                case "diffuse":
                case "":
                case null:
                    // For a diffuse slot holding a video, clearing the video is the whole removal,
                    // and the texture data is left as it is.
                    if (HasVideo)
                    {
                        SetVideo(null, false);
                        return;
                    }

                    // Removing a diffuse texture moves a white color back to the import default,
                    // keeping alpha.
                    if (Renderer.material.HasProperty("_MainTex") && resetColor)
                    {
                        SetDefaultMaterialColor(JigSingleton<MaterialManager>.Instance.DefaultImportMaterial.color, true, updateStepData);
                    }
                    break;
                case "rma":
                case "metallic":
                    // These values will reset the rma map
                    if (Renderer.material.HasProperty("_MetallicGlossMap"))
                    { 
                        if (updateStepData)
                        {
                            // These reset values are written only when step data is updated.
                            // Otherwise the material keeps its current strengths.
                            SetRMA(1.5f, 0f, 0f, updateStepData);
                        }
                    }
                    break;
                default:
                    break;
            }

            if (Renderer.material.HasProperty(shaderTexturePropertyName))
            {
                Renderer.material.SetTexture(shaderTexturePropertyName, null);
            }
            if (updateStepData)
            {
                RemoveTextureData(texturePropertyName, false);
            }
        }

        private void SetMaterialAndColor(int materialId, Color color)
        {
            SetMaterial(materialId);
            SetColor(color, true);
        }

        /// <summary>
        /// Both material lists are indexed by CurrentMaterialID, so the ID must be valid for
        /// Materials and for FadeMaterials. The previous instance is kept so that its properties
        /// can be copied onto the new material.
        /// </summary>
        public void SetMaterialType(MaterialTypes type)
        {
            Material currentMaterial = Renderer.material;
            if (type == MaterialTypes.Opaque)
            {
                Renderer.material = JigSingleton<MaterialManager>.Instance.Materials[CurrentMaterialID];
            }
            else
            {
                Renderer.material = JigSingleton<MaterialManager>.Instance.FadeMaterials[CurrentMaterialID];
            }
            MaterialType = type;
            // Copying from the previous instance carries color, textures and scalar values across
            // the opaque/fade swap.
            Renderer.material.CopyPropertiesFromMaterial(currentMaterial);
        }

        public void UpdateCurrentMaterialForOldScale()
        {
            //For jigs that are not already in true scale mode, we need to fix the scale
            if (GetJigModel() == null || !GetJigModel().IsTrueScale)
            {
                // Only models that are not in true scale mode get the texture scale override.
                // True-scale models keep the material's own _TexScale.
                VersionSpecificMaterial versionSpecificMaterial = JigSingleton<MaterialManager>.Instance.VersionSpecificMaterials.FirstOrDefault(m => m.MaterialID == CurrentMaterialID);
                if (versionSpecificMaterial != null && Renderer.material.HasProperty("_TexScale"))
                {
                    Renderer.material.SetFloat("_TexScale", (float) versionSpecificMaterial.TextureScale.OriginalScale);
                }
            }
        }

        /// <summary>
        /// Unlike SetMaterialType, this does not copy properties from the previous instance. The
        /// material comes straight from the cached list for the current MaterialType.
        /// </summary>
        public Material SetMaterialFromData(int targetMaterialId)
        {
            //Make sure the material Id is valid
            if (targetMaterialId < 0 || targetMaterialId >= JigSingleton<MaterialManager>.Instance.Materials.Count)
            {
                // Out-of-range IDs fall back to a fixed ID. The bounds check only uses
                // Materials.Count, so FadeMaterials must have at least as many entries.
                targetMaterialId = 20;
                Debug.Log("SETTING TO 20 SIR!");
            }

            CurrentMaterialID = targetMaterialId;

            if (MaterialType == MaterialTypes.Opaque)
            {
                Renderer.material = JigSingleton<MaterialManager>.Instance.Materials[targetMaterialId];
            }
            else
            {
                Renderer.material = JigSingleton<MaterialManager>.Instance.FadeMaterials[targetMaterialId];
            }

            UpdateCurrentMaterialForOldScale();

            return Renderer.material;
        }

        public void ReplicateMaterial(JigElement sourceElement, Tuple<int, Material> sourceMaterialData, bool recursive)
        {
            int targetMaterialId = sourceMaterialData.Item1;
            Material sourceMaterial = sourceMaterialData.Item2;

            // The recursive flag is passed on unchanged, so children also recurse into their own
            // children.
            if (recursive)
            {
                JigElement[] children = GetOriginalChildren();
                if (children != null && children.Length > 0)
                {
                    foreach (JigElement child in children)
                    {
                        if (child is RenderedElement renderedChild)
                            renderedChild.ReplicateMaterial(sourceElement, sourceMaterialData, recursive);
                    }
                }
            }

            if (MaterialType == MaterialTypes.Opaque)
            {
                Renderer.material = JigSingleton<MaterialManager>.Instance.Materials[targetMaterialId];
            }
            else
            {
                Renderer.material = JigSingleton<MaterialManager>.Instance.FadeMaterials[targetMaterialId];
            }

            CurrentMaterialID = targetMaterialId;

            // The color is read before the copy. A source that forbids custom textures can
            // overwrite it, and it is then restored below.
            Color originalColor = Renderer.material.color;
            Renderer.material.CopyPropertiesFromMaterial(sourceMaterial);

            //Sometimes the CopyPropertiesFromMaterial will overwrite the color of a transparent material, often going to white.
            //When it does this, we don't want the color to change to opaque, so we reapply the original color.
            if (!sourceMaterial.AllowsCustomTextures())
            {
                Renderer.material.color = originalColor;
            }

            //Copies the color, texture, and alpha from the source element
            // This needs to be applied before SetColor because we need to set the texture first,
            // since a texture type doesn't need to be saved we get the type from the texture name,
            // which is in the sourceMaterial
            if (sourceElement != this)
                CopyMaterialData(sourceElement);

            // The source color is applied immediately (duration 0), so material type and renderer
            // visibility follow the copied alpha.
            SetColor(sourceMaterial.color, false);
            // The video is cloned so that the two elements do not share one video asset object.
            SetVideo(sourceElement.Video?.Clone());

            //Force update the stage_data in-case the source had its material change.
            FinishSettingMaterial(true);
        }

        public void ApplyMaterialData(StageMaterialData materialData)
        {
            if (materialData == null)
                return;

            if (IsInnerParent())
            {
                // This element has no renderer, only children. Send the call down.
                foreach (RenderedElement childElement in GetChildren<RenderedElement>(includeInactive: true))
                {
                    childElement.ApplyMaterialData(materialData);
                }
                return;
            }

            // The material is set with updateStageData false, so applying stored data does not
            // overwrite that data.
            SetMaterial(materialData.ID, recursive: false, updateStageData: false);
            foreach (KeyValuePair<(string, ShaderPropertyType), MaterialProperty> propertyEntry in materialData.Properties)
            {
                ApplyMaterialProperty(propertyEntry.Value);
            }
        }

        /// <summary> Gets the material id and all of the material's properties. </summary>
        /// <param name="filter"> If any types are given, only properties with that type will be returned. 
        /// If no types are given, all properties will be returned. </param>
        /// <returns> Returns a MaterialData object with the ID of this element's material and a list of 
        /// all of this element's material properties. </returns>
        public StageMaterialData GetMaterialData(params ShaderPropertyType[] filter)
        {
            if (IsInnerParent())
                return null;

            return new StageMaterialData(CurrentMaterialID, GetMaterialProperties(filter));
        }
        /// <summary> Applies a property with the given name and value to the material. </summary>
        public void ApplyMaterialProperty(MaterialProperty property, float tweenDuration = 0, Action callback = null, EaseFunction ease = null)
        {
            if(property == null)
                return;

            if (IsInnerParent())
            {
                // This element has no renderer, only children. Send the call down.
                foreach (RenderedElement childElement in GetChildren<RenderedElement>(includeInactive: true))
                {
                    childElement.ApplyMaterialProperty(property, tweenDuration, callback, ease);
                }
                return;
            }

            // Every type except Texture goes through SetProperty with the tween duration. The
            // callback is only used on the _Color path.
            switch (property.Type)
            {
                case ShaderPropertyType.Float:
                    Renderer.material.SetProperty(property.Type, property.Name, property.Value, tweenDuration, ease);
                    break;
                case ShaderPropertyType.Range:
                    Renderer.material.SetProperty(property.Type, property.Name, property.Value, tweenDuration, ease);
                    break;
                case ShaderPropertyType.Vector:
                    Renderer.material.SetProperty(property.Type, property.Name, property.Value, tweenDuration, ease);
                    break;
                case ShaderPropertyType.Color:
                    if (property.Name == "_Color")
                    {
                        Color color;
                        property.TryGetValue(out color);
                        // _Color goes through SetColor so that Fade/Opaque switching and renderer
                        // visibility follow the new alpha.
                        SetColor(color, false, tweenDuration, 0, false, callback, ease);
                    }
                    else
                    {
                        Renderer.material.SetProperty(property.Type, property.Name, property.Value, tweenDuration, ease);
                    }
                    break;
                case ShaderPropertyType.Texture:
                    ApplyTextureProperty(property);
                    break;
                case ShaderPropertyType.Int:
                    Renderer.material.SetProperty(property.Type, property.Name, property.Value, tweenDuration, ease);
                    break;
                default:
                    break;
            }
        }

        private void ApplyTextureProperty(MaterialProperty property)
        {
            TextureValue textureValue = property?.TextureValue;
            if(textureValue == null)
                return;

            if (textureValue.Type == TextureAssetType.Texture2D)
            {
                if (textureValue.TryGetData(out Texture2D texture2D))
                {
                    Renderer.material.SetProperty(property.Type, property.Name, texture2D);
                }
                else
                {
                    // Material rebaking is only done locally and is not saved in JSON, so we need to restore it using the Unity material.
                    // If we don't store the material data, mobile clients may only see correctly rendered model on iOS version specific to HAK-6895
                    // but not on other versions since, conceptually, the StageMaterialData related to rebaking is not saved.
                    Texture texture = GetBuiltinBakedTexture(property.Name);
                    if (texture != null)
                    {
                        Renderer.material.SetTexture(property.Name, texture);
                    }
                }
            }
            else if(textureValue.Type == TextureAssetType.JigTexture)
            {
                // A JigTexture reference that cannot be resolved is treated as "no texture" and
                // removes whatever texture is set on that property.
                if(property.TryGetJigTexture(out JigTexture jigTexture))
                {
                    ApplyTexture(jigTexture, false, false, false, false);
                }
                else
                {
                    RemoveTexture(property.Name, false, false, false);
                }
            }
            else if(textureValue.Type == TextureAssetType.Video)
            {
                // A missing video leaves a null asset, which SetVideo treats as clearing the
                // video.
                textureValue.TryGetData(out JigVideoAsset video);
                SetVideo(video, false, false);
            }
        }

        private Texture GetBuiltinBakedTexture(string propertyName)
        {
            // The fallback texture comes from the cached asset for the current ID and type, not
            // from the live instance.
            Material originalMat = MaterialType == MaterialTypes.Opaque ? JigSingleton<MaterialManager>.Instance.Materials[CurrentMaterialID] : JigSingleton<MaterialManager>.Instance.FadeMaterials[CurrentMaterialID];
            Texture originalTexture;
            if (originalMat != null && originalMat.TryGetTexture(propertyName, out originalTexture))
                return originalTexture;
            else if (originalMat != null && originalMat.AllowsCustomTextures())
            {
                // An error is only logged for materials that allow custom textures. For other
                // materials a missing texture is returned as null without a log.
                Debug.LogError($"Failed to restore baked texture '{propertyName}' " + 
                    $"for material '{originalMat.name} [{CurrentMaterialID}]' on element '{gameObject.name}'. " + 
                    "The material may render incorrectly.\n");
            }

            return null;
        }

        /// <summary>
        /// R maps to _Glossiness, M to _Metallic and A to _OcclusionStrength. The same values are
        /// written to the material and, when asked, to the stage data.
        /// </summary>
        private void SetRMA(float R, float M, float A, bool updateData)
        {
            Renderer.material.SetRMA(R, M, A);
            if (updateData && CurrentStageData is ElementStageData stageData)
            {
                stageData.Material.SetProperty("_Glossiness", ShaderPropertyType.Float, R);
                stageData.Material.SetProperty("_Metallic", ShaderPropertyType.Float, M);
                stageData.Material.SetProperty("_OcclusionStrength", ShaderPropertyType.Float, A);
            }
        }

        /// <summary>
        /// The stage data is only written when the material color actually changes. The original
        /// alpha is kept by default.
        /// </summary>
        private void SetDefaultMaterialColor(Color defaultColor, bool preserveOriginalAlpha = true, bool updateStepData = true)
        {
            if (MaterialColorShouldReset(Renderer.material.color, defaultColor))
            {
                Color newColor = defaultColor;
                if (preserveOriginalAlpha)
                {
                    newColor = newColor.DuplicateWithAlpha(Renderer.material.color.a);
                }
                Renderer.material.color = newColor;
                if (updateStepData && CurrentStageData is ElementStageData stageData)
                {
                    stageData.Material.SetProperty("_Color", ShaderPropertyType.Color, newColor);
                }
            }
        }

        private bool MaterialColorShouldReset(Color currentColor, Color defaultColor)
        {
            // Only swaps between white and the import default color are treated as a reset,
            // compared within 0.01 per channel including alpha. For example, if the default is
            // requested and the current color is (1,1,1,1), it resets. A white at alpha 0.5 does
            // not match, and a custom color such as (0.8,0.2,0.2,1) is left untouched.
            return (defaultColor == Color.white && currentColor.Equals(JigSingleton<MaterialManager>.Instance.DefaultImportMaterial.color, ignoreAlpha: false, tolerance: 0.01f)) ||
                (defaultColor == JigSingleton<MaterialManager>.Instance.DefaultImportMaterial.color &&
                currentColor.Equals(Color.white, ignoreAlpha: false, tolerance: 0.01f));
        }

        /// <summary>
        /// Callers can pick the material from MaterialManager by ID, copy it from sourceElement, or
        /// with reset reapply the current ID.
        /// </summary>
        public void SetMaterial(int targetMaterialId, RenderedElement sourceElement = null, bool reset = false, bool recursive = true, bool updateStageData = true)
        {
            bool hasSourceElement = sourceElement != null;

            if (reset)
            {
                // Just a shortcut method for SetMaterial(CurrentMaterialID), which can then
                // either retrieve the material from cached JigMaterialData
                // or use the Unity material from MaterialManager.
                targetMaterialId = CurrentMaterialID;
            }

            // Children are always called with recursive false and updateStageData true, whatever
            // this call passed.
            if (recursive || IsInnerParent())
            {
                JigElement[] children = GetOriginalChildren();
                if (children != null && children.Length > 0)
                {
                    foreach (JigElement child in children)
                    {
                        if (child is RenderedElement renderedChild)
                            renderedChild.SetMaterial(targetMaterialId, sourceElement, reset, false, true);
                    }
                }

                //If this is an inner parent, we applied the material to the children, so we don't need to do anything
                if (IsInnerParent())
                    return;
            }

            //Make sure the material Id is valid
            if (targetMaterialId < 0 || targetMaterialId >= JigSingleton<MaterialManager>.Instance.Materials.Count)
            {
                Debug.LogError($"User picked material {targetMaterialId}. Material not found. SETTING TO 20 SIR!");
                targetMaterialId = 20;
            }

            // Choosing the material that is already set is a no-op, unless a source element or
            // reset forces it to be reapplied.
            if (!hasSourceElement && !reset && CurrentMaterialID == targetMaterialId)
                return;

            Material sourceMaterial;
            if (hasSourceElement)
            {
                // If a source element is given, use its material.
                sourceMaterial = sourceElement.Renderer.material;
            }
            else
            {
                // Otherwise, get the material with the target ID from MaterialManager.
                if (MaterialType == MaterialTypes.Opaque)
                {
                    sourceMaterial = JigSingleton<MaterialManager>.Instance.Materials[targetMaterialId];
                }
                else
                {
                    sourceMaterial = JigSingleton<MaterialManager>.Instance.FadeMaterials[targetMaterialId];
                }
            }

            // Before leaving the current material, its keywords and properties are stored under
            // (current stage, current ID). Switching back to that ID in the same stage can then
            // restore them.
            if (!reset && Renderer.material.AllowsCustomTextures())
            {
                // If reset, there is no need to get the current material or color since we will be resetting to the default

                // Save the original properties for the material with the current id and the current color so
                // that we can revert back to them when switching back to this material.
                // Get the key for the stage and material ID
                // Store/overwrite the Jig material properties, armed with the stage + material ID Key, and the material data that includes properties such as the color
                _originalProperties[(JigSingleton<StageManager>.Instance.CurrentStage, CurrentMaterialID)] =
                    new(Renderer.material.shaderKeywords, GetMaterialProperties());
            }

            // A plain material change starts the stage's material data from empty. Reset keeps the
            // stored data.
            if (updateStageData && !reset)
            {
                // This will clear the custom texture property as well as the custom shader property
                CurrentStageData.Material = new StageMaterialData();
            }

            // Copying from another element is fully handled by ReplicateMaterial, including
            // finishing and updating stage data.
            if (hasSourceElement)
            {
                ReplicateMaterial(sourceElement, new Tuple<int, Material>(targetMaterialId, sourceMaterial), recursive: false);
                return;
            }

            // Alpha is read before the material is replaced, so that a faded element stays faded
            // on the new material.
            float originalAlpha = Renderer.material.color.a;

            // Set the current material id and get the asset
            CurrentMaterialID = targetMaterialId;
            Renderer.material = sourceMaterial;

            // Saved properties are only restored for materials that allow custom textures and when
            // not resetting. Every other path keeps only the alpha and clears any video.
            if (Renderer.material.AllowsCustomTextures()
                && !reset
                && _originalProperties.TryGetValue((JigSingleton<StageManager>.Instance.CurrentStage, targetMaterialId), out JigMaterialData materialData))
            {
                ApplyJigMaterialProperties(materialData);
                // Will reset the color and custom texture properties to the stored Jig material data
            }
            else
            {
                // Material doesn't allow custom textures, texture type can never be changed
                Renderer.material.color = Renderer.material.color.DuplicateWithAlpha(originalAlpha);

                //Clear out the video
                SetVideo(null);
            }
            FinishSettingMaterial(updateStageData);
        }
        
        /// <summary>
        /// Texture values are rewritten into references that can be serialized: _MainTex with a
        /// video becomes a Video value, and a known model texture becomes a JigTexture UID. A
        /// texture not found in the model data keeps its Texture2D value.
        /// </summary>
        public List<MaterialProperty> GetMaterialProperties(params ShaderPropertyType[] filter)
        {
            if (IsInnerParent())
                return null;

            List<MaterialProperty> properties = Renderer.material.GetShaderProperties(filter: filter);

            bool allowTextures = Renderer.material.AllowsCustomTextures();

            foreach(MaterialProperty property in properties)
            {
                if(property.Value is TextureValue textureValue)
                {
                    if(HasVideo && property.Name == "_MainTex")
                    {
                        textureValue.Type = TextureAssetType.Video;
                        textureValue.SetData(Video);
                    }
                    else
                    {
                        if (textureValue.TryGetData(out Texture2D texture))
                        {
                            if (DataManager.JigModelData.Texture(texture) is JigTexture jigTexture)
                            {
                                textureValue.Type = TextureAssetType.JigTexture;
                                textureValue.SetData(new TextureValue.JigTextureWrapper() { UID = jigTexture.UID });
                            }
                        }
                        else if (allowTextures)
                        {
                            // No texture is set. Create a texture value with no texture, so that when we reapply it
                            // we know to remove the texture there instead.
                            property.Value = new TextureValue(TextureAssetType.JigTexture);
                        }
                    }
                }
            }

            return properties;
        }

        private void ApplyJigMaterialProperties(JigMaterialData materialData)
        {
            if (materialData == null)
                return;
            // Keywords are assigned before the properties so that the properties land on the
            // restored shader variant.
            materialData.DeleteUnusedTextureProperties();

            Renderer.material.shaderKeywords = materialData.Keywords;
            
            foreach (MaterialProperty materialProperty in materialData.ShaderProperties)
            {
                ApplyMaterialProperty(materialProperty);
            }
        }

        private void FinishSettingMaterial(bool updateStageData = true)
        {
            // A freshly assigned material instance does not carry the action keywords, so the
            // stored flag is applied again.
            ApplyActionShader();
            
            if (updateStageData)
            {
                CurrentStageData?.UpdateMaterialData(this);
            }

            UpdateCurrentMaterialForOldScale();
        }

        public void UseUnlitMaterial()
        {
            SetMaterialAndColor(JigSingleton<MaterialManager>.Instance.UnlitMaterialID, Color.white);
        }

        #region Element overrides

        public List<MaterialPropertyControl> GetPropertyControls()
        {
            if (!Renderer)
                return null;
            List<MaterialPropertyControl> controls = new List<MaterialPropertyControl>();
            List<MaterialProperty> materialProperties = Renderer.material.GetShaderProperties(true);
            foreach (MaterialProperty property in materialProperties)
            {
                controls.Add(MaterialPropertyControl.CreatePropertyControl(property, this));
            }
            return controls;
        }
        
        public JigTexture GetDiffuseTexture()
        {
           return GetTextureOfType("diffuse");
        }
        
        public JigTexture GetNormalTexture()
        {
            return GetTextureOfType("normal");
        }
        
        public JigTexture GetRmaTexture()
        {
            return GetTextureOfType("rma");
        }
        
        public JigTexture GetTextureOfType(string textureType)
        {
            if (string.IsNullOrEmpty(textureType) || CurrentStageData?.Material == null)
                return null;
            
            string textureShaderProp = JigTextureType.JigToShader(textureType);
            if (CurrentStageData.Material.TryGetProperty(textureShaderProp, ShaderPropertyType.Texture, out MaterialProperty prop) &&
                prop.TryGetJigTexture(out JigTexture texture))
            {
                return texture;
            }

            return null;
        }
        
        /// <summary>
        /// This is just a little helper function that is used to copy material data when something is derivative of the source.
        /// If you add new data to the element data, make sure to copy it here, so any derivative actions can work properly.
        /// </summary>
        /// <param name="source">The element to copy the data from.</param>
        protected void CopyMaterialData(JigElement source)
        {
            if (source == this)
            {
                //If the source and target elements are the same, we don't need to copy the data,
                //and in fact would cause crash due to clearing the dictionaries and then copying a null to it.
                return;
            }

            if(CurrentStageData == null)
            {
                Debug.LogError("CurrentStageData is null");
                return;
            }

            // The material data is cloned so that later edits on either element do not affect the
            // other. A source without material data leaves this element with null material data.
            CurrentStageData.Material = source.CurrentStageData?.Material?.Clone();
        }

        private void UpdateTextureData(JigTexture jigTexture, bool recursive = false)
        {
            if (jigTexture == null)
                return;

            if (recursive)
            {
                List<JigElement> children = GetChildren(false, true);
                foreach (JigElement child in children)
                {
                    if (child is RenderedElement renderedChild)
                        renderedChild.UpdateTextureData(jigTexture, false);
                }
            }

            if (CurrentStageData is ElementStageData elementStageData)
            {
                MaterialProperty property = elementStageData.Material.GetProperty(jigTexture.ShaderPropertyName, ShaderPropertyType.Texture);
                // When a different texture occupies the same slot, its data is removed first so
                // that the old texture can be pruned from the model if nothing else uses it.
                if (property?.TryGetJigTexture(out JigTexture existingTexture) == true && existingTexture.UID != jigTexture.UID)
                {
                    RemoveTextureData(jigTexture.ShaderPropertyName);
                }
                property = new MaterialProperty(jigTexture);
                elementStageData.Material.SetProperty(property);
            }

            // Save textures for current model
            if (JigModel != null)
            {
                // UIDs are added only once, both to this model's list and to the list shared by
                // all models.
                if (!JigModel.Textures.Contains(jigTexture.UID))
                    JigModel.Textures.Add(jigTexture.UID);
            }

            // Save all textures for all models
            if (!DataManager.JigModelData.Textures.Any(t => t.UID == jigTexture.UID))
                DataManager.JigModelData.Textures.Add(jigTexture);
        }

        private void RemoveTextureData(string propertyName, bool recursive = false)
        {
            if (recursive)
            {
                List<JigElement> children = GetChildren(false, true);
                foreach (JigElement child in children)
                {
                    if (child is RenderedElement renderedChild)
                        renderedChild.RemoveTextureData(propertyName, false);
                }
            }

            if (IsInnerParent())
                return;

            ElementStageData elementStageData = CurrentStageData;
            if (elementStageData != null && elementStageData.Material.TryGetProperty(propertyName, ShaderPropertyType.Texture, out MaterialProperty property))
            {
                // Update this data so it isn't applied when changing the material
                TextureValue nullTexture = new TextureValue(property.TextureValue.Type);
                // The slot keeps its texture type but holds no data, so a later material change
                // does not reapply the old texture.
                elementStageData.Material.SetProperty(property.Name, property.Type, nullTexture);

                // If texture no longer used by this model, remove from model data so it's not wasting space
                if (property.TryGetJigTexture(out JigTexture jigTexture)
                    && jigTexture.IsUnusedInModel(ModelUID))
                {
                    // A texture is pruned from the model only when no element of that model still
                    // uses it.
                    DataManager.JigModelData.Model(ModelUID).RemoveTextureFromModel(jigTexture, true);
                }
            }
        }

        /// <summary> 
        /// This method returns true if the other JigElement given has the same texture as this. 
        ///  If no type is given, the video clip is also taken into account. If a video clip is set, the textures
        ///  must be the same in addition to the video clips in order to return true.
        /// </summary>
        /// <returns> Returns true if the passed element has the same texture and video clip assigned if given. </returns>
        public bool HasSameTextureAs(JigElement target, string jigTextureType)
        {
            if(target == null)
            {
                return false;
            }
            
            string textureShaderProp = JigTextureType.JigToShader(jigTextureType);

            JigTexture jigTexture = CurrentStageData?.Material?.GetProperty(textureShaderProp, ShaderPropertyType.Texture)?.TryGetJigTexture(out JigTexture texture) == true 
                ? texture
                : null;

            JigTexture targetTexture = target.CurrentStageData?.Material?.GetProperty(textureShaderProp, ShaderPropertyType.Texture)?.TryGetJigTexture(out JigTexture targetTexture2) == true
                ? targetTexture2
                : null;

            // Two elements without any texture count as the same, since both UIDs are null.
            bool hasSameTexture = jigTexture?.UID == targetTexture?.UID;
            bool hasSameClip = Video?.VideoUID == target.Video?.VideoUID;

            //Check if general case, which includes video, or a specific case
            return (string.IsNullOrEmpty(jigTextureType) || jigTextureType == "diffuse") ? hasSameTexture && hasSameClip : hasSameTexture;
        }
        
        /// <summary>
        /// The triangle count is the total index count across submeshes divided by 3. For example,
        /// submeshes with 36 and 24 indices give 20 triangles. This assumes triangle topology.
        /// </summary>
        private void CalculateTriangleCount()
        {
            // Get the mesh from the MeshFilter component
            Mesh mesh = MeshFilter?.sharedMesh;

            if (mesh == null)
            {
                // Without a mesh the count stays -1, so MeshTriangleCount tries again on its next
                // access.
                _triangleCount = -1;
                return;
            }

            //Get the number of triangles via the index count of each submesh
            int totalIndices = 0;
            for (int i = 0; i < mesh.subMeshCount; i++)
            {
                totalIndices += (int)mesh.GetIndexCount(i);
            }
        
            _triangleCount = totalIndices / 3; // three indices per triangle
        }

        #endregion

        #region Events
        /// <summary>
        /// Listeners are removed again in OnDisable, so disabled elements do not react to stage or
        /// placement events.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            EventManager.StartListening(Events.StageChanged, OnStageChanged);
            EventManager.StartListening(Events.JigPlaced, OnJigPlaced);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            EventManager.StopListening(Events.StageChanged, OnStageChanged);
            EventManager.StopListening(Events.JigPlaced, OnJigPlaced);
        }

        private void OnStageChanged(object arg0, object arg1)
        {
            // Stage changes start playback only in AR. Placement always tries to start it.
            if (!JigSingleton<GameManager>.Instance.IsAR)
            {
                return;
            }

            PlayVideo();
        }

        private void OnJigPlaced(object arg0, object arg1)
        {
            PlayVideo();
        }
        #endregion
    }
}
