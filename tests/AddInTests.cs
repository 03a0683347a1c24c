/*
 * These tests drive the add-in from outside. Each test instance opens one explorer, loads
 * ThisAddIn, builds the explorer ribbon from the add-in's XML, and then acts as the user:
 * selecting items, updating command bars, clicking ribbon controls and writing the phone's
 * settings file. The assertions read back the parsed ribbon XML, the control ids that were
 * invalidated, the command-bar controls, the appended log text and the titles of the boxes that
 * were shown. Dispose puts back the settings file as it was before the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DalvaLia;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using Xunit;

// The tests share the log file, the settings file and Globals.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test loads ThisAddIn through the VSTO stand-in into a stand-in Outlook with one explorer,
/// and the explorer ribbon through Office's stand-in, as Outlook does.
/// </summary>
public class AddInTests : IDisposable
{
    private static readonly string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static readonly string settingsPath = Path.Combine(folder, "BRIVOLIAPhone.ini");
    private static readonly string logPath = Path.Combine(folder, "MicrosoftOutlookAddin.log");

    /// <summary>
    /// Read when the test instance is built, before any test writes the file. Null means no
    /// settings file existed.
    /// </summary>
    private readonly string savedSettings = File.Exists(settingsPath) ? File.ReadAllText(settingsPath) : null;
    private readonly Application outlook = new Application();
    private readonly Explorer explorer;
    private readonly ThisAddIn addIn = new ThisAddIn();
    private readonly IRibbonExtensibility ribbonObject;
    private readonly RibbonUI ribbon;

    /// <summary>
    /// The order matters. The explorer exists before Load, so Startup wraps it. RibbonUI is built
    /// after Load because its onLoad callback is what sets addIn.RibbonUI.
    /// </summary>
    public AddInTests()
    {
        explorer = outlook.Explorers.Add();
        ribbonObject = addIn.Load(outlook);
        ribbon = new RibbonUI(ribbonObject, "Microsoft.Outlook.Explorer");
    }

    public void Dispose()
    {
        // Delete does nothing when the file is absent. Then any saved text is written back.
        File.Delete(settingsPath);
        if (savedSettings != null)
        {
            File.WriteAllText(settingsPath, savedSettings);
        }
    }

    [Fact]
    public void StartupWrapsEveryExplorerAndHandsOfficeTheRibbon()
    {
        Assert.IsType<ContactContextMenuRibbon>(ribbonObject);
        // This explorer opens after startup, so it is wrapped through NewExplorer. Each explorer's
        // selection change adds one Tab3CX invalidation, which gives the count of 2.
        Explorer opened = outlook.Explorers.Add();

        explorer.Select(new ContactItem());
        opened.Select(new ContactItem());

        Assert.Equal(2, ribbon.InvalidatedControls.Count(id => id == "Tab3CX"));
    }

    [Fact]
    public void RibbonXmlIsLocalizedForTheExplorerAndContactRibbonsOnly()
    {
        Assert.Same(ribbon, addIn.RibbonUI);
        // The contact ribbon gets the same XML as the explorer ribbon, and any other ribbon id
        // gets an empty string.
        Assert.Equal(ribbonObject.GetCustomUI("Microsoft.Outlook.Explorer"), ribbonObject.GetCustomUI("Microsoft.Outlook.Contact"));
        Assert.Equal("", ribbonObject.GetCustomUI("Microsoft.Outlook.Mail.Read"));
        Assert.Equal("BRIVOLIA", label("Tab3CX"));
        Assert.Equal("Call Business", label("TabCallBusinessVia3CXButton"));
        Assert.Equal("Call Telex", label("CallTelexVia3CXButton"));

        string[] callbacks = { "onLoad", "loadImage", "getVisible", "getEnabled", "onAction" };
        // RibbonUI finds each callback by name with GetMethod, so every callback the XML names
        // must be a public method of the ribbon class.
        foreach (XAttribute callback in ribbon.Xml.Descendants().Attributes().Where(attribute => callbacks.Contains(attribute.Name.LocalName)))
        {
            Assert.NotNull(typeof(ContactContextMenuRibbon).GetMethod(callback.Value));
        }
    }

    [Fact]
    public void TabShowsOnlyForExactlyOneContactFromTheContext()
    {
        ContactItem contact = new ContactItem();
        explorer.Select(contact);

        // The context may be an explorer, an inspector, a selection or the contact itself. The tab
        // shows only when that context yields exactly one ContactItem.
        Assert.True(ribbon.GetVisible("Tab3CX", explorer));
        Assert.True(ribbon.GetVisible("Tab3CX", new Inspector { CurrentItem = contact }));
        Assert.True(ribbon.GetVisible("Tab3CX", new Selection(contact)));
        Assert.True(ribbon.GetVisible("Tab3CX", contact));
        Assert.False(ribbon.GetVisible("Tab3CX", new Selection(contact, new ContactItem())));
        Assert.False(ribbon.GetVisible("Tab3CX", new Inspector { CurrentItem = "a mail" }));
        Assert.False(ribbon.GetVisible("Tab3CX", new Selection("a mail")));
    }

    [Fact]
    public void EachCallButtonShowsOnlyWhenItsOwnFieldHasANumber()
    {
        // Each property is set on its own in turn. For example, with PagerNumber set, a visible
        // label "Call Pager" is reduced to "Pager", and "Pager" plus "Number" matches the field.
        foreach (PropertyInfo field in typeof(ContactItem).GetProperties())
        {
            ContactItem contact = new ContactItem();
            field.SetValue(contact, "+1 555 0100");

            string[] shown = ribbon.Xml.Descendants(ribbon.Xml.Root.Name.Namespace + "button")
                .Select(button => (string)button.Attribute("id"))
                .Where(id => ribbon.GetVisible(id, contact))
                .Select(id => label(id).Replace("Call ", "").Replace(" ", ""))
                .ToArray();

            // The tab's button and the context menu's, both labelled with that field.
            Assert.Equal(2, shown.Length);
            Assert.All(shown, name => Assert.Contains(field.Name, new[] { name + "TelephoneNumber", name + "Number" }));
        }
    }

    [Fact]
    public void CallButtonsAreEnabledOnlyWhileThePhoneRuns()
    {
        // These are the section and key of the phone's settings. Only IsRunning=True enables the
        // buttons, and a missing file counts as not running.
        File.WriteAllText(settingsPath, "[Microsoft Outlook Plugin]\nIsRunning=True\n");
        Assert.True(ribbon.GetEnabled("TabCallMobileVia3CXButton", explorer));

        File.WriteAllText(settingsPath, "[Microsoft Outlook Plugin]\nIsRunning=False\n");
        Assert.False(ribbon.GetEnabled("TabCallMobileVia3CXButton", explorer));

        File.Delete(settingsPath);
        Assert.False(ribbon.GetEnabled("TabCallMobileVia3CXButton", explorer));
    }

    [Fact]
    public void ClickSendsTheNumberAndShowsTheErrorWhenNoPhoneAnswers()
    {
        explorer.Select(new ContactItem { MobileTelephoneNumber = "+1 555 0199" });
        // The length is taken before the click, so only the text this click appends is searched.
        long logged = new FileInfo(logPath).Length;

        // The context is a Selection holding the selected contact. When no phone answers, the
        // request fails and exactly one box with this title is shown.
        List<string> boxes = messageBoxesShownBy(() => ribbon.Click("CallMobileVia3CXButton", new Selection(explorer.Selection[1])));

        Assert.Contains("Sending outbound call request to number: +1 555 0199", File.ReadAllText(logPath).Substring((int)logged));
        Assert.Equal(new[] { "BRIVOLIA Outlook Plug-in" }, boxes);
    }

    [Fact]
    public void ClickOnAnEmptyFieldDoesNothing()
    {
        explorer.Select(new ContactItem { HomeTelephoneNumber = "+1 555 0199" });
        long logged = new FileInfo(logPath).Length;

        // The tab's mobile button reads MobileTelephoneNumber, which is empty here, so nothing is
        // logged and no box appears.
        Assert.Empty(messageBoxesShownBy(() => ribbon.Click("TabCallMobileVia3CXButton", explorer)));
        Assert.Equal(logged, new FileInfo(logPath).Length);
    }

    [Fact]
    public void SelectionChangeInvalidatesEveryControlOfTheRibbon()
    {
        explorer.Select(new ContactItem());

        // Sorting both sides means every control id in the XML must be invalidated exactly once,
        // in any order.
        Assert.Equal(ribbon.Xml.Descendants().Attributes("id").Select(id => id.Value).OrderBy(id => id), ribbon.InvalidatedControls.OrderBy(id => id));
    }

    [Fact]
    public void CommandBarUpdateAddsOnePopupBelowCallContactForOneContact()
    {
        // Select updates the command bars itself, and two selected contacts give no popup.
        explorer.Select(new ContactItem(), new ContactItem());
        Assert.Empty(contextMenu().Controls.OfType<CommandBarPopup>());

        explorer.Select(new ContactItem());
        // This second update must still leave a single popup in each menu.
        explorer.CommandBars.Update();

        CommandBar actions = ((CommandBarPopup)explorer.CommandBars["Menu Bar"].Controls.Single(control => control.Id == 30141)).CommandBar;
        foreach (CommandBar menu in new[] { contextMenu(), actions })
        {
            CommandBarPopup popup = Assert.Single(menu.Controls.OfType<CommandBarPopup>());
            Assert.Equal("BRIVOLIA", popup.Caption);
            // Index is 1-based, and the popup must sit right below Call Contact (id 568). For
            // example, Call Contact at 1 puts the popup at 2.
            Assert.Equal(menu.Controls.Single(control => control.Id == 568).Index + 1, popup.Index);
            CommandBarControl entry = Assert.Single(popup.CommandBar.Controls);
            // A contact with no numbers gets only this disabled entry.
            Assert.Equal("No phone numbers", entry.Caption);
            Assert.False(entry.Enabled);
        }
    }

    [Fact]
    public void ClosedExplorerStopsListening()
    {
        ((_Explorer)explorer).Close();
        // Once the explorer is closed, its selection must neither invalidate the ribbon nor add a
        // popup.
        explorer.Select(new ContactItem());

        Assert.Empty(ribbon.InvalidatedControls);
        Assert.Empty(contextMenu().Controls.OfType<CommandBarPopup>());
    }

    private CommandBar contextMenu()
    {
        return explorer.CommandBars["Context Menu"];
    }

    private string label(string id)
    {
        return (string)ribbon.Xml.Descendants().Single(control => (string)control.Attribute("id") == id).Attribute("label");
    }

    /// <summary>Runs the action, closing each message box it shows from a WinForms timer; returns their titles.</summary>
    private static List<string> messageBoxesShownBy(System.Action action)
    {
        List<string> titles = new List<string>();
        // Ticks are handled only while a message loop runs, such as the modal loop of a box shown
        // by the action. The timer is disposed once the action returns.
        using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 })
        {
            timer.Tick += delegate
            {
                // The forms are copied first because closing a form removes it from OpenForms
                // while the loop is still running.
                foreach (System.Windows.Forms.Form box in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToArray())
                {
                    titles.Add(box.Text);
                    box.Close();
                }
            };
            timer.Start();
            action();
        }
        return titles;
    }
}
