using QuanoRen.UI;
namespace QuanoRen
{
    /// <summary>
    /// Controller for sound speaker icon
    /// </summary>
    public class SoundToggleController : JigToggleButton
    {
        public override void Awake()
        {
            base.Awake();
        }

        private void Start()
        {
        }

        // Update is called once per frame
        private void Update()
        {
        }

        public override void OnButtonClicked()
        {
            JigSingleton<SoundManager>.Instance.ToggleSound(!IsOn);
            base.OnButtonClicked();
        }
    }
}
