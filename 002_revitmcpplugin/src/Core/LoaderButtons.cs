/*
 * Chooses what each ribbon button points at. While the loader's path is published and a slot is
 * free, the button gets a numbered class in the loader's assembly, and the real class name is
 * stored in AppDomain data under that slot's key. Otherwise the button names the class in this
 * assembly.
 */
using System;
using System.IO;
using Autodesk.Revit.UI;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// Per-button routing through the loader: while the loader has published its path,
    /// each ribbon button takes one of its Slot classes and the wanted class name is
    /// handed over through the AppDomain data.
    /// </summary>
    internal static class LoaderButtons
    {
        private const string LoaderPathKey = "Gardetec.LoaderPath";
        private const string SlotKeyPrefix = "Gardetec.LoaderSlot.";
        private const int SlotCount = 8;

        /// <summary>
        /// Counts slots handed out in this process; it is never reset, so slots go to buttons once,
        /// in call order.
        /// </summary>
        private static int _used;

        /// <summary>
        /// Routes one ribbon button. Returns the assembly and class the button should name:
        /// the loader's next free Slot&lt;N&gt; class when one is left, otherwise
        /// <paramref name="className"/> in this assembly.
        /// </summary>
        internal static void Route(string className, out string assemblyPath, out string fullClassName)
        {
            string path = AppDomain.CurrentDomain.GetData(LoaderPathKey) as string;
            if (!string.IsNullOrEmpty(path) && File.Exists(path) && _used < SlotCount)
            {
                // Slots are numbered from 1: the first routed button gets Slot1 with key
                // SlotKeyPrefix + "1", and the ninth falls back to its own class.
                int slot = ++_used;
                AppDomain.CurrentDomain.SetData(SlotKeyPrefix + slot, className);
                assemblyPath = path;
                fullClassName = "GardetecLoader.Slot" + slot;
            }
            else
            {
                assemblyPath = typeof(LoaderButtons).Assembly.Location;
                fullClassName = className;
            }
        }
    }
}
