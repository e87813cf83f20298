/*
 * Defines the exceptions thrown for archive errors. Each exception passes a text key, not a
 * message, to Exception_FilePackLangBase, and Message turns that key into a German or English
 * sentence each time it is read. Exception_FilePackBase adds the archive path, size and version
 * byte. The concrete classes below fill in their key and whichever of these values they carry, and
 * some sentences quote limits from FilePack at the time the text is built.
 */
using System.Globalization;

namespace System.Fire.FilePack.Exception
{
    #region Base
    /// <summary>
    /// Standartfelhermeldung - verwendet als Basis für FilePackExceptionen.
    /// </summary>
    public class Exception_FilePackLangBase : ApplicationException
    {
        /// <summary>
        /// msg is a text key such as "file_size", not readable text. It is kept as the base message
        /// and translated when Message is read.
        /// </summary>
        protected Exception_FilePackLangBase(string msg)
            : base(msg)
        {
        }

        /// <summary>
        /// The text for the key the exception was made with, in the current culture's language.
        /// </summary>
        public override string Message { get { return L(base.Message); } }

        /// <summary>
        /// Picks the language from the current culture at the moment Message is read, so the same
        /// exception can give different text on threads with different cultures.
        /// </summary>
        protected string L(string TextName)
        {
            CultureInfo Culture = CultureInfo.CurrentCulture;
            return L(TextName, Culture.TwoLetterISOLanguageName);
        }
        /// <summary>
        /// The language is compared in lower case. "de" gives German text and every other language
        /// gives English. Keys without an entry come back unchanged, so an exception made with a
        /// plain sentence shows that sentence.
        /// </summary>
        protected string L(string TextName, string Language)
        {
            switch (Language.ToLower())
            {
                case "de":
                    switch (TextName)
                    {
                        case "archive_exists":
                            return "Archive existiert bereits.";
                        case "export_locked":
                            return "Exportieren der Dateien ist gesperrt.";
                        case "file_size":
                            return "Ungültige Dateigröße.";
                        case "pass_checked":
                            return "Passwort stimmt nicht (24bit Prüfung).";
                        case "file_signature":
                            return "Falsche Dateisignatur.";
                        case "wrong_version":
                            return "Version wird nicht unterstützt.";
                        case "maxfilecount":
                            // FilePack.FileLimit is read each time this text is built.
                            return "Es können maximal " + FilePack.FileLimit + " Dateien je Achriv importiert werden.";
                        case "directory_empty":
                            return "Das zu archivierende Verzeichnis enthällt keine Dateien die archiviert werden könnten.";
                        case "commentimagesize":
                            return "Die Bildgröße des Kommentar-Bildes ist zu groß. Die Maximale Auflösung beträgt 128 x 128 Pixel.";
                        case "maxcommentlength":
                            // UInt16.MaxValue is 65535.
                            return "Die maximale Datengröße des Kommentarfeldes von " + UInt16.MaxValue + " wurde überschritten.";
                        case "maxcommentcount":
                            return "Die maximale Anzahl an Kommentarfeldern von " + FilePack.MaxCommentCount + " wurde überschritten.";

                        default:
                            return TextName;
                    }

                // Any language other than German, including an empty code, falls through to
                // English.
                default:
                    switch (TextName)
                    {
                        case "archive_exists":
                            return "Archive already exists.";
                        case "export_locked":
                            return "File locked for export.";
                        case "file_size":
                            return "Filesize failed.";
                        case "pass_checked":
                            return "Passwort failed (Check 24bit).";
                        case "file_signature":
                            return "Wrong filesignature.";
                        case "wrong_version":
                            return "Version is not suported.";
                        case "maxfilecount":
                            return "There can be maximal " + FilePack.FileLimit + " Files per archive imported.";
                        case "directory_empty":
                            return "The directory contains no files that can be archived.";
                        case "commentimagesize":
                            return "The comment-image size of the image is too large. The maximum resolution is 128 x 128 pixels.";
                        case "maxcommentlength":
                            return "The maximum data size of the comment field of " + UInt16.MaxValue + " was exceeded.";
                        case "maxcommentcount":
                            return "The maximum comment field count of " + FilePack.MaxCommentCount + " was exceeded.";

                        default:
                            return TextName;
                    }
            }
        }

    }



    /// <summary>
    /// FilePackExceptionen mit Informationen zum FilePack druch das Fehler aufgetretten sind.
    /// </summary>
    public class Exception_FilePackBase : Exception_FilePackLangBase
    {
        private byte _v;
        private string _file;
        private Int64 _size;

        /// <summary>
        /// msg is the text key; FP is the archive path, FL its size and FV its version byte.
        /// </summary>
        public Exception_FilePackBase(string msg, string FP, Int64 FL, byte FV)
            : base(msg)
        {
            this._v = FV;
            this._file = FP;
            this._size = FL;
        }

        public string File { get { return _file; } }

        /// <summary>
        /// The version byte passed by the thrower; the size and signature errors pass 0.
        /// </summary>
        public byte Version { get { return _v; } }

