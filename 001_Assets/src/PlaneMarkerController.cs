using DG.Tweening;
using QuanoRen;
using UnityEngine;
using UnityEngine.Events;

public class PlaneMarkerController: MonoBehaviour
{
    public AudioSource AudioSource;
    public Color ActiveColour;
    public Color InactiveColour;
    public GameObject PlaneMarkerOutline;
    public GameObject PlaneMarkerPulse;

    public bool IsOn = false;
    
    private Transform _cameraTransform;

    void Awake()
    {
        _cameraTransform = Camera.main.transform;
    }
    
    public void SetMarkerOn(bool markerVisible = true)
    {
        PlaneMarkerPulse.SetActive(true);
        AudioSource.Play();
        PlaneMarkerOutline.GetComponent<Renderer>().material.color = ActiveColour;
        JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ARPlacementText.GetComponentInChildren<TMPro.TMP_Text>(true).text = JigSingleton<ARManager>.Instance.TapToPlaceString;
        IsOn = true;
    }
    
    public void SetMarkerOff()
    {
        PlaneMarkerPulse.SetActive(false);
        PlaneMarkerOutline.GetComponent<Renderer>().material.color = InactiveColour;
        if (JigSingleton<QuanoRen.UI.UIController>.Instance != null)
        {
            JigSingleton<QuanoRen.UI.UIController>.Instance.MainCanvasController.ARPlacementText.GetComponentInChildren<TMPro.TMP_Text>(true).text = JigSingleton<ARManager>.Instance.FindSurfaceString;
        }
        IsOn = false;
    }

    public void MoveToOffPosition()
    {
        transform.DOMove(_cameraTransform.position + _cameraTransform.forward * 2f, 0.3f);
        var cameraRotation = _cameraTransform.rotation.eulerAngles;
        var offRotation = new Vector3(cameraRotation.x - 89, cameraRotation.y, 0);
        transform.DORotate(offRotation, 0.3f);
    }

    private void OnDisable()
    {
        SetMarkerOff();
    }
}
