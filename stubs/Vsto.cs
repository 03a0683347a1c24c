// Stand-in for the VSTO runtime (Microsoft.Office.Tools.Outlook), which can't run here: the add-in
// base class, and Load, the runtime's side when Outlook loads an add-in.
using System;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools.Outlook
{
    public class OutlookAddInBase
    {
        public event EventHandler Startup;

        public Microsoft.Office.Interop.Outlook.Application Application { get; private set; }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }

        /// <summary>Loads the add-in into Outlook and returns the ribbon object that Office is handed.</summary>
        public IRibbonExtensibility Load(Microsoft.Office.Interop.Outlook.Application application)
        {
            Application = application;
            Startup?.Invoke(this, EventArgs.Empty);
            return CreateRibbonExtensibilityObject();
        }
    }
}
