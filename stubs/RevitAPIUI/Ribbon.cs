// Stand-in for Revit's API: the ribbon (panels, push buttons and the data that describes them).
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public partial class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public IList<RibbonItem> GetItems()
        {
            lock (_items) return _items.ToList();
        }

        /// <summary>Adds a button made from its data; names are unique within a panel.</summary>
        public RibbonItem AddItem(RibbonItemData itemData)
        {
            lock (_items)
            {
                // Null data throws ArgumentException in this stub, while Revit's AddItem throws
                // ArgumentNullException for a null argument.
                if (itemData == null || _items.Any(i => i.Name == itemData.Name))
                    throw new Autodesk.Revit.Exceptions.ArgumentException();
                // Only push button data gets its own item type here; any other data becomes a
                // plain RibbonItem, whereas Revit returns the button type matching the data.
                RibbonItem item = itemData is PushButtonData push ? new PushButton(push) : new RibbonItem(itemData);
                _items.Add(item);
                return item;
            }
        }
    }

    public partial class RibbonItemData
    {
        public string Name { get; protected set; }
        public string ToolTip { get; set; }
    }

    public partial class ButtonData
    {
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string LongDescription { get; set; }
        public string AvailabilityClassName { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
    }

    public partial class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }
    }

    public partial class RibbonItem
    {
        internal RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ToolTip = data.ToolTip;
        }

        public string Name { get; }
        public string ToolTip { get; set; }
        public string ItemText { get; set; }
    }

    public partial class RibbonButton
    {
        internal RibbonButton(ButtonData data) : base(data)
        {
            ItemText = data.Text;
        }
    }

    public partial class PushButton
    {
        internal PushButton(PushButtonData data) : base(data)
        {
        }
    }
}
