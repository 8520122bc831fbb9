// Stand-in for Revit's API: TaskDialog. No one is here to answer: it answers its default and records what it showed.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public partial class TaskDialog
    {
        private static readonly List<TaskDialog> ShownList = new List<TaskDialog>();

        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }

        /// <summary>Every dialog shown so far in this process, oldest first.</summary>
        public static IReadOnlyList<TaskDialog> Shown
        {
            get { lock (ShownList) return ShownList.ToArray(); }
        }

        /// <summary>Records the dialog and returns its default button (Close when it names none).</summary>
        public TaskDialogResult Show()
        {
            lock (ShownList) ShownList.Add(this);
            Console.Error.WriteLine("[TaskDialog] " + Title + ": " + MainInstruction + " -> " + Answer);
            return Answer;
        }

        /// <summary>A message with a Close button: recorded, answered Close.</summary>
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            return new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = TaskDialogCommonButtons.Close }.Show();
        }

        private TaskDialogResult Answer => DefaultButton != TaskDialogResult.None ? DefaultButton : TaskDialogResult.Close;
    }
}
