using UnityEngine;

namespace QuanoRen.Core
{
	// The visual-state holder for one dot or face marker, driven through the ShowXMarker / Place / Reset methods below.
	internal class VisualMarker
	{
		/// <summary>The single marker GameObject currently shown (cross or point); null when idle.</summary>
		public GameObject MarkerGO;

		private GameObject _crossMarkerGO;       // pooled face marker
		private Renderer   _crossMarkerRenderer;
		private GameObject _pointMarkerGO;       // pooled point marker
		private Renderer   _pointMarkerRenderer;

		public Vector3  Normal;                   // face normal of the shown cross marker
		public bool     IsValid     { get; private set; } // a marker location is active (shown but maybe not placed)
		public bool     IsValidAndPlaced  => IsValid && IsPlaced;   // shown AND placed
		public bool     IsValidAndHovered => IsValid && IsHovering; // shown AND highlighted
		public bool     IsPlaced    { get; private set; } // committed by the user (clicked to place)
		public bool     IsHovering  { get; private set; } // currently highlighted under the pointer

		private Transform _snapController;
		private System.Action _onPlaced; // fires whenever this marker is placed

		public void Init(GameObject vertexMarkerPrefab, GameObject faceMarkerPrefab, Transform snapController, System.Action onPlaced)
		{
			// Both markers are created once and parked under the snap controller with renderers
			// off. Later shows only move and re-enable them.
			_crossMarkerGO = Object.Instantiate(faceMarkerPrefab, Vector3.zero, Quaternion.identity, snapController.transform);
			_pointMarkerGO = Object.Instantiate(vertexMarkerPrefab, Vector3.zero, Quaternion.identity, snapController.transform);

			if (_crossMarkerGO.TryGetComponent(out Renderer faceRenderer))
			{
				_crossMarkerRenderer = faceRenderer;
				_crossMarkerRenderer.enabled = false;
			}
			if (_pointMarkerGO.TryGetComponent(out Renderer pointRenderer))
			{
				_pointMarkerRenderer = pointRenderer;
				_pointMarkerRenderer.enabled = false;
			}

			_onPlaced       = onPlaced;
			_snapController = snapController;
		}

		// Hide whichever marker got placed and return the object to its pooled state.
		public void Reset()
		{
			// SetTransform moved the marker under a hover target. Returning both to the snap
			// controller keeps the pooled objects from being destroyed along with that target.
			_crossMarkerGO.transform.SetParent(_snapController);
			_pointMarkerGO.transform.SetParent(_snapController);

			MarkerGO = null;
			// Both renderers are hidden, since the caller need not know which marker was shown.
			_crossMarkerRenderer.enabled = false;
			_pointMarkerRenderer.enabled = false;

			IsPlaced   = false;
			IsValid    = false;
			IsHovering = false;

			Normal = Vector3.zero;
		}

		public void ShowPointerMarker(Transform parent, Vector3 closestVertex)
		{
			_pointMarkerRenderer.enabled = true;

			IsValid    = true;
			IsHovering = true;
			IsPlaced   = false;

			// A point marker has no orientation, so it gets an identity rotation and Normal keeps
			// its previous value.
			SetTransform(parent, closestVertex, Quaternion.identity, _pointMarkerGO);
		}

		public void ShowCrossMarker(Transform parent, Vector3 normal, Vector3 faceNormal)
		{
			_crossMarkerRenderer.enabled = true;

			IsValid    = true;
			IsHovering = true;
			IsPlaced   = false;

			Normal = normal;

			// The marker's forward axis points along the normal.
			SetTransform(parent, faceNormal, Quaternion.LookRotation(normal), _crossMarkerGO);
		}

		public void Place()
		{
			IsPlaced = true;
			// Place does not check IsValid, and the callback fires on every call, including
			// repeats.
			_onPlaced?.Invoke();
		}

		public void SetHover(bool isOn) => IsHovering = isOn;

		private void SetTransform(Transform parent, Vector3 position, Quaternion rotation, GameObject markerGO)
		{
			MarkerGO = markerGO;
			MarkerGO.transform.SetPositionAndRotation(position, rotation);
			// Passing true keeps the world pose set just above, so the new parent does not shift
			// the marker.
			MarkerGO.transform.SetParent(parent, true);
		}

		public void SetMarkerScale(Camera camera, float relativeSize)
		{
			// Screen-relative size: scale with the camera distance, divided by the marker parent's
			// lossy scale so the world size stays constant.
			float distanceFromCamera = Vector3.Distance(camera.transform.position, MarkerGO.transform.position);
			// Example: at distance 10 with relativeSize 0.02, scale is 0.2. Under a parent with
			// lossyScale 2 the local scale becomes 0.1, so the world size stays 0.2. MarkerGO must
			// already be set by a Show call.
			float scale = distanceFromCamera * relativeSize;
			Vector3 parentScale = MarkerGO.transform.parent ? MarkerGO.transform.parent.lossyScale : Vector3.one;

			MarkerGO.transform.localScale = new Vector3(
				scale / parentScale.x,
				scale / parentScale.y,
				scale / parentScale.z);
		}
	}
}
