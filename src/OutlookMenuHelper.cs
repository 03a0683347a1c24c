/*
 * Static helpers that locate Office command bars and controls by numeric id and build the
 * click-to-dial popup in a given menu. AddClickToDialMenu needs the contact's call control to be
 * in that menu. It resets the menu, finds the control again, lifts the no-customize protection if
 * set, and inserts the popup just after the control with one entry per phone field. Every COM
 * object it touches is appended to the caller's list so the caller can release it later.
 */
using System;
using System.Text;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using CRMPluginUtils;
using DalvaLia.Properties;
using System.Collections;

namespace DalvaLia
{
    internal class OutlookMenuHelper
    {
        /// <summary>
        /// Linear search for the first command bar with the given id. An enumeration error is
        /// logged and, like no match, gives null.
        /// </summary>
        internal static CommandBar FindControl(int id, CommandBars commandBars)
        {
            try
            {                
                foreach (CommandBar bar in commandBars)
                {
                    if (bar.Id == id)
                    {
                        return bar;
                    }
                }
            }
            catch (System.Exception exception)
            {
                LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookAddin.log", "Error finding control in CommandBars: " + exception.ToString());
            }

            return null;
        }

        /// <summary>
        /// Same search over one bar's controls; the first control with the id wins.
        /// </summary>
        internal static CommandBarControl FindControl(int id, CommandBar commandBar)
        {
            try
            {                
                foreach (CommandBarControl control in commandBar.Controls)
                {
                    if (control.Id == id)
                    {
                        return control;
                    }
                }
            }
            catch (System.Exception exception)
            {
                LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookAddin.log", "Error finding control in CommandBar: " + exception.ToString());
            }
            
            return null;
        }

        /// <summary>
        /// Looks for the call control by one id and, when that is absent, by a second id.
        /// </summary>
        internal static CommandBarControl GetCallContactMenuControl(CommandBar menu)
        {
            CommandBarControl c = OutlookMenuHelper.FindControl(568, menu);

            if (c == null)
            {
                c = OutlookMenuHelper.FindControl(30173, menu);
            }
            
            return c;
        }

        /// <summary>
        /// Does nothing, and leaves the list untouched, when the menu has no call control.
        /// </summary>
        internal static void AddClickToDialMenu(System.Collections.ArrayList arrayList, CommandBar menu, ContactItem contactItem)
        {            
            CommandBarControl callContactControl = GetCallContactMenuControl(menu);

            if (callContactControl != null)
            {
                // The list is refilled from the menu onward. The Reset that follows removes a
                // popup added by an earlier call, so repeated updates never stack copies.
                arrayList.Clear();
                // Keep track of the menu
                arrayList.Add(menu);

                // Reset the menu to its default state
                menu.Reset();

                // Find the call contact control again after resetting
                callContactControl = GetCallContactMenuControl(menu);

                // Looked up again because Reset can replace the control; if it is gone, nothing is
                // added.
                if (callContactControl != null)
                {
                    // Saved so the protection can be restored exactly at the end.
                    MsoBarProtection oldSetting = menu.Protection;

                    // Only the no-customize bit is cleared, so other flags stay; a value holding
                    // no-customize and no-move becomes no-move alone.
                    if ((oldSetting & MsoBarProtection.msoBarNoCustomize) == MsoBarProtection.msoBarNoCustomize)
                    {
                        // Remove restriction that the command bar cant be customized
                        menu.Protection = oldSetting & ~MsoBarProtection.msoBarNoCustomize;
                    }

                    // Add the main BRIVOLIA menu
                    CommandBarPopup main3CXControl = menu.Controls.Add(MsoControlType.msoControlPopup, System.Type.Missing, "BRIVOLIA", callContactControl.Index + 1, true) as CommandBarPopup;
                    // The popup is tracked right away for release. It was inserted at the call
                    // control's index plus one, so after a call control at index 4 it takes index
                    // 5. It is temporary, so it is not saved in Outlook's menu layout.
                    arrayList.Add(main3CXControl);
                    main3CXControl.Caption = LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.MainMenu");
                    main3CXControl.TooltipText = LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.MainMenuTooltip");
                    main3CXControl.Visible = true;
                    main3CXControl.Tag = "BRIVOLIA";
                    main3CXControl.Enabled = true;
                    main3CXControl.Priority = 1;

                    // Add subitem
                    CommandBar barControl = main3CXControl.CommandBar;
                    
                    // If the popup has no bar, no entries are added, but the protection is still
                    // restored below.
                    if (barControl != null)
                    {
                        arrayList.Add(barControl);
                        // The returns of the entry calls are summed, and a zero total adds the
                        // fallback entry instead.
                        int menuItemsAdded = 0;

                        // Fill in menu
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Business"), contactItem.BusinessTelephoneNumber, Resources.BusinessPhone, Resources.BusinessPhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Home"), contactItem.HomeTelephoneNumber, Resources.HomePhone, Resources.HomePhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Mobile"), contactItem.MobileTelephoneNumber, Resources.MobilePhone, Resources.MobilePhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Other"), contactItem.OtherTelephoneNumber, Resources.OtherPhone, Resources.OtherPhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Assistant"), contactItem.AssistantTelephoneNumber, Resources.BusinessPhone, Resources.BusinessPhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Business_2"), contactItem.Business2TelephoneNumber, Resources.BusinessPhone, Resources.BusinessPhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Business_Fax"), contactItem.BusinessFaxNumber, Resources.BusinessPhone, Resources.BusinessPhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Callback"), contactItem.CallbackTelephoneNumber, Resources.BusinessPhone, Resources.BusinessPhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Car"), contactItem.CarTelephoneNumber, Resources.MobilePhone, Resources.MobilePhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Home_2"), contactItem.Home2TelephoneNumber, Resources.HomePhone, Resources.HomePhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Home_Fax"), contactItem.HomeFaxNumber, Resources.HomePhone, Resources.HomePhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.ISDN"), contactItem.ISDNNumber, Resources.BusinessPhone, Resources.BusinessPhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Other_Fax"), contactItem.OtherFaxNumber, Resources.OtherPhone, Resources.OtherPhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Pager"), contactItem.PagerNumber, Resources.MobilePhone, Resources.MobilePhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Primary"), contactItem.PrimaryTelephoneNumber, Resources.BusinessPhone, Resources.BusinessPhoneMask);
                        menuItemsAdded += ThisAddIn.AddClickToDialToInspector(arrayList, barControl, LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Telex"), contactItem.TelexNumber, Resources.BusinessPhone, Resources.BusinessPhoneMask);

                        if (menuItemsAdded == 0)
                        {
                            ThisAddIn.AddNoClickToDialToInspector(arrayList, barControl);
                        }
                    }

                    if ((oldSetting & MsoBarProtection.msoBarNoCustomize) == MsoBarProtection.msoBarNoCustomize)
                    {
                        // Restore previous setting
                        menu.Protection = oldSetting;
                    }
                }
            }
        }
    }
}
