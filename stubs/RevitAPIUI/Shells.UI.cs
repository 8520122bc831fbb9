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
        Accepted, Pending, Denied, TimedOut
    }

    public partial class TaskDialog
    {
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32
    }

    public enum TaskDialogResult
    {
        None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004
    }

    public enum Result
    {
        Failed = -1, Succeeded = 0, Cancelled = 1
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
        /// <summary>
        /// This stub defines only SaveAsTemplate, while Revit's PostableCommand lists many more
        /// commands, so naming any other member fails to compile here.
        /// </summary>
        SaveAsTemplate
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
        Top, Left, Right, Bottom, Floating, Tabbed
    }

    public partial interface IDockablePaneProvider
    {
    }
}
