/*
 * Holds two RSA public keys in XML form as constants, together with the tokens that mark a key as
 * unset. IsPlaceholder is the test that decides whether a given key string can be used at all.
 */
using System;

namespace revit_mcp_plugin.Gardetec
{
    /// <summary>
    /// The public keys releases are checked against, and the placeholders an
    /// unset key is recognised by.
    /// </summary>
    internal static class ReleaseKey
    {
        /// <summary>
        /// Compared exactly, with ordinal string equality, after surrounding whitespace is trimmed.
        /// </summary>
        internal const string Placeholder = "GARDETEC_RELEASE_KEY_PLACEHOLDER";
        internal const string RecoveryPlaceholder = "GARDETEC_RECOVERY_KEY_PLACEHOLDER";

        /// <summary>
        /// The production station's RSA public key in .NET's RSAParameters XML form.
        /// It is public; the trust sits on the private half.
        /// </summary>
        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>vWLsFVaiIo30QHBN8o9pCYdn4+cY+rhT0XFzJziQEcnObsKmF6Lp5d8SO9bB+Q/BQkPGnEPGRijzzELztdYA5nPP3tXc1N6oy3QFHuxr66XDegHAY3Ul0ciERGrsXKjKeWXWwKAe/ri1RJn1Dq0/l7p7KdbCXghX77qqSshKTOOypUd5jKLGmE0opWjnGZWOoKXEviURk4dGEIAcnBi1/vG/sglnPDLGgQswEBWnIeYcSPziwv4HOuvv59pgvioPDXpWJcqeQrnt5/UvHKtUjJ4R0SzTgzLRokAJxi80RvHnRz2HNDfnEUqoYAyfn/Nek5ZxBYg3YMue36Zebdi2W3qjcgn2ZYeVPZcO+wP5sjfjMj3uVj3HhkK7+kzg5ynhSUpUbaACYF1avAluLqPmYJrXgUA5bGvr0UmVSx4VernHLkw8x5pKFEd2eYy/wkvBM6CmD5XQHdUh2mFGglvmAwP7GGEz7MvwnRiv4vioPx1FbJMxYuGQu3a74amad8D1</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The offline recovery key that can vouch for a station when the
        /// embedded release key changes.
        /// </summary>
        internal const string RecoveryPublicKeyXml = "<RSAKeyValue><Modulus>x/+8jWu/4kt5ku9D+0sHuYQ9t5zGRNdp1hodOkKVGwof47jybma5IEQInenh+/wJvyEj0YWxvc6kjEc4hPxRvKCHWcDVn5CM1s0rCZ1R4UCi/Mje4TyzIu8ENtfTj+NzTRI/H/KXp/okmqq6sd9Swrv6x34GNE4qJ5am/+AnIbUjcchPvFtkNn1ijLWJXyjbVAxCo5vdLFr5fecEXsvzPIf75c0v0HJoAmp2Blltl58dalB6p7zVx/xbEIwi5e/LuSZTMCFlZv2uPgxBFEddguVJyLEymmU1XbhmaIuTaMKlLgHeYa5/SldEFO0Yis7I0RF1e5XGb8qqMOl9QRNwNt5TSGXU5epuaMogaQqJDI1oywH/llsOT9paZ6JdyRtCVHDAIk4RiGq78QbmyikKsDUkJUdcE4lOpjyfp8ANsJGXNcY5OLAeNzCRwz3OecYUfN7IhV7J958Q0v5a7NOX+ikvSnp+I97HS2hycS0pQZkTps7PMNi5/gA74/5/HD+V</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Example: null, whitespace, the release token padded with spaces, and any text lacking
        /// the literal &lt;Modulus&gt; tag all count as placeholders, and the tag test is
        /// case-sensitive. A string that contains &lt;Modulus&gt; passes, whatever else it holds.
        /// </summary>
        internal static bool IsPlaceholder(string key)
        {
            // Empty, a placeholder token, or text without an RSA modulus.
            return string.IsNullOrWhiteSpace(key)
                || key.Trim() == Placeholder
                || key.Trim() == RecoveryPlaceholder
                || key.IndexOf("<Modulus>", StringComparison.Ordinal) < 0;
        }
    }
}
