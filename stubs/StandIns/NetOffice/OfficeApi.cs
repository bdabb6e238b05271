// Stand-in for NetOffice and MS Access: Office command bars (the VBE's toolbars and popups), the
// ribbon's interfaces and the interfaces through which Access connects a COM add-in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using NetOffice.OfficeApi.Enums;

namespace NetOffice.OfficeApi
{
    public class CommandBars : COMObject, IEnumerable<CommandBar>
    {
        private readonly List<CommandBar> _lstBars = new List<CommandBar>();

        public CommandBars(COMObject parentObject) : base(parentObject, null) { }

        public CommandBar this[string name]
        {
            get { return _lstBars.FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Invalid procedure call or argument: " + name); }
        }

        public CommandBar Add(object name, object position, object menuBar, object temporary)
        {
            // menuBar and temporary are ignored here, unlike Office, which deletes a temporary bar
            // when the application closes.
            CommandBar bar = new CommandBar(this, (string)name, position is MsoBarPosition ? (MsoBarPosition)position : MsoBarPosition.msoBarTop);
            _lstBars.Add(bar);
            return bar;
        }

        public IEnumerator<CommandBar> GetEnumerator() { return _lstBars.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class CommandBar : COMObject
    {
        public CommandBar(COMObject parentObject, string name, MsoBarPosition position) : base(parentObject, null)
        {
            Name = name;
            Position = position;
            Controls = new CommandBarControls(this);
        }

        public string Name { get; private set; }
        public CommandBarControls Controls { get; private set; }
        public MsoBarPosition Position { get; set; }
        public int RowIndex { get; set; }
        public int Top { get; set; }
        public int Left { get; set; }
        public bool Visible { get; set; }
    }

    public class CommandBarControls : COMObject, IEnumerable<CommandBarControl>
    {
        private readonly List<CommandBarControl> _lstControls = new List<CommandBarControl>();

        public CommandBarControls(COMObject parentObject) : base(parentObject, null) { }

        public int Count { get { return _lstControls.Count; } }

        public CommandBarControl Add(MsoControlType type, object id, object parameter, object before, object temporary)
        {
            // Every control is a CommandBarButton appended at the end, whatever the type; id,
            // parameter, before and temporary are ignored, unlike Office, which inserts the
            // control at the position given by before.
            CommandBarControl control = new CommandBarButton(this);
            _lstControls.Add(control);
            return control;
        }

        public IEnumerator<CommandBarControl> GetEnumerator() { return _lstControls.ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class CommandBarControl : COMObject
    {
        public CommandBarControl(COMObject parentObject) : base(parentObject, null) { }

        public string Caption { get; set; } = "";
        public string Tag { get; set; } = "";
        public string TooltipText { get; set; } = "";
    }

    public delegate void CommandBarButton_ClickEventHandler(CommandBarButton Ctrl, ref bool CancelDefault);

    public class CommandBarButton : CommandBarControl
    {
        public CommandBarButton(COMObject parentObject) : base(parentObject) { }

        public event CommandBarButton_ClickEventHandler ClickEvent;

        /// <summary>Clicks the button as a user does</summary>
        public void Execute()
        {
            bool bCancelDefault = false;
            ClickEvent?.Invoke(this, ref bCancelDefault);
        }
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}

namespace NetOffice.OfficeApi.Enums
{
    public enum MsoAutomationSecurity { msoAutomationSecurityLow = 1, msoAutomationSecurityByUI = 2, msoAutomationSecurityForceDisable = 3 }
    public enum MsoBarPosition { msoBarLeft = 0, msoBarTop = 1, msoBarRight = 2, msoBarBottom = 3, msoBarFloating = 4, msoBarPopup = 5 }
    public enum MsoControlType { msoControlButton = 1 }
}

namespace NetOffice.OfficeApi.Tools
{
    public enum ext_ConnectMode { ext_cm_AfterStartup = 0, ext_cm_Startup = 1 }
    public enum ext_DisconnectMode { ext_dm_HostShutdown = 0, ext_dm_UserClosed = 1 }

    /// <summary>How Access loads and unloads a COM add-in</summary>
    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }

    /// <summary>How Access reads an add-in's ribbon</summary>
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }
}
