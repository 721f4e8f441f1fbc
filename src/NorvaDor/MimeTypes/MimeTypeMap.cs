using System.IO;

namespace NorvaDor.MimeTypes
{
    public static class MimeTypeMap
    {
        /// <summary>
        /// MIME type of a file, from its extension.
        /// </summary>
        public static string GetMimeType(string path)
        {
            return global::MimeTypes.MimeTypeMap.GetMimeType(Path.GetExtension(path));
        }
    }
}
