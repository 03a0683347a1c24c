/*
 * Wraps one Outlook explorer window and keeps the add-in's menus in step with it. A selection
 * change raises InvalidateControl once for each of the add-in's ribbon ids and leaves the refresh
 * to the subscriber. On each command bar update with exactly one contact selected,
 * OutlookMenuHelper rebuilds the click-to-dial popup in the right-click menu and in the Actions
 * menu, and the COM objects it touched are kept in two lists. Closing the window unhooks the
 * handlers, releases both lists and raises Close.
 */
using System;
using CRMPluginUtils;
using Microsoft.Office.Core;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using System.Collections;
using DalvaLia.Properties;

namespace DalvaLia
{
    internal class OutlookExplorer
    {
        /// <summary>
        /// Raised after the window's handlers are removed and its tracked COM objects released.
        /// </summary>
        public event EventHandler Close;
        /// <summary>
        /// Carries one ribbon control id per event; a single selection change raises it many times
        /// in a row.
        /// </summary>
        public event EventHandler<InvalidateEventArgs> InvalidateControl;

        public class InvalidateEventArgs : EventArgs
        {
            private string controlID;

            public InvalidateEventArgs(string controlID)
            {
                this.controlID = controlID;
            }

            public string ControlID
            {
                get { return this.controlID; }
            }
        }

        internal Microsoft.Office.Interop.Outlook.Explorer Window
        {
            get { return explorer; }
        }

        private Microsoft.Office.Interop.Outlook._Explorer _explorer;
        private Microsoft.Office.Interop.Outlook.Explorer explorer;
        private CommandBars explorerCommandBars;
        /// <summary>
        /// Set by explorer_Close so an update arriving after the window closed is ignored.
        /// </summary>
        private bool isClosed = false;        
        /// <summary>
        /// Guards commandBars_OnUpdate against re-entry while it is changing menus; always reset in
        /// a finally block.
        /// </summary>
        private bool isUpdatingCommandBar;
        /// <summary>
        /// COM objects of the Actions menu build plus the menu bar, all released when the window
        /// closes.
        /// </summary>
        private System.Collections.ArrayList activeActionsMenuItemList;        
        /// <summary>
        /// COM objects of the right-click menu build, released when the window closes.
        /// </summary>
        private System.Collections.ArrayList activeRightClickMenuItemList;

        /// <summary>
        /// The CommandBars object is kept in a field so the same reference is used to subscribe to
        /// OnUpdate and later to unsubscribe.
        /// </summary>
        public OutlookExplorer(Microsoft.Office.Interop.Outlook.Explorer explorer)
        {
            this.explorer = explorer;
            this._explorer = explorer;
            this.explorerCommandBars = explorer.CommandBars;
            this.activeActionsMenuItemList = new ArrayList();
            this.activeRightClickMenuItemList = new ArrayList();
            this.explorer.SelectionChange += explorer_SelectionChange;
            this.explorer.Close += explorer_Close;
            this.explorerCommandBars.OnUpdate += commandBars_OnUpdate;
        }

