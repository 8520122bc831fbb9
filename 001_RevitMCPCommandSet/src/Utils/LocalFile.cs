/*
 * Holds a local file's reference id, path, name, extension and size in bytes.
 */
#nullable disable
namespace RevitMCPCommandSet.Utils
{
    public sealed class LocalFile
    {
        public string FileRefId { get; set; }

        public string Path { get; set; }

        public string Name { get; set; }

        public string Ext { get; set; }

        public long Bytes { get; set; }
    }
}
