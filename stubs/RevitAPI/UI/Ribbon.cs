// Stand-in for Revit's API (Revit is not on this machine): the add-in's start and its ribbon.
// The ribbon only records what the add-in puts on it, so a caller can read it back. Images are
// plain objects so the stand-in needs no WPF.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class CategorySet { }
}

namespace Autodesk.Revit.UI
{
    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, Autodesk.Revit.DB.CategorySet selectedCategories);
    }

    public partial class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        /// <summary>Throws when a tab of that name already exists, as Revit does.</summary>
        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new ArgumentException("A tab named " + tabName + " already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        /// <summary>
        /// Allows two panels of one name in a tab; Revit throws ArgumentException for a panel name
        /// already in use.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out var panels)) throw new ArgumentException("No tab named " + tabName + ".");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        /// <summary>
        /// An unknown tab throws KeyNotFoundException here rather than Revit's ArgumentException.
        /// </summary>
        public List<RibbonPanel> GetRibbonPanels(string tabName) => new List<RibbonPanel>(_tabs[tabName]);
    }

    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; Title = name; }

        public string Name { get; }
        public string Title { get; set; }

        /// <summary>Makes the button the data describes, keeps it on the panel and returns it.</summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Duplicate item names are accepted here; Revit throws ArgumentException when the
            // panel already holds that name.
            RibbonItem item = itemData switch
            {
                SplitButtonData d => new SplitButton(d),
                PulldownButtonData d => new PulldownButton(d),
                PushButtonData d => new PushButton(d),
                _ => throw new ArgumentException("Unknown ribbon item."),
            };
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_items);
    }

    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
    }

    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name, text) { }
        /// <summary>An ImageSource in Revit.</summary>
        public object LargeImage { get; set; }
    }

    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public partial class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }
    }

    public partial class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text) : base(name, text) { }
    }

    public abstract partial class RibbonItem
    {
        protected RibbonItem(RibbonItemData data) { Data = data; }
        /// <summary>Stand-in: what the item was made from.</summary>
        public RibbonItemData Data { get; }
        public string Name => Data.Name;
    }

    public partial class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { }
        public string ClassName => ((PushButtonData)Data).ClassName;
        public string AvailabilityClassName { get; set; }
    }

    public partial class PulldownButton : RibbonItem
    {
        private readonly List<PushButton> _buttons = new List<PushButton>();

        internal PulldownButton(PulldownButtonData data) : base(data) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            _buttons.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_buttons);
    }

    public partial class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data) : base(data) { }
        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }
}