        public Int64 FileSize { get { return _size; } }
    }
    #endregion
    #region Filepack Errors
    /// <summary>
    /// Die Archivdatei darf nicht größer als die vorgeschriebene Datengröße sein.
    /// </summary>
    internal class Exception_Filesize : Exception_FilePackBase
    {
        /// <summary>
        /// The version is always 0 for this exception.
        /// </summary>
        public Exception_Filesize(string File, Int64 fileSize) :
            base("file_size", File, fileSize, 0) { }
    }
    /// <summary>
    /// Bestätigung Archiv konnte nicht geöffnet werden falsches Passwort.
    /// </summary>
    internal class Exception_PassCheckSum : Exception_FilePackBase
    {
        /// <summary>
        /// PWS, PWS2 and SumCheckStep are stored as given and exposed through Password_Sum1,
        /// Password_Sum2 and SumCheckByte. The file size and version go to the base.
        /// </summary>
        public Exception_PassCheckSum(string File, Int64 fileSize, byte Version, byte PWS, Int64 PWS2, byte SumCheckStep) :
        base("pass_checked", File, fileSize, Version)
        {
            this._pws = PWS;
            this._pws2 = PWS2;
            this._byte = SumCheckStep;
        }

        private byte _pws;
        private Int64 _pws2;
        private byte _byte;

        public byte Password_Sum1 { get { return _pws; } }
        public Int64 Password_Sum2 { get { return _pws2; } }
        public byte SumCheckByte { get { return _byte; } }
    }
    /// <summary>
    /// Die Signatur des Archiv wurde nicht richtig erkannt.
    /// </summary>
    internal class Exception_Signature : Exception_FilePackBase
    {
        /// <summary>
        /// Like Exception_Filesize, this passes 0 as the version.
        /// </summary>
        public Exception_Signature(string File, Int64 fileSize) : base("file_signature", File, fileSize, 0) { }
    }
    /// <summary>
    /// Nicht unterstzte Version des FilePack.
    /// </summary>
    internal class Exception_UnsportVersion : Exception_FilePackBase
    {
        /// <summary>
        /// Keeps the version byte it was given, so callers can read it from Version.
        /// </summary>
        public Exception_UnsportVersion(string File, Int64 fileSize, byte Version) :
            base("wrong_version", File, fileSize, Version) { }
    }
    /// <summary>
    /// Das Archiv existiert bereits.
    /// </summary>
    public class Exception_ArchiveExists : Exception_FilePackLangBase
    {
        string _f = "";

        /// <summary>
        /// Derives from the language base rather than Exception_FilePackBase, so it carries only
        /// this name, with no size or version.
        /// </summary>
        public Exception_ArchiveExists(string File) : base("archive_exists") { this._f = File; }

        public string FileName { get { return _f; } }
    }
    /// <summary>
    /// Das zu verwendente Verzeichnis zur Erstellung vom Archiv ist leer.
    /// </summary>
    internal class Exception_DirectoryEmpty : Exception_FilePackLangBase
    {
        string _d = "";

        /// <summary>
        /// Derives from the language base, so only the directory name is carried.
        /// </summary>
        public Exception_DirectoryEmpty(string DirectoryName) : base("directory_empty") { this._d = DirectoryName; }

        public string DirectoryName { get { return _d; } }
    }
    /// <summary>
    /// Das Kommentarbild ist größer als 128 x 128 Pixel.
    /// </summary>
    internal class Exception_MaxCommentImageSize : Exception_FilePackLangBase
    {
        /// <summary>
        /// Carries no values; the 128 x 128 limit appears only in the text.
        /// </summary>
        public Exception_MaxCommentImageSize() : base("commentimagesize") { }
    }
    /// <summary>
    /// Die erlaubte Kommentargröße wurde überschritten.
    /// </summary>
    internal class Exception_MaxCommentLength : Exception_FilePackLangBase
    {
        /// <summary>
        /// The text quotes UInt16.MaxValue as the limit.
        /// </summary>
        public Exception_MaxCommentLength() : base("maxcommentlength") { }
    }
    /// <summary>
    /// Die maximale Anzahl an Bemerkungen wurde überschritten.
    /// </summary>
    internal class Exception_MaxComments : Exception_FilePackLangBase
    {
        /// <summary>
        /// The text quotes FilePack.MaxCommentCount as the limit.
        /// </summary>
        public Exception_MaxComments() : base("maxcommentcount") { }
    }
    /// <summary>
    /// Die Archive-Datei ist gesperrt zum exportieren
    /// </summary>
    internal class Exception_ExportLocked : Exception_FilePackBase
    {
        /// <summary>
        /// Carries path, size and version like the other archive errors.
        /// </summary>
        public Exception_ExportLocked(string File, Int64 fileSize, byte Version) :
            base("export_locked", File, fileSize, Version) { }
    }
    /// <summary>
    /// Die maximale Anzahl an Dateien wurde überschritten.
    /// </summary>
    internal class Exception_MaxFilecount : Exception_FilePackLangBase
    {
        /// <summary>
        /// Carries no values; the limit is read from FilePack.
        /// </summary>
        public Exception_MaxFilecount() : base("maxfilecount") { }

        /// <summary>
        /// The same FilePack.FileLimit value that the maxfilecount text quotes.
        /// </summary>
        public UInt16 MaxFileCount { get { return FilePack.FileLimit; } }
    }
    #endregion
}
