using Microsoft.Office.Core;

namespace PWOfficeAddInImpl
{
    /// <summary>
    /// The values count down from 0 for fatal to -5 for trace, so a lower value means a less severe
    /// message.
    /// </summary>
    public enum LOGGER_SEVERITY
    {
        LOG_FATAL = 0,
        LOG_ERROR = -1,
        LOG_WARNING = -2,
        LOG_INFO = -3,
        LOG_DEBUG = -4,
        LOG_TRACE = -5
    }
}

namespace PWOfficeAddIn
{
    /// <summary>
    /// Expected implementation of a Custom RibbonUI associated to an Office application.
    /// </summary>
    public interface CustomEventsProcessorInt
    {
        /// <summary>
        /// Initialize the application Ribbon context.
        /// </summary>
        void Initialize(object officeApplication, object parentEventsProc);

        /// <summary>
        /// Associates the current IRibbonUI.
        /// </summary>
        void SetRibbonUI(object ribbonUICtl);

        /// <summary>
        /// Invalidates all custom ribbon controls.
        /// </summary>
        void InvalidateRibbonCtls();

        /// <summary>
        /// Gets the custom ribbon UI with resettement of custom controls.
        /// </summary>
        string GetCustomRibbonUI(string ribbonID, string inRibbonXml);

        /// <summary>
        /// Set the constructed UI resources by the specified culture code.
        /// </summary>
        void SetResourceCulture(string cultureCode);

        /// <summary>
        /// Indicates if the specified custom control should be enabled.
        /// </summary>
        bool GetRibbonButtonEnabled(Microsoft.Office.Core.IRibbonControl control);

        /// <summary>
        /// Raised when a user clicks a custom control in the ribbon user interface.
        /// </summary>
        void OnRibbonButtonClick(Microsoft.Office.Core.IRibbonControl control);

        /// <summary>
        /// Raised when a user changes the text or selection in a custom drop-down list control.
        /// </summary>
        void OnRibbonDropDownChange(Microsoft.Office.Core.IRibbonControl control, string text, int index);

        /// <summary>
        /// Gets the text displayed for each item of the specified drop-down list control.
        /// </summary>
        string GetRibbonComboItemText(Microsoft.Office.Core.IRibbonControl control, int index);

        /// <summary>
        /// Gets the number of items that appear in the specified drop-down list control.
        /// </summary>
        int GetRibbonComboCount(Microsoft.Office.Core.IRibbonControl control);

        /// <summary>
        /// Gets the currently selected item's index in the specified drop-down list control.
        /// </summary>
        /// <returns>
        /// The zero-based index of the selected item.If no item is selected, the index
        /// is -1.
        /// </returns>
        int GetRibbonComboSelItem(Microsoft.Office.Core.IRibbonControl control);

        /// <summary>
        /// Gets the supertip string of the specified ribbon control.
        /// </summary>
        string GetRibbonCtlSupertipText(Microsoft.Office.Core.IRibbonControl control);

        #region AppDocumentEventsProcessor Members

        /// <summary>
        /// Called after a document was opened.
        /// </summary>
        void OnDocumentOpened();

        /// <summary>
        /// Called after a document was saved.
        /// </summary>
        void OnDocumentSaved();

        /// <summary>
        /// Called after a document was saved to a new location.
        /// </summary>
        void OnDocumentSavedAs();

        #endregion
    }
}
