// Stand-in for the host's API (in-memory): ribbon panels, buttons and the data they are made
// from. An item keeps its name, text and command; a panel and its items are also shown in the
// Autodesk.Windows ribbon (ComponentManager.Ribbon). Images are WPF objects, kept as objects.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Ribbon item data becomes a panel item through RibbonItem.Create, which picks the class by
    /// the data's type, testing SplitButtonData before PulldownButtonData. A panel keeps each item
    /// it adds and also puts an item carrying the data's text into its Autodesk.Windows panel
    /// source.
    /// </summary>
    public enum ContextualHelpType
    {
        ChmFile
    }

    public class ContextualHelp
    {
        /// <summary>
        /// Both arguments are ignored in this stub, unlike Revit, whose ContextualHelp keeps the
        /// help type and the help path it is given.
        /// </summary>
        public ContextualHelp(ContextualHelpType helpType, string helpPath)
        {
        }

        public string HelpTopicUrl { get; set; }
    }

    public abstract class RibbonItemData
    {
        internal RibbonItemData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }

        public string Text { get; }

        public string ToolTip { get; set; }

        public string LongDescription { get; set; }

        /// <summary>
        /// The stand-in shows no help, so the help is not kept.
        /// </summary>
        public void SetContextualHelp(ContextualHelp contextualHelp)
        {
        }
    }

    public abstract class ButtonData : RibbonItemData
    {
        private object _image;
        private object _largeImage;

        internal ButtonData(string name, string text)
            : base(name, text)
        {
        }

        public ImageSource Image
        {
            get
            {
                return (ImageSource)_image;
            }
            set
            {
                _image = value;
            }
        }

        public ImageSource LargeImage
        {
            get
            {
                return (ImageSource)_largeImage;
            }
            set
            {
                _largeImage = value;
            }
        }
    }

    public class PushButtonData : ButtonData
    {
        /// <summary>
        /// This stub ignores assemblyName, unlike Revit, where PushButtonData keeps it as its
        /// AssemblyName property.
        /// </summary>
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text)
        {
            ClassName = className;
        }

        public string ClassName { get; }

        public string AvailabilityClassName { get; set; }
    }

    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text)
            : base(name, text)
        {
        }
    }

    public class SplitButtonData : PulldownButtonData
    {
        public SplitButtonData(string name, string text)
            : base(name, text)
        {
        }
    }

    /// <summary>
    /// An item on a panel (or in a pulldown), made from its data.
    /// </summary>
    public abstract class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
        }

        public string Name { get; }

        public string ItemText { get; set; }

        public bool Enabled { get; set; } = true;

        public bool Visible { get; set; } = true;

        internal static RibbonItem Create(RibbonItemData data)
        {
            switch (data)
            {
                case PushButtonData push:
                    return new PushButton(push);
                case SplitButtonData split:
                    return new SplitButton(split);
                case PulldownButtonData pulldown:
                    return new PulldownButton(pulldown);
                default:
                    throw new Exceptions.ArgumentException("This kind of item cannot be added.", nameof(data));
            }
        }
    }

    public abstract class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data)
            : base(data)
        {
        }
    }

    public class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data)
            : base(data)
        {
            ClassName = data.ClassName;
            AvailabilityClassName = data.AvailabilityClassName;
        }

        public string ClassName { get; }

        public string AvailabilityClassName { get; }
    }

    public class PulldownButton : RibbonButton
    {
        private readonly List<PushButton> _items = new List<PushButton>();

        internal PulldownButton(PulldownButtonData data)
            : base(data)
        {
        }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            _items.Add(button);
            return button;
        }

        public IList<PushButton> GetItems()
        {
            return _items.ToList();
        }
    }

    public class SplitButton : PulldownButton
    {
        internal SplitButton(SplitButtonData data)
            : base(data)
        {
        }

        public bool IsSynchronizedWithCurrentItem { get; set; } = true;
    }

    public class RibbonPanel
    {
        private readonly Windows.RibbonPanel _windowsPanel;
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name, Windows.RibbonPanel windowsPanel)
        {
            Name = name;
            _windowsPanel = windowsPanel;
        }

        public string Name { get; }

        /// <summary>
        /// The same as the visibility of the panel in the Autodesk.Windows ribbon.
        /// </summary>
        public bool Visible
        {
            get
            {
                return _windowsPanel.IsVisible;
            }
            set
            {
                _windowsPanel.IsVisible = value;
            }
        }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            return Add(itemData);
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2)
        {
            return AddStacked(item1, item2);
        }

        public IList<RibbonItem> AddStackedItems(RibbonItemData item1, RibbonItemData item2, RibbonItemData item3)
        {
            return AddStacked(item1, item2, item3);
        }

        public IList<RibbonItem> GetItems()
        {
            return _items.ToList();
        }

        private IList<RibbonItem> AddStacked(params RibbonItemData[] items)
        {
            return items.Select(Add).ToList();
        }

        private RibbonItem Add(RibbonItemData itemData)
        {
            var item = RibbonItem.Create(itemData);
            _items.Add(item);
            _windowsPanel.Source.Items.Add(new Windows.RibbonItem { AutomationName = itemData.Text });
            return item;
        }
    }
}
