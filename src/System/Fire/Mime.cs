using System.Web;

namespace System.Fire
{
    /// <summary>
    /// MIME types of file names, taken from the framework's own table, and the media type named by
    /// their top-level part.
    /// </summary>
    public static class Mime
    {
        /// <summary>
        /// Stored as one byte in the container's file list.
        /// </summary>
        public enum eMediaType : byte
        {
            Unknown = 0,
            Image = 1,
            Audio = 2,
            Video = 3,
            Text = 4,
            Application = 5
        }

        public static string getMimeType(string fileName)
        {
            return MimeMapping.GetMimeMapping(fileName);
        }

        public static eMediaType getMediaType(string path)
        {
            string mime = getMimeType(path);
            switch (mime.Substring(0, mime.IndexOf('/')))
            {
                case "image": return eMediaType.Image;
                case "audio": return eMediaType.Audio;
                case "video": return eMediaType.Video;
                case "text": return eMediaType.Text;
                case "application": return eMediaType.Application;
                default: return eMediaType.Unknown;
            }
        }
    }
}
