/*
 * Holds a file name, a path relative to the install folder, and encoded file text.
 */
namespace DraveNia
{
    public class EncodedFileEntity
    {
        public string FileName;
        public string RelativeInstallPath;
        public string EncodedFileText;
    }
}
