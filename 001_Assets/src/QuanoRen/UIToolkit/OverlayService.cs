using System.Linq;
using UnityEngine.UIElements;

namespace QuanoRen.UIToolkit
{
    /// <summary>
    /// Watches the popup layer: while a modal panel is shown there, the panels of the lower layers
    /// are covered (<see cref="JigPanel.IsCovered"/>), and uncovered once it has gone.
    /// </summary>
    public class OverlayService
    {
        private readonly UILayerService _layers;
        private bool _covered;

        public OverlayService(UILayerService layers)
        {
            _layers = layers;
            _layers.GetLayer(UILayer.Popups).schedule.Execute(Refresh).Every(0);
        }

        private void Refresh()
        {
            bool covered = _layers.GetLayer(UILayer.Popups).Children()
                .Any(child => child is JigPanel { IsShown: true, IsModal: true });
            if (covered == _covered)
            {
                return;
            }

            _covered = covered;
            foreach (JigPanel panel in _layers.GetLayer(UILayer.Base).Children()
                         .Concat(_layers.GetLayer(UILayer.Panels).Children()).OfType<JigPanel>())
            {
                panel.SetCovered(this, covered);
            }
        }
    }
}
