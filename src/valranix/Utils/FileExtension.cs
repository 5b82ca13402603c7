using Microsoft.AspNetCore.StaticFiles;

namespace valranix.Utils
{
    public static class FileExtension
    {
        private const string DEFAULT_MIME_TYPE = "application/octet-stream";

        private static readonly FileExtensionContentTypeProvider provider = new FileExtensionContentTypeProvider();

        /// <summary>
        /// MIME type of a file extension (".png" or "png"); application/octet-stream when it is unknown.
        /// </summary>
        public static string GetMimeTypeFromExtension(string extension)
        {
            if (string.IsNullOrWhiteSpace(extension))
            {
                return DEFAULT_MIME_TYPE;
            }

            string ext = extension.Trim();

            if (!ext.StartsWith("."))
            {
                ext = "." + ext;
            }

            string mimeType;

            if (provider.TryGetContentType("file" + ext, out mimeType))
            {
                return mimeType;
            }

            return DEFAULT_MIME_TYPE;
        }
    }
}
