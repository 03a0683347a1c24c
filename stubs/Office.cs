// Stand-in for Office's command bars and ribbon (Microsoft.Office.Core), which can't run here:
// only the members the add-in calls, and Office's side of the ribbon in RibbonUI.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Office.Core
{
    [Flags]
    public enum MsoBarProtection
    {
        msoBarNoCustomize = 1
    }

    public enum MsoControlType
    {
        msoControlButton = 1,
        msoControlPopup = 10
    }

    public class CommandBars : List<CommandBar>
    {
        public event Action OnUpdate;

        /// <summary>Throws when no bar has that name, as Office does.</summary>
        public CommandBar this[string name]
        {
            get { return Find(bar => bar.Name == name) ?? throw new ArgumentException("No command bar named " + name); }
        }

        /// <summary>Office updates its command bars whenever the window's state changes.</summary>
        public void Update()
        {
            OnUpdate?.Invoke();
        }
    }

    public class CommandBar
    {
        private readonly CommandBarControl[] builtInControls;

        public CommandBar(int id, string name, params CommandBarControl[] builtInControls)
        {
            Id = id;
            Name = name;
            this.builtInControls = builtInControls;
            Reset();
        }

        public int Id { get; }
        public string Name { get; }
        public CommandBarControls Controls { get; } = new CommandBarControls();
        public MsoBarProtection Protection { get; set; }

        /// <summary>Drops every added control and restores the built-in ones.</summary>
        public void Reset()
        {
            Controls.Clear();
            foreach (CommandBarControl control in builtInControls)
            {
                Controls.Place(control, Controls.Count);
            }
        }
    }

    public class CommandBarControls : List<CommandBarControl>
    {
        /// <summary>Inserts a new control at the 1-based position before, or at the end when it is missing.</summary>
        public CommandBarControl Add(MsoControlType type, object id, object parameter, object before, object temporary)
        {
            CommandBarControl control = type == MsoControlType.msoControlPopup ? new CommandBarPopup() : (CommandBarControl)new CommandBarButton();
            control.Id = id as int? ?? 1;
            control.Parameter = parameter as string;
            return Place(control, before is int ? (int)before - 1 : Count);
        }

        internal CommandBarControl Place(CommandBarControl control, int position)
        {
            Insert(position, control);
            control.Owner = this;
            return control;
        }
    }

    public class CommandBarControl
    {
        internal CommandBarControls Owner;

        public int Id { get; set; }
        public int Index
        {
            get { return Owner.IndexOf(this) + 1; }
        }
        public string Caption { get; set; }
        public string TooltipText { get; set; }
        public bool Visible { get; set; } = true;
        public string Tag { get; set; }
        public bool Enabled { get; set; } = true;
        public int Priority { get; set; }
        public string Parameter { get; set; }
    }

    public class CommandBarPopup : CommandBarControl
    {
        public CommandBarPopup(CommandBar commandBar = null)
        {
            CommandBar = commandBar ?? new CommandBar(0, null);
        }

        public CommandBar CommandBar { get; }
    }

    public class CommandBarButton : CommandBarControl
    {
        public event Action<CommandBarButton> Click;

        public stdole.IPictureDisp Picture { get; set; }
        public stdole.IPictureDisp Mask { get; set; }

        /// <summary>Clicks the button.</summary>
        public void Execute()
        {
            Click?.Invoke(this);
        }
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
    }

    /// <summary>
    /// Office's side of one ribbon: it loads the add-in's XML for a ribbon id, calls its onLoad
    /// callback, and calls a control's callbacks by the names the XML gives, with the context the
    /// caller chooses. InvalidateControl records the ids it was asked for.
    /// </summary>
    public class RibbonUI : IRibbonUI
    {
        private readonly IRibbonExtensibility extensibility;

        public RibbonUI(IRibbonExtensibility extensibility, string ribbonID)
        {
            this.extensibility = extensibility;
            Xml = XDocument.Parse(extensibility.GetCustomUI(ribbonID));
            Callback(Xml.Root, "onLoad", this);
        }

        public XDocument Xml { get; }
        public List<string> InvalidatedControls { get; } = new List<string>();

        public void InvalidateControl(string ControlID)
        {
            InvalidatedControls.Add(ControlID);
        }

        public bool GetVisible(string controlID, object context)
        {
            return (bool)(ControlCallback(controlID, "getVisible", context) ?? true);
        }

        public bool GetEnabled(string controlID, object context)
        {
            return (bool)(ControlCallback(controlID, "getEnabled", context) ?? true);
        }

        public void Click(string controlID, object context)
        {
            ControlCallback(controlID, "onAction", context);
        }

        private object ControlCallback(string controlID, string callback, object context)
        {
            XElement element = Xml.Descendants().Single(e => (string)e.Attribute("id") == controlID);
            return Callback(element, callback, new RibbonControl { Id = controlID, Context = context });
        }

        private object Callback(XElement element, string callback, object argument)
        {
            string method = (string)element.Attribute(callback);
            return method == null ? null : extensibility.GetType().GetMethod(method).Invoke(extensibility, new[] { argument });
        }

        private class RibbonControl : IRibbonControl
        {
            public string Id { get; set; }
            public object Context { get; set; }
        }
    }
}
