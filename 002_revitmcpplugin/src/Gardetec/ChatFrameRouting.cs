/*
 * Maps the type field of one server frame to pong, drop or forward, with no I/O.
 */
namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// What to do with one server text frame, by `type` (see ServerFrameRoute).
    /// Pure and Revit-free: "ping" gets a pong, `ui.*` and `bridge.*` frames
    /// are dropped, everything else (including untyped frames) is forwarded.
    /// </summary>
    internal static class ChatFrameRouting
    {
        internal static ServerFrameRoute Route(string type)
        {
            if (type == null) return ServerFrameRoute.Forward;
            if (type == "ping") return ServerFrameRoute.Pong;
            // The checks are ordinal and case-sensitive, so "UI.open" and "Ping" are forwarded;
            // only the exact string "ping" gets a pong.
            if (type.StartsWith("ui.", System.StringComparison.Ordinal)
                || type.StartsWith("bridge.", System.StringComparison.Ordinal))
                return ServerFrameRoute.Drop;
            return ServerFrameRoute.Forward;
        }
    }
}
