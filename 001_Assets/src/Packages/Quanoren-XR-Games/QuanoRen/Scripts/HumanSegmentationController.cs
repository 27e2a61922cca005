/*
 * Composites the AR camera image with human segmentation by feeding the human body manager's
 * stencil and depth textures into a post-process material. Start enables depth rendering, creates
 * a screen-sized capture target and sets the material's depth scale, orientation and aspect ratio.
 * Update refreshes the textures and depth scale each frame. LateUpdate blits the AR background
 * material into the capture texture, and OnRenderImage applies the material to the camera's
 * output. Setup and the per-frame steps return early when segmentation is unsupported.
 */
using UnityEngine;

using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

using System.Text;
using QuanoRen.UI;

namespace QuanoRen
{
	[RequireComponent(typeof(Camera))]
	public class HumanSegmentationController : MonoBehaviour
	{
		[SerializeField]
		ARHumanBodyManager _humanBodyManager;

		[SerializeField]
		public Material _material;

		[SerializeField]
		ARCameraBackground _arCameraBackground;

		/// <summary>
		/// Start and Update pick one of the two depth scales based on AnyIpad and push it to the
		/// material.
		/// </summary>
		[SerializeField]
		float _depthScaleIPad;
		
		[SerializeField]
		float _depthScaleIPhone;

		[Header("Debug Settings")]
		[SerializeField]
		bool _showDebug;

		[SerializeField]
		GameObject _debugPanel;
		
		[SerializeField]
		RawImage _rawImage;
		
		[SerializeField]
		RawImage _rawImage2;
		[SerializeField]
		Text _imageInfo;

		Texture2D humanStencil;
		Texture2D humanDepth;
		RenderTexture _captureTexture;

		void Start()
		{
			if (!ARManager.SupportsSegmentation())
			{
				return;
			}

			_debugPanel.SetActive(_showDebug);

			var camera = GetComponent<Camera>();
			camera.depthTextureMode |= DepthTextureMode.Depth;

			// Sized to the screen once at Start with no depth buffer; it is not resized
			// afterwards.
			_captureTexture = new RenderTexture(Screen.width, Screen.height, 0);
		
			_material.SetFloat("_DepthScale", GameManager.Instance.AnyIpad() ? _depthScaleIPad : _depthScaleIPhone);
			
			SetForOrientation();
			
			// Screen aspect relative to 4:3. A 2048x1536 screen gives 1.0, and a 2532x1170 screen
			// gives 2.164 / 1.333, about 1.62.
			float ratio = ((float)Screen.width / (float)Screen.height) / (4f/3f);
			_material.SetFloat("_Ratio", ratio);
			
			
		}

		void OnEnable()
		{
			_debugPanel.SetActive(_showDebug);

			// The depth flag is added only when no mode is set. OnDisable resets the main camera
			// to None, which clears every flag.
			if(GameManager.Instance.MainCamera.depthTextureMode == DepthTextureMode.None)
			{
				GameManager.Instance.MainCamera.depthTextureMode |= DepthTextureMode.Depth;
			}
		}

		void OnDisable()
		{
			if (_debugPanel != null)
			{
				_debugPanel.SetActive(false);
			}
			
			GameManager.Instance.MainCamera.depthTextureMode = DepthTextureMode.None;
		}

		private void SetForOrientation()
		{
			// Landscape left sends -1 and landscape right sends 1; any other orientation leaves
			// the previous value in the material.
			if(UIController.ShouldBeLandscapeLeft())
			{
				_material.SetInt("_Orientation", -1);
			}
			else if(UIController.ShouldBeLandscapeRight())
			{
				_material.SetInt("_Orientation", 1);
			}
		}

		void LogTextureInfo(StringBuilder stringBuilder, string textureName, Texture2D texture)
		{
			stringBuilder.AppendFormat("texture : {0}\n", textureName);
			if (texture == null)
			{
				stringBuilder.AppendFormat("   <null>\n");
			}
			else
			{
				stringBuilder.AppendFormat("   depth scale : {0}\n", _material.GetFloat("_DepthScale"));
			}
		}
		
		/// <summary>
		/// Stores the value for the current device class; the next Update pushes it to the
		/// material.
		/// </summary>
		public void UpdateDepthSlider(float value)
		{
			if (GameManager.Instance.AnyIpad())
			{
				_depthScaleIPad = value;
			}
			else
			{
				_depthScaleIPhone = value;
			}
		}

		void Update()
		{
			if (!ARManager.SupportsSegmentation())
			{
				if (_showDebug && _imageInfo != null)
				{
					_imageInfo.text = "Human Segmentation not supported.";
				}
				return;
			}

			SetForOrientation();

			_material.SetFloat("_DepthScale", GameManager.Instance.AnyIpad() ? _depthScaleIPad : _depthScaleIPhone);
			
			humanStencil = _humanBodyManager.humanStencilTexture;
			humanDepth = _humanBodyManager.humanDepthTexture;

			if (_showDebug)
			{
				var stringBuilder = new StringBuilder();
				_rawImage.texture = humanDepth;
				_rawImage2.texture = humanStencil;
				LogTextureInfo(stringBuilder, "stencil", humanStencil);
				LogTextureInfo(stringBuilder, "depth", humanDepth);
				if (_imageInfo != null)
				{
					_imageInfo.text = stringBuilder.ToString();
				}
			}

			_material.SetTexture("_StencilTex", humanStencil);
			_material.SetTexture("_DepthTex", humanDepth);
			_material.SetTexture("_BackgroundTex", _captureTexture);
		}

		void LateUpdate()
		{
			if (!ARManager.SupportsSegmentation())
			{
				return;
			}

			// Without a background material the capture texture keeps its last contents.
			if (_arCameraBackground.material != null)
			{
				// So we get a pass with ZWrite on for the Stencil writer
				Graphics.Blit(null, _captureTexture, _arCameraBackground.material);
			}

		}

		void OnRenderImage(RenderTexture src, RenderTexture dest)
		{
			if (!ARManager.SupportsSegmentation())
			{
				return;
			}
			
			Graphics.Blit(src, dest, _material);
		}
	}	
}
