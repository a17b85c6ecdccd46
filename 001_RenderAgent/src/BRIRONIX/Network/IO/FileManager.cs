/*
 * Runs each file operation through Try, which catches any exception the operation throws, keeps
 * its message in Error and returns false, or clears Error and returns true, so Error describes
 * only the latest call that went through Try. Results come back through ref parameters beside the
 * bool. Any login given to the constructor is dropped, and neither constructor nor Dispose holds
 * or frees any state.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace BRIRONIX.Network.IO
{
    /// <summary>
    /// A file's content as GetFileInfo reads it.
    /// </summary>
    public class FileMetaInfo
    {
        public byte[] FileBytes { get; set; }
    }

    /// <summary>
    /// File access to a storage. Each call returns whether it worked; when it did not, Error tells
    /// why.
    /// </summary>
    public class FileManager : IDisposable
    {
        public FileManager()
        {
        }

        /// <summary>
        /// A storage's login is taken but not used: the storages here are folders that this
        /// process reaches as it is.
        /// </summary>
        public FileManager(string loginName, string loginDomain, string loginPwd)
        {
        }

        public string Error { get; private set; } = string.Empty;

        public bool CheckPathExist(string path, ref bool exist)
        {
            bool found = false;
            // The lambda sets a local because a ref parameter can't be used inside a lambda; when
            // the check throws, exist is set to false.
            bool ok = Try(() => found = File.Exists(path) || Directory.Exists(path));
            exist = found;
            return ok;
        }

        public bool GetFileInfo(string path, ref FileMetaInfo info)
        {
            // The caller's object is filled in place, so info must not be null; if it is, the
            // NullReferenceException is caught by Try and false is returned.
            FileMetaInfo read = info;
            return Try(() => read.FileBytes = File.ReadAllBytes(path));
        }

        public bool DropFile(string path, byte[] bytes)
        {
            return Try(() => File.WriteAllBytes(path, bytes));
        }

        public bool ReadToEnd(string path, ref string content)
        {
            string text = content;
            // text starts as content, so on failure content keeps the value the caller passed in.
            bool ok = Try(() => text = File.ReadAllText(path));
            content = text;
            return ok;
        }

        public bool WriteFile(string path, string content, ref int writtenBytes)
        {
            // UTF-8 with no byte-order mark, so writtenBytes counts bytes, not characters: "é"
            // gives 2, and a failed write gives 0.
            byte[] bytes = new UTF8Encoding(false).GetBytes(content);
            bool ok = Try(() => File.WriteAllBytes(path, bytes));
            writtenBytes = ok ? bytes.Length : 0;
            return ok;
        }

        public bool CreateDirectory(string dir)
        {
            return Try(() => Directory.CreateDirectory(dir));
        }

        public bool DeleteFile(string path)
        {
            return Try(() => File.Delete(path));
        }

        public bool SerializeXml(string path, Type type, object obj)
        {
            return Try(() =>
            {
                // FileMode.Create truncates an existing file, so a shorter document leaves none of
                // the old bytes behind.
                using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    new XmlSerializer(type).Serialize(stream, obj);
                }
            });
        }

        public bool DeserializeXml(string path, Type type, ref object obj)
        {
            object read = null;
            bool ok = Try(() =>
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    read = new XmlSerializer(type).Deserialize(stream);
                }
            });
            // Set even on failure, so obj becomes null when the file can't be read or
            // deserialized.
            obj = read;
            return ok;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// On success Error is cleared only after the action has finished, so a throw partway
        /// through leaves that exception's message in Error.
        /// </summary>
        private bool Try(Action action)
        {
            try
            {
                action();
                Error = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return false;
            }
        }
    }
}
