// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
namespace Autodesk.Revit.UI
{
    /// <summary>What a ribbon item is made from.</summary>
    public abstract partial class RibbonItemData
    {
        protected RibbonItemData(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string ToolTip { get; set; }

        public string LongDescription { get; set; }
    }

    /// <summary>What a button is made from. The images are plain objects here (no WPF in the stand-in).</summary>
    public abstract partial class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text)
            : base(name)
        {
        }

        public object LargeImage { get; set; }

        public object Image { get; set; }
    }

    /// <summary>A button that runs an external command.</summary>
    public partial class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
            : base(name, text)
        {
            ClassName = className;
        }

        public string ClassName { get; set; }

        public string AvailabilityClassName { get; set; }
    }

    /// <summary>A drop-down button that holds push buttons.</summary>
    public partial class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text)
            : base(name, text)
        {
        }
    }

    /// <summary>An item placed on a ribbon panel.</summary>
    public partial class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
        }

        public string Name { get; }
    }

    /// <summary>A ribbon button.</summary>
    public partial class RibbonButton : RibbonItem
    {
        internal RibbonButton(ButtonData data)
            : base(data)
        {
        }
    }

    /// <summary>A button that runs an external command.</summary>
    public partial class PushButton : RibbonButton
    {
        internal PushButton(PushButtonData data)
            : base(data)
        {
            ClassName = data.ClassName;
        }

        public string ClassName { get; }
    }

    /// <summary>A drop-down button; its push buttons are in <see cref="Items"/>.</summary>
    public partial class PulldownButton : RibbonButton
    {
        private readonly List<PushButton> items = new List<PushButton>();

        internal PulldownButton(PulldownButtonData data)
            : base(data)
        {
        }

        /// <summary>The push buttons added so far, in order.</summary>
        public IReadOnlyList<PushButton> Items => items;

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            if (buttonData == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("buttonData is null.");
            }

            if (items.Any(item => item.Name == buttonData.Name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("An item named " + buttonData.Name + " is already in this pull-down button.");
            }

            var button = new PushButton(buttonData);
            items.Add(button);
            return button;
        }
    }

    /// <summary>A panel on a ribbon tab; what was added is in <see cref="Items"/>.</summary>
    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> items = new List<RibbonItem>();

        internal RibbonPanel(string tabName, string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>The items added so far, in order.</summary>
        public IReadOnlyList<RibbonItem> Items => items;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (itemData == null)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("itemData is null.");
            }

            if (items.Any(item => item.Name == itemData.Name))
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("An item named " + itemData.Name + " is already on panel " + Name + ".");
            }

            RibbonItem item = itemData switch
            {
                PushButtonData push => new PushButton(push),
                PulldownButtonData pulldown => new PulldownButton(pulldown),
                ButtonData button => new RibbonButton(button),
                _ => new RibbonItem(itemData)
            };

            items.Add(item);
            return item;
        }
    }
}
