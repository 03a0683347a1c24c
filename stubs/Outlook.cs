// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), which can't run here:
// plain classes with only the members the add-in calls, and the host's side (opening, selecting
// and closing an explorer) that Outlook's own window would drive.
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Outlook
{
    public class Application
    {
        public Explorers Explorers { get; } = new Explorers();
    }

    public class Explorers : List<Explorer>
    {
        public event Action<Explorer> NewExplorer;

        /// <summary>Opens a new explorer window, as the user does.</summary>
        public Explorer Add()
        {
            Explorer explorer = new Explorer();
            base.Add(explorer);
            explorer.Close += () => Remove(explorer);
            NewExplorer?.Invoke(explorer);
            return explorer;
        }
    }

    public interface _Explorer
    {
        void Close();
    }

    public class Explorer : _Explorer
    {
        public event Action SelectionChange;
        public event Action Close;

        /// <summary>A new explorer carries the command bars that Outlook 2007 shows.</summary>
        public Explorer()
        {
            CommandBars = new CommandBars
            {
                new CommandBar(498, "Context Menu", CallContact(), new CommandBarControl { Caption = "Delete" }),
                new CommandBar(37, "Menu Bar", new CommandBarPopup(new CommandBar(0, "Actions", CallContact(), new CommandBarControl { Caption = "Forward" })) { Id = 30141, Caption = "Actions" })
            };
            Selection = new Selection();
        }

        public CommandBars CommandBars { get; }
        public Selection Selection { get; private set; }

        /// <summary>The user selects items: the selection changes, then the command bars update.</summary>
        public void Select(params object[] items)
        {
            Selection = new Selection(items);
            SelectionChange?.Invoke();
            CommandBars.Update();
        }

        void _Explorer.Close()
        {
            Close?.Invoke();
        }

        private static CommandBarControl CallContact()
        {
            return new CommandBarControl { Id = 568, Caption = "Call Contact" };
        }
    }

    public class Selection
    {
        private readonly object[] items;

        public Selection(params object[] items)
        {
            this.items = items;
        }

        public int Count
        {
            get { return items.Length; }
        }

        /// <summary>1-based, as in Outlook.</summary>
        public object this[int index]
        {
            get { return items[index - 1]; }
        }
    }

    public class Inspector
    {
        public object CurrentItem { get; set; }
    }

    public class ContactItem
    {
        public string BusinessTelephoneNumber { get; set; }
        public string HomeTelephoneNumber { get; set; }
        public string MobileTelephoneNumber { get; set; }
        public string OtherTelephoneNumber { get; set; }
        public string AssistantTelephoneNumber { get; set; }
        public string Business2TelephoneNumber { get; set; }
        public string BusinessFaxNumber { get; set; }
        public string CallbackTelephoneNumber { get; set; }
        public string CarTelephoneNumber { get; set; }
        public string Home2TelephoneNumber { get; set; }
        public string HomeFaxNumber { get; set; }
        public string ISDNNumber { get; set; }
        public string OtherFaxNumber { get; set; }
        public string PagerNumber { get; set; }
        public string PrimaryTelephoneNumber { get; set; }
        public string TelexNumber { get; set; }
    }
}
