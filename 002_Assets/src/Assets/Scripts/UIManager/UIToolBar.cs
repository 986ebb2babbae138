using UnityEngine;

namespace DordaTra
{
    /// <summary>
    /// The main toolbar: one command per tool.
    /// </summary>
    public class UIToolBar : MonoBehaviour
    {
        public UIToolBarCommand LCCEnableCommand;
        public UIToolBarCommand PointCloudEnableCommand;
        public UIToolBarCommand CameraResetCommand;
        public UIToolBarCommand FilterCommand;
        public UIToolBarCommand MeasureCommand;
        public UIToolBarCommand ModelingToolsToggleCommand;
    }
}
