namespace revit_mcp_plugin.Gardetec.Updates
{
    /// <summary>What a staged update changes compared with the running one.</summary>
    internal enum UpdateKind
    {
        /// <summary>No component differs.</summary>
        Nothing = 0,
        /// <summary>Only the panel differs.</summary>
        PanelOnly = 1,
        /// <summary>The commandset differs.</summary>
        HotCommandset = 2,
        /// <summary>The core differs or cannot be compared; it stays staged.</summary>
        Staged = 3,
    }
}
