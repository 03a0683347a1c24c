// Plays Outlook for the add-in: one explorer selecting one contact whose phone fields come from
// the command line, the add-in loaded by the VSTO stand-in and the explorer ribbon by Office's.
//   mono example/bin/Debug/net48/Example.exe MobileTelephoneNumber="+1 555 0100" [--click TabCallMobileVia3CXButton]
using System;
using System.Linq;
using System.Xml.Linq;
using DalvaLia;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;

static class Program
{
    static void Main(string[] args)
    {
        Application outlook = new Application();
        Explorer explorer = outlook.Explorers.Add();
        ContactItem contact = new ContactItem();
        string click = null;
        // Each argument is either "--click" followed by a control id, which takes up the next
        // argument, or a Field=value pair.
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--click")
            {
                click = args[++i];
                continue;
            }
            // The split limit of 2 keeps any later '=' in the value: "a=b=c" gives field "a" and
            // value "b=c". An argument without '=' has no field[1] and throws.
            string[] field = args[i].Split(new[] { '=' }, 2);
            // The field must be the exact name of a ContactItem property. Otherwise GetProperty
            // returns null and this line throws.
            typeof(ContactItem).GetProperty(field[0]).SetValue(contact, field[1]);
        }
        explorer.Select(contact);

        // Load runs Startup, which wraps the explorer that is already open, and returns the ribbon
        // object. RibbonUI parses that object's XML and calls its onLoad.
        RibbonUI ribbon = new RibbonUI(new ThisAddIn().Load(outlook), "Microsoft.Outlook.Explorer");
        XNamespace customUI = ribbon.Xml.Root.Name.Namespace;
        foreach (XElement button in ribbon.Xml.Descendants(customUI + "tab").Descendants(customUI + "button"))
        {
            string id = (string)button.Attribute("id");
            Console.WriteLine("{0,-30} {1,-20} visible={2} enabled={3}", id, (string)button.Attribute("label"), ribbon.GetVisible(id, explorer), ribbon.GetEnabled(id, explorer));
        }

        // Select ran its own update before the add-in was loaded, so the bars are updated again
        // now that the add-in is in place.
        explorer.CommandBars.Update();
        // Single throws unless exactly one popup with the BRIVOLIA tag is in the context menu.
        CommandBarPopup popup = explorer.CommandBars["Context Menu"].Controls.OfType<CommandBarPopup>().Single(control => control.Tag == "BRIVOLIA");
        Console.WriteLine("BRIVOLIA popup in the context menu:");
        foreach (CommandBarControl entry in popup.CommandBar.Controls)
        {
            Console.WriteLine("  " + entry.Caption);
        }

        if (click != null)
        {
            // Runs that control's onAction callback, with the explorer as context.
            ribbon.Click(click, explorer);
        }
    }
}
