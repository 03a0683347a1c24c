/*
 * Supplies Outlook's ribbon through COM. It returns localized ribbon XML for the explorer and
 * contact windows, answers the visibility, enabled and image callbacks, and on a button click
 * sends a telephone number to a local phone process over a named pipe. Every callback that needs
 * data resolves the single selected or open contact through getContactItem. getTelephoneNumber
 * then picks the contact's field by the end of the control's id. ConvertImage only turns resource
 * bitmaps into the picture type the image callback must return.
 */
using System;
using System.Text;
using System.Windows.Forms;
using CRMPluginUtils;
using Microsoft.Office.Core;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using System.ServiceModel;
using MicrosoftOutlookServiceProvider;
using DalvaLia.Properties;

namespace DalvaLia
{
    /// <summary>
    /// COM visibility lets Office find and invoke the ribbon callbacks on this instance by name.
    /// </summary>
    [ComVisible(true)]
    public class ContactContextMenuRibbon : IRibbonExtensibility
    {
        /// <summary>
        /// Set once Office has loaded the ribbon; Ribbon_Load also publishes the same object to the
        /// add-in globals.
        /// </summary>
        private IRibbonUI ribbon;
        private string customUI;
        /// <summary>
        /// Built once in the constructor and shared. Every click creates its own channel from it
        /// and closes it after the call.
        /// </summary>
        private ChannelFactory<IOutboundCallRequestServiceProvider> channelFactory;

        /// <summary>
        /// Uses the embedded ribbon XML as a string.Format template and fills 17 placeholders. {0}
        /// is the main menu label. {1} to {16} are button labels, each the Call string, a space and
        /// one number type, in the order Business, Home, Mobile, Other, Assistant, Business_2,
        /// Business_Fax, Callback, Car, Home_2, Home_Fax, ISDN, Other_Fax, Pager, Primary, Telex.
        /// With labels Call and Mobile, {3} becomes "Call Mobile". Because the XML is a format
        /// template, any literal brace in it must be doubled.
        /// </summary>
        private void initializeCustomUI()
        {
            this.customUI = string.Format(GetResourceText("SOLLAVEX_Outlook_Addin.ContactContextMenuRibbon.xml"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.MainMenu"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Business"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Home"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Mobile"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Other"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Assistant"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Business_2"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Business_Fax"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Callback"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Car"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Home_2"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Home_Fax"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.ISDN"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Other_Fax"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Pager"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Primary"),
                                                            LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Call") + " " + LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.ClickToDial.Telex"));
        }

        /// <summary>
        /// Runs two collections with a wait for finalizers between them, so runtime wrappers of
        /// Outlook objects that are no longer referenced are finalized and drop their COM
        /// references. The second pass reclaims what those finalizers freed.
        /// </summary>
        private void ensureReferencesAreReleased()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        /// <summary>
        /// Finds the contact the control refers to, whatever hosts it: an explorer's selection, an
        /// inspector's current item, a selection passed directly, or a contact itself. A selection
        /// counts only with exactly one item, and that item must be a contact, so two selected
        /// contacts give null. Any failure is logged and also gives null, so callers treat "no
        /// contact" and "error" alike.
        /// </summary>
        private ContactItem getContactItem(IRibbonControl control)
        {
            try
            {
                if (control.Context is Microsoft.Office.Interop.Outlook.Explorer)
                {
                    Selection selection = (control.Context as Microsoft.Office.Interop.Outlook.Explorer).Selection;

                    // Outlook collections are 1-based, so [1] is the first and here the only
                    // selected item.
                    if (selection.Count == 1 && selection[1] is ContactItem)
                    {
                        return selection[1] as ContactItem;
                    }
                }
                else if (control.Context is Microsoft.Office.Interop.Outlook.Inspector)
                {
                    Microsoft.Office.Interop.Outlook.Inspector inspector = control.Context as Microsoft.Office.Interop.Outlook.Inspector;
                    
                    if (inspector.CurrentItem is ContactItem)
                    {
                        return inspector.CurrentItem as ContactItem;
                    }
                }
                else if (control.Context is Microsoft.Office.Interop.Outlook.Selection)
                {
                    Microsoft.Office.Interop.Outlook.Selection selection = control.Context as Microsoft.Office.Interop.Outlook.Selection;

                    if (selection.Count == 1 && selection[1] is ContactItem)
                    {
                        return selection[1] as ContactItem;
                    }
                }
                else if (control.Context is ContactItem)
                {
                    return control.Context as ContactItem;
                }

                return null;
            }
            catch (System.Exception ex)
            {
                LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookAddin.log", string.Format("Error trying to get contact item: {0}", ErrorHelper.GetErrorDescription(ex)));
                return null;
            }
            finally
            {
                // Runs on every path, a successful return included, so each ribbon callback that
                // reaches here pays for a full garbage collection.
                ensureReferencesAreReleased();
            }
        }