        /// <summary>
        /// Stops listening, releases the menus' COM objects and tells the owner, which drops this
        /// wrapper.
        /// </summary>
        private void explorer_Close()
        {
            this.isClosed = true;
            this.explorer.SelectionChange -= explorer_SelectionChange;
            this.explorer.Close -= explorer_Close;
            this.explorerCommandBars.OnUpdate -= commandBars_OnUpdate;
            this.clearList(this.activeActionsMenuItemList);
            this.clearList(this.activeRightClickMenuItemList);

            if (this.Close != null)
            {
                this.Close(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Releases each COM object until its count reaches zero, ignoring errors from wrappers
        /// that cannot be released, then empties the list. Entries that are not COM objects are
        /// only dropped.
        /// </summary>
        private void clearList(System.Collections.ArrayList arrayList)
        {
            foreach(object obj in arrayList)
            {
                if(Marshal.IsComObject(obj))
                {
                    try
                    {
                        while(Marshal.ReleaseComObject(obj) > 0);
                    }
                    catch(System.Exception)
                    {
                    }
                }
            }
            arrayList.Clear();
        }

        /// <summary>
        /// Raises the tab, group and menu ids, and each button id twice: with the Tab prefix for
        /// the ribbon tab and without it for the menu. Both forms end with the suffix
        /// getTelephoneNumber matches.
        /// </summary>
        private void explorer_SelectionChange()
        {
            this.raiseInvalidateControl("Tab3CX");
            this.raiseInvalidateControl("CallVia3CXGroup");
            this.raiseInvalidateControl("TabCallBusinessVia3CXButton");
            this.raiseInvalidateControl("TabCallHomeVia3CXButton");
            this.raiseInvalidateControl("TabCallMobileVia3CXButton");
            this.raiseInvalidateControl("TabCallOtherVia3CXButton");
            this.raiseInvalidateControl("TabCallAssistantVia3CXButton");
            this.raiseInvalidateControl("TabCallBusiness2Via3CXButton");
            this.raiseInvalidateControl("TabCallBusinessFaxVia3CXButton");
            this.raiseInvalidateControl("TabCallCallbackVia3CXButton");
            this.raiseInvalidateControl("TabCallCarVia3CXButton");
            this.raiseInvalidateControl("TabCallHome2Via3CXButton");
            this.raiseInvalidateControl("TabCallHomeFaxVia3CXButton");
            this.raiseInvalidateControl("TabCallIsdnVia3CXButton");
            this.raiseInvalidateControl("TabCallOtherFaxVia3CXButton");
            this.raiseInvalidateControl("TabCallPagerVia3CXButton");
            this.raiseInvalidateControl("TabCallPrimaryVia3CXButton");
            this.raiseInvalidateControl("TabCallTelexVia3CXButton");
            this.raiseInvalidateControl("CallVia3CXMenu");
            this.raiseInvalidateControl("CallBusinessVia3CXButton");
            this.raiseInvalidateControl("CallHomeVia3CXButton");
            this.raiseInvalidateControl("CallMobileVia3CXButton");
            this.raiseInvalidateControl("CallOtherVia3CXButton");
            this.raiseInvalidateControl("CallAssistantVia3CXButton");
            this.raiseInvalidateControl("CallBusiness2Via3CXButton");
            this.raiseInvalidateControl("CallBusinessFaxVia3CXButton");
            this.raiseInvalidateControl("CallCallbackVia3CXButton");
            this.raiseInvalidateControl("CallCarVia3CXButton");
            this.raiseInvalidateControl("CallHome2Via3CXButton");
            this.raiseInvalidateControl("CallHomeFaxVia3CXButton");
            this.raiseInvalidateControl("CallIsdnVia3CXButton");
            this.raiseInvalidateControl("CallOtherFaxVia3CXButton");
            this.raiseInvalidateControl("CallPagerVia3CXButton");
            this.raiseInvalidateControl("CallPrimaryVia3CXButton");
            this.raiseInvalidateControl("CallTelexVia3CXButton");
        }

        private void raiseInvalidateControl(string controlID)
        {
            // With no subscriber nothing is raised, so selection changes then leave the ribbon as
            // it was.
            if (this.InvalidateControl != null)
            {
                this.InvalidateControl(this, new InvalidateEventArgs(controlID));
            }
        }

        /// <summary>
        /// Returns at once while already running or after close. Otherwise it acts only when
        /// exactly one item is selected and that item is a contact.
        /// </summary>
        private void commandBars_OnUpdate()
        {
            try
            {
                if (!isUpdatingCommandBar)
                {
                    if (!isClosed)
                    {
                        // Check if the selection has exactly one selected item
                        Selection selection = explorer.Selection;

                        if (selection != null && selection.Count == 1)
                        {
                            object selectionItem = selection[1];
                            if (selectionItem is ContactItem)
                            {
                                try
                                {
                                    // Set before any menu is changed, so a nested update raised
                                    // during the changes returns at once.
                                    isUpdatingCommandBar = true;

                                    ContactItem contactItem = selectionItem as ContactItem;

                                    // Find the right click explorer context menu control and add a Click&Dial control if not present in this context
                                    CommandBar contextMenu = null;

                                    // Lookup by name throws when the bar is absent; the catch then
                                    // searches by numeric id instead.
                                    try
                                    {
                                        // Find the right click explorer context menu
                                        contextMenu = this.explorerCommandBars["Context Menu"];
                                    }
                                    catch (System.Exception)
                                    {
                                        contextMenu = OutlookMenuHelper.FindControl(498, this.explorerCommandBars);
                                    }

                                    if (contextMenu != null)
                                    {
                                        // Rebuilt on each update, so the popup always reflects the
                                        // currently selected contact.
                                        OutlookMenuHelper.AddClickToDialMenu(this.activeRightClickMenuItemList, contextMenu, contactItem);
                                    }

                                    // Find the main menu
                                    CommandBar menuBar = null;

                                    try
                                    {
                                        menuBar = this.explorerCommandBars["Menu Bar"];
                                    }
                                    catch (System.Exception)
                                    {
                                        // Same name-then-id fallback, here for the main menu bar.
                                        menuBar = OutlookMenuHelper.FindControl(37, this.explorerCommandBars);
                                    }

                                    // Find the "Actions" control                                    
                                    if (menuBar != null)
                                    {
                                        // The Actions popup is located by its control id inside
                                        // the menu bar.
                                        CommandBarPopup actionsGroup = OutlookMenuHelper.FindControl(30141, menuBar) as CommandBarPopup;

                                        if (actionsGroup != null)
                                        {
                                            // Add a Click&Dial control to the Actions drop-down
                                            CommandBar actionsCommandBar = actionsGroup.CommandBar;

                                            if (actionsCommandBar != null)
                                            {
                                                OutlookMenuHelper.AddClickToDialMenu(this.activeActionsMenuItemList, actionsCommandBar, contactItem);
                                                // Added after AddClickToDialMenu, which clears the
                                                // list first, so the menu bar is kept until close
                                                // and released with the rest.
                                                this.activeActionsMenuItemList.Add(menuBar);
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    // Reset before the release below, so an error there cannot
                                    // leave later updates blocked.
                                    this.isUpdatingCommandBar = false;
                                    // Cleanup COM object
                                    Marshal.ReleaseComObject(selectionItem);
                                    selectionItem = null;
                                }

                            }
                            else
                            {
                                // Correctly cleanup objects
                                if (selectionItem != null)
                                {
                                    // A selected item that is not a contact is released at once,
                                    // since nothing else holds it.
                                    Marshal.ReleaseComObject(selectionItem);
                                    selectionItem = null;
                                }
                            }                            
                        }                        

                        if (selection != null)
                        {
                            // Released whether or not the selection held a contact.
                            Marshal.ReleaseComObject(selection);
                        }
                    }
                }
            }
            catch (COMException exception)
            {
                // COM Exception is expected - we don't want to pop up this message
                LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookAddin.log", "Safely ignoring COMException while updating command bar with ErrorCode='" + exception.ErrorCode + "' - Message='" + exception.Message + "'");
            }
            catch (System.Exception exception)
            {
                // Other failures are logged in full and never shown, so a menu problem cannot
                // interrupt Outlook's update.
                LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookAddin.log", "Error updating command bar: " + exception.ToString());
            }
        }        
    }
}
