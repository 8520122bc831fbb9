namespace revit_mcp_plugin.Gardetec
{
    /// <summary>What the toolbar should do with a URL it was asked to open.</summary>
    internal enum LinkDecision
    {
        /// <summary>Hand it straight to the shell.</summary>
        Open,
        /// <summary>Ask the operator first.</summary>
        Ask,
        /// <summary>Do not open it.</summary>
        Refuse,
    }
}