        /// <summary>
        /// Maps a control to one phone field of the contact by the end of its id. The tab button
        /// and the menu button for the same field differ only by a prefix, so they share a branch.
        /// No suffix is the end of another, so the order of the checks does not change the result.
        /// With no contact or an unknown id the result is the empty string. Callers test it with
        /// IsNullOrEmpty, so an empty field and an unmatched control behave the same.
        /// </summary>
        private string getTelephoneNumber(IRibbonControl control)
        {
            ContactItem contactItem = getContactItem(control);

            if (contactItem != null)
            {
                if (control.Id.EndsWith("CallBusinessVia3CXButton"))
                {
                    return contactItem.BusinessTelephoneNumber;
                }
                else if (control.Id.EndsWith("CallHomeVia3CXButton"))
                {
                    return contactItem.HomeTelephoneNumber;
                }
                else if (control.Id.EndsWith("CallMobileVia3CXButton"))
                {
                    return contactItem.MobileTelephoneNumber;
                }
                else if (control.Id.EndsWith("CallOtherVia3CXButton"))
                {
                    return contactItem.OtherTelephoneNumber;
                }
                else if (control.Id.EndsWith("CallAssistantVia3CXButton"))
                {
                    return contactItem.AssistantTelephoneNumber;
                }
                else if (control.Id.EndsWith("CallBusiness2Via3CXButton"))
                {
                    return contactItem.Business2TelephoneNumber;
                }
                else if (control.Id.EndsWith("CallBusinessFaxVia3CXButton"))
                {
                    return contactItem.BusinessFaxNumber;
                }
                else if (control.Id.EndsWith("CallCallbackVia3CXButton"))
                {
                    return contactItem.CallbackTelephoneNumber;
                }
                else if (control.Id.EndsWith("CallCarVia3CXButton"))
                {
                    return contactItem.CarTelephoneNumber;
                }
                else if (control.Id.EndsWith("CallHome2Via3CXButton"))
                {
                    return contactItem.Home2TelephoneNumber;
                }
                else if (control.Id.EndsWith("CallHomeFaxVia3CXButton"))
                {
                    return contactItem.HomeFaxNumber;
                }
                else if (control.Id.EndsWith("CallIsdnVia3CXButton"))
                {
                    return contactItem.ISDNNumber;
                }
                else if (control.Id.EndsWith("CallOtherFaxVia3CXButton"))
                {
                    return contactItem.OtherFaxNumber;
                }
                else if (control.Id.EndsWith("CallPagerVia3CXButton"))
                {
                    return contactItem.PagerNumber;
                }
                else if (control.Id.EndsWith("CallPrimaryVia3CXButton"))
                {
                    return contactItem.PrimaryTelephoneNumber;
                }
                else if (control.Id.EndsWith("CallTelexVia3CXButton"))
                {
                    return contactItem.TelexNumber;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the factory for a named pipe whose name ends with the current process owner's id,
        /// so it reaches only a listener using that owner's pipe name. No transport security is set
        /// on the binding. Creating the factory opens no connection, so a missing listener shows up
        /// only when a call is sent.
        /// </summary>
        public ContactContextMenuRibbon()
        {
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            string pipeAddress = "net.pipe://localhost/OutboundCallRequestServiceProvider_" + OwnerFinder.GetCurrentProcessOwnerId();
            var address = new EndpointAddress(pipeAddress);
            LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookAddin.log", "Creating client channel factory to connect to BRIVOLIAPhone to launch outbound calls using address: " + pipeAddress);
            this.channelFactory = new ChannelFactory<IOutboundCallRequestServiceProvider>(binding, address);
        }

        /// <summary>
        /// Office calls this for each ribbon id it loads. Only the explorer and the contact
        /// inspector get the XML, which is built on the first such request and reused afterward.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            if (ribbonID == "Microsoft.Outlook.Explorer" || ribbonID == "Microsoft.Outlook.Contact")
            {
                if (string.IsNullOrEmpty(customUI))
                {                    
                    this.initializeCustomUI();
                }
                return customUI;
            }
            else
            {
                // Return nothing for all other Outlook item types.
                return string.Empty;
            }
        }

        /// <summary>
        /// Storing the ribbon in the add-in globals lets code outside this class reach it.
        /// </summary>
        public void Ribbon_Load(IRibbonUI ribbonUI)
        {
            ribbon = ribbonUI;
            Globals.ThisAddIn.RibbonUI = ribbonUI;
        }

        /// <summary>
        /// Only three image ids have their own picture; any other id, a mistyped one included,
        /// falls back to the other-phone image instead of failing.
        /// </summary>
        public stdole.IPictureDisp Ribbon_LoadImage(string imageId)
        {
            switch (imageId)
            {
                case "BusinessPhone":
                    return ConvertImage.Convert(Resources.BusinessPhone);

                case "HomePhone":
                    return ConvertImage.Convert(Resources.HomePhone);

                case "MobilePhone":
                    return ConvertImage.Convert(Resources.MobilePhone);

                default:
                    return ConvertImage.Convert(Resources.OtherPhone);
            }
        }

        /// <summary>
        /// The number is read again at click time from the current context; an empty field makes
        /// the click do nothing.
        /// </summary>
        public void OnCallButtonClick(IRibbonControl control)
        {
            RequestOutboundCall(getTelephoneNumber(control));
        }

        /// <summary>
        /// Sends the number to the phone. The command-bar entries call this too.
        /// </summary>
        internal void RequestOutboundCall(string number)
        {
            // A null or empty number returns silently, with no log entry and no message.
            if (!string.IsNullOrEmpty(number))
            {
                try
                {                    
                    LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookAddin.log", string.Format("Sending outbound call request to number: {0}", number));

                    // Each request gets its own channel, so one failed call leaves no faulted
                    // channel behind for the next.
                    var channel = channelFactory.CreateChannel();
                    try
                    {
                        channel.NotifyOutboundCallRequest(number);
                        ((IClientChannel)channel).Close();
                    }
                    catch
                    {
                        // A channel that failed is aborted, not closed, and the error goes on.
                        ((IClientChannel)channel).Abort();
                        throw;
                    }
                }
                catch (FaultException)
                {
                    // A FaultException means the service answered with a fault; the user sees the
                    // not-running message with the number filled in.
                    MessageBox.Show(string.Format(LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.Error.RequestingOutboundCall.NotRunning"), number), "BRIVOLIA Outlook Plug-in", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                catch (System.Exception ex)
                {
                    // Any other error, such as a pipe with no listener, shows the general message
                    // with both the number and the exception text.
                    MessageBox.Show(string.Format(LocalizedResourceManager.GetString("DotNetScript", "OutlookAddin.Error.RequestingOutboundCall.General"), number, ex.Message), "BRIVOLIA Outlook Plug-in", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Shown only when the control's field on the current contact holds a number; each query
        /// resolves the contact again.
        /// </summary>
        public bool CallVia3CXButton_GetVisible(IRibbonControl control)
        {
            return !string.IsNullOrEmpty(getTelephoneNumber(control));
        }

        /// <summary>
        /// Enabled only when the stored setting is exactly "True". A missing setting reads as
        /// "False", and the comparison is case-sensitive, so a lower-case "true" also disables the
        /// buttons.
        /// </summary>
        public bool CallVia3CXButton_GetEnabled(IRibbonControl control)
        {
            return OutlookServiceProvider.configurationManager.GetValue("Microsoft Outlook Plugin", "IsRunning", "False") == "True";
        }        

        /// <summary>
        /// The tab shows only while getContactItem finds exactly one contact.
        /// </summary>
        public bool Tab3CX_GetVisible(IRibbonControl control)
        {
            return getContactItem(control) != null;
        }        

        /// <summary>
        /// Returns the whole text of the first embedded resource whose manifest name matches the
        /// argument, ignoring case, or null when none matches.
        /// </summary>
        private static string GetResourceText(string resourceName)
        {
            System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
            string[] resourceNames = asm.GetManifestResourceNames();
            for (int i = 0; i < resourceNames.Length; ++i)
            {
                if (string.Compare(resourceName, resourceNames[i], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    using (System.IO.StreamReader resourceReader = new System.IO.StreamReader(asm.GetManifestResourceStream(resourceNames[i])))
                    {
                        if (resourceReader != null)
                        {
                            return resourceReader.ReadToEnd();
                        }
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Derives from AxHost only because GetIPictureDispFromPicture is protected static and so
    /// reachable from a derived class; the private constructor means it is never instantiated.
    /// </summary>
    public sealed class ConvertImage : System.Windows.Forms.AxHost
    {

        private ConvertImage() : base(null) { }

        public static stdole.IPictureDisp Convert(System.Drawing.Image image)
        {
            return GetIPictureDispFromPicture(image) as stdole.IPictureDisp;
        }
    }    
}
