using System;
using System.IO;

namespace BRIRONIX.BL.UT.Parser
{
    /// <summary>
    /// Reads a storage string, the fields of one stored file separated by "||":
    /// "path||encrypted||loginName||loginDomain||loginPwd". Only the path is required; encrypted is
    /// an integer, nonzero when the storage keeps its files under ".enc" names. A folder path ends
    /// with a separator, so that SetFilePath keeps it.
    /// </summary>
    public class ExtPathParser
    {
        public ExtPathParser(string storage)
        {
            string[] fields = (storage ?? string.Empty).Split(new string[] { "||" }, StringSplitOptions.None);
            FilePath = fields[0].Trim();
            int flag = 0;
            IsEncrypted = fields.Length > 1 && int.TryParse(fields[1].Trim(), out flag) && flag != 0;
            LoginName = fields.Length > 2 ? fields[2].Trim() : string.Empty;
            LoginDomain = fields.Length > 3 ? fields[3].Trim() : string.Empty;
            LoginPwd = fields.Length > 4 ? fields[4] : string.Empty;
            IsValid = FilePath.Length > 0;
            ErrorInfo = IsValid ? string.Empty : string.Format("Storage has no file path: {0}", storage);
        }

        public string FilePath { get; set; }
        public bool IsValid { get; private set; }
        public bool IsEncrypted { get; private set; }
        public string ErrorInfo { get; private set; }
        public string LoginName { get; private set; }
        public string LoginDomain { get; private set; }
        public string LoginPwd { get; private set; }

        /// <summary>
        /// Puts fileName and extension (with or without its dot) in place of the path's file name,
        /// in the same folder.
        /// </summary>
        public void SetFilePath(string fileName, string extension)
        {
            FilePath = Path.Combine(Path.GetDirectoryName(FilePath), fileName + "." + extension.TrimStart('.'));
        }
    }

    public static class FilePath
    {
        /// <summary>
        /// The path by which every process reaches the file. Paths here name no mapped drive, so a
        /// path is its own UNC path.
        /// </summary>
        public static string GetUNCPath(string path)
        {
            return path;
        }
    }
}
