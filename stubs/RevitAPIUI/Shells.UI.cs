// Stand-in for Revit's API: type shells of Autodesk.Revit.UI, as this project's callers name them.
// Members live in the partial files beside this one.
using System;

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
    }

    public partial class UIDocument
    {
    }

    public partial class UIControlledApplication
    {
    }

    public partial interface IExternalEventHandler
    {
    }

    public partial class ExternalEvent
    {
    }

    public enum ExternalEventRequest
    {
    }

    public partial class TaskDialog
    {
    }

    public enum TaskDialogCommonButtons
    {
    }

    public enum TaskDialogResult
    {
    }

    public enum Result
    {
    }

    public partial class ExternalCommandData
    {
    }

    public partial interface IExternalCommand
    {
    }

    public partial interface IExternalApplication
    {
    }

    public partial interface IExternalCommandAvailability
    {
    }

    public partial class PushButton : RibbonButton
    {
    }

    public partial class RibbonButton : RibbonItem
    {
    }

    public partial class RibbonItem
    {
    }

    public partial class PushButtonData : ButtonData
    {
    }

    public partial class ButtonData : RibbonItemData
    {
    }

    public partial class RibbonItemData
    {
    }

    public partial class RibbonPanel
    {
    }

    public partial class RevitCommandId
    {
    }

    public enum PostableCommand
    {
    }

    public partial class DockablePane
    {
    }

    public partial class DockablePaneId
    {
    }

    public partial class DockablePaneProviderData
    {
    }

    public partial class DockablePaneState
    {
    }

    public enum DockPosition
    {
    }

    public partial interface IDockablePaneProvider
    {
    }

    public partial class UIView
    {
    }
}
