using UnityEngine;

namespace QuanoRen.UI
{
    /// <summary>
    /// The tutorial's canvas: runs the first-time tutorial and remembers that it was seen.
    /// </summary>
    public class TutoCanvasController : MonoBehaviour
    {
        private const string TUTORIAL_SEEN_KEY = "tutorialSeen";

        public bool IsTutorial { get; private set; }

        public bool HasSeenTutorial => PlayerPrefs.GetInt(TUTORIAL_SEEN_KEY, 0) > 0;

        public void BeginTutorial()
        {
            IsTutorial = true;
            gameObject.SetActive(true);
        }

        public void OnSkipTutorialButtonClicked()
        {
            EndTutorial();
        }

        public void MarkTutorialAsSeen()
        {
            PlayerPrefs.SetInt(TUTORIAL_SEEN_KEY, 1);
            PlayerPrefs.Save();
        }

        private void EndTutorial()
        {
            IsTutorial = false;
            MarkTutorialAsSeen();
            gameObject.SetActive(false);
        }
    }
}
