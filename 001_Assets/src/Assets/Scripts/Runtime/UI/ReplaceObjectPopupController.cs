/*
 * Prompts the user to replace the Jig's model. Showing the prompt logs an analytics event. Each
 * choice hides the popup, opens either the tenant model library or CAD import, and logs which
 * choice was made. The result passed to the completion callbacks is ignored.
 */
using QuanoRen.Analytics;
using QuanoRen.Core.UI;
using UnityEngine;

namespace QuanoRen.UI
{
    public class ReplaceObjectPopupController : PopupBase
    {
        public override void Show()
        {
            JigAnalytics.LogReplaceJigCADPromptShown();
            base.Show();
        }

        public void OnHideButtonClicked()
        {
            Hide();
        }

        public void OnLibraryButtonClicked()
        {
            Hide();
            // The popup is already hidden by this point, and the empty callback takes no action on
            // the library's result.
            JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController.OpenModelLibrary(ModelStorePanelController.LibraryTypes.TenantLibrary, success =>
            {
                
            });
            JigAnalytics.LogReplaceJigCADPromptClicked("StoreModels");
        }

        public void OnImportCADButtonClicked()
        {
            Hide();
            JigSingleton<UIController>.Instance.MainCanvasController.ModelStorePanelController.StartCADImport(success =>
            {

            });
            JigAnalytics.LogReplaceJigCADPromptClicked("OwnModels");
		    }
    }
}
