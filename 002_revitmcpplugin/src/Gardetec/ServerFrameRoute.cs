namespace revit_mcp_plugin.Gardetec
{
    /// <summary>What the receive loop does with one inbound frame.</summary>
    internal enum ServerFrameRoute
    {
        /// <summary>Hand it to the command router.</summary>
        Forward,
        /// <summary>Answer it with a pong.</summary>
        Pong,
        /// <summary>Ignore it.</summary>
        Drop,
    }
}
