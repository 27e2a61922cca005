/*
 * Activates a splash overlay and can fade its background and text in first, then holds it for
 * three seconds, fades both out and deactivates it.
 */
using DG.Tweening;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace QuanoRen
{
    public class DemoSplashController : MonoBehaviour
    {
        public Image Background;
        public Text Text;
        public void Show(bool fadeIn = false)
        {
            gameObject.SetActive(true);
            if (fadeIn)
            {
                Background.DOFade(1f, 0.3f);
                // The three-second hold is counted from the end of the text fade-in.
                Text.DOFade(1f, 0.3f).OnComplete(() => StartCoroutine(FadeOut()));
            }
            else
            {
                StartCoroutine(FadeOut());
            }
        }

        IEnumerator FadeOut()
        {
            yield return new WaitForSeconds(3);
            Background.DOFade(0f, 1f);
            // The object is deactivated when the text fade finishes, and the background fade runs
            // alongside it for the same second.
            Text.DOFade(0f, 1f).OnComplete(() => gameObject.SetActive(false));
        }
    }
}
