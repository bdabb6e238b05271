// Stand-in for MS Access's ribbon: reads an add-in's customUI XML and calls its callbacks by name
// with an IRibbonControl, as Access does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace NetOffice.OfficeApi.Tools
{
    public class RibbonHost : IRibbonUI
    {
        private readonly object _addIn;
        private readonly XElement _customUI;

        /// <summary>Reads the add-in's ribbon and calls its onLoad</summary>
        public RibbonHost(IRibbonExtensibility addIn)
        {
            _addIn = addIn;
            _customUI = XElement.Parse(addIn.GetCustomUI("Microsoft.Access.Database"));
            Call((string)_customUI.Attribute("onLoad"), this);
        }

        public event EventHandler Invalidated;

        /// <summary>Buttons of the visible tabs: id and label</summary>
        public List<KeyValuePair<string, string>> Buttons
        {
            get
            {
                return _customUI.Descendants().Where(e => e.Name.LocalName == "tab" && IsVisible(e))
                    .SelectMany(t => t.Descendants().Where(e => e.Name.LocalName == "button"))
                    .Select(b => new KeyValuePair<string, string>((string)b.Attribute("id"), (string)b.Attribute("label"))).ToList();
            }
        }

        public void Invalidate()
        {
            Invalidated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Clicks the button: its onAction with the button as IRibbonControl</summary>
        public void Click(string id)
        {
            XElement button = _customUI.Descendants().First(e => e.Name.LocalName == "button" && (string)e.Attribute("id") == id);
            Call((string)button.Attribute("onAction"), new RibbonControl(id));
        }

        private bool IsVisible(XElement element)
        {
            string sGetVisible = (string)element.Attribute("getVisible");
            return sGetVisible == null ? (string)element.Attribute("visible") != "false" : (bool)Call(sGetVisible, new RibbonControl((string)element.Attribute("id")));
        }

        private object Call(string sCallback, object argument)
        {
            return sCallback == null ? null : _addIn.GetType().GetMethod(sCallback).Invoke(_addIn, new[] { argument });
        }

        private class RibbonControl : IRibbonControl
        {
            public RibbonControl(string id)
            {
                Id = id;
            }

            public string Id { get; private set; }
        }
    }
}
