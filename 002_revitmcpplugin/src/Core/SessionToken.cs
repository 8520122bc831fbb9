/*
 * The secret of this Revit session's loopback socket: made once per process from a cryptographic
 * random source and compared in constant time. The assistant's MCP server gets it as
 * REVIT_CHAT_TOKEN beside the port, and sends it with every request.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace revit_mcp_plugin.Core
{
    /// <summary>
    /// The per-process session token of the local MCP socket: 43 characters of base64url
    /// (32 random bytes).
    /// </summary>
    public static class SessionToken
    {
        private static readonly string _value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        public static string Value => _value;

        /// <summary>True only for the exact token; null and empty never match.</summary>
        public static bool Matches(string token)
        {
            if (string.IsNullOrEmpty(token)) return false;
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(_value));
        }
    }
}
