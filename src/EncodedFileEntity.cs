namespace DraveNia
{
    public class EncodedFileEntity
    {
        /// <summary>
        /// Plain fields rather than properties.
        /// </summary>
        public string FileName;
        public string RelativeInstallPath;
        public string EncodedFileText;
    }
}
