using System;
using System.Collections;
using System.Collections.Generic;
using CRMPluginUtils;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

namespace DalvaLia
{
    /// <summary>
    /// The add-in that Outlook loads. It wraps every explorer in an OutlookExplorer, passes their
    /// invalidations on to the ribbon, and hands Office the ContactContextMenuRibbon.
    /// </summary>
    public class ThisAddIn : Microsoft.Office.Tools.Outlook.OutlookAddInBase
    {
        private List<OutlookExplorer> explorers = new List<OutlookExplorer>();
        private ContactContextMenuRibbon ribbon;
        /// <summary>
        /// Held for the add-in's life: the NewExplorer subscription lasts only as long as this
        /// wrapper is referenced.
        /// </summary>
        private Explorers applicationExplorers;

        /// <summary>
        /// Set by ContactContextMenuRibbon.Ribbon_Load. Invalidations that arrive before it is set
        /// are dropped.
        /// </summary>
        public IRibbonUI RibbonUI { get; set; }

        public ThisAddIn()
        {
            Globals.ThisAddIn = this;
            this.Startup += ThisAddIn_Startup;
        }

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            this.applicationExplorers = this.Application.Explorers;
            foreach (Explorer explorer in this.applicationExplorers)
            {
                addExplorer(explorer);
            }
            this.applicationExplorers.NewExplorer += addExplorer;
        }

        private void addExplorer(Explorer explorer)
        {
            OutlookExplorer outlookExplorer = new OutlookExplorer(explorer);
            outlookExplorer.InvalidateControl += outlookExplorer_InvalidateControl;
            outlookExplorer.Close += outlookExplorer_Close;
            this.explorers.Add(outlookExplorer);
        }

        private void outlookExplorer_InvalidateControl(object sender, OutlookExplorer.InvalidateEventArgs e)
        {
            if (this.RibbonUI != null)
            {
                this.RibbonUI.InvalidateControl(e.ControlID);
            }
        }

        private void outlookExplorer_Close(object sender, EventArgs e)
        {
            this.explorers.Remove(sender as OutlookExplorer);
        }

        protected override IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            this.ribbon = new ContactContextMenuRibbon();
            return this.ribbon;
        }

        /// <summary>
        /// Adds a command-bar entry showing the label and the number, whose click calls that
        /// number. An empty number adds nothing. Returns the count of entries added.
        /// </summary>
        internal static int AddClickToDialToInspector(ArrayList arrayList, CommandBar commandBar, string label, string number, System.Drawing.Image picture, System.Drawing.Image mask)
        {
            if (string.IsNullOrEmpty(number))
            {
                return 0;
            }

            CommandBarButton button = commandBar.Controls.Add(MsoControlType.msoControlButton, System.Type.Missing, number, System.Type.Missing, true) as CommandBarButton;
            arrayList.Add(button);
            button.Caption = label + ": " + number;
            button.Click += clickToDialButton_Click;
            button.Picture = ConvertImage.Convert(picture);
            button.Mask = ConvertImage.Convert(mask);
            return 1;
        }

        /// <summary>
        /// Adds the disabled entry that stands in the menu when the contact has no number.
        /// </summary>
        internal static void AddNoClickToDialToInspector(ArrayList arrayList, CommandBar commandBar)
        {
            CommandBarControl control = commandBar.Controls.Add(MsoControlType.msoControlButton, System.Type.Missing, System.Type.Missing, System.Type.Missing, true);
            arrayList.Add(control);
            control.Caption = LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.NoNumbers");
            control.Enabled = false;
        }

        private static void clickToDialButton_Click(CommandBarButton button)
        {
            Globals.ThisAddIn.ribbon.RequestOutboundCall(button.Parameter);
        }
    }

    internal sealed class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
