using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using App.Configuration;
using Resources;

namespace Obnerix.Desktop
{
    /// <summary>
    /// The wallet's records at rest, each a JSON object encrypted with the current user's data
    /// protection key (DPAPI on Windows, Mono's per-user key store elsewhere), so only this user
    /// on this machine can read them and a changed file fails to decrypt. A key names its file in
    /// the backend's data root.
    /// </summary>
    internal sealed class WalletCrypto
    {
        private readonly string directory;

        public WalletCrypto(string dataRoot)
        {
            directory = dataRoot;
        }

        public bool Exists(string key)
        {
            return File.Exists(PathOf(key));
        }

        /// <summary>
        /// A file that is too large, fails to decrypt (changed, or under another key or user) or
        /// does not hold a JSON object is refused with the backend's invalid-record message.
        /// </summary>
        public Dictionary<string, object> Load(string key)
        {
            byte[] plain = null;
            try
            {
                plain = ProtectedData.Unprotect(FileHelper.ReadAllBytesLimited(PathOf(key), 1048576), Encoding.UTF8.GetBytes(key), DataProtectionScope.CurrentUser);
                Dictionary<string, object> record = Serializer().DeserializeObject(new UTF8Encoding(false, true).GetString(plain)) as Dictionary<string, object>;
                if (record != null) return record;
            }
            catch (FileNotFoundException) { throw; }
            catch (Exception) { }
            finally
            {
                if (plain != null) Array.Clear(plain, 0, plain.Length);
            }
            throw new InvalidDataException(StringTable.Nx());
        }

        /// <summary>
        /// The encrypted record goes to a unique temp file in the same folder and is then moved
        /// over the old one, so a reader sees the old record or the whole new one.
        /// </summary>
        public void Save(string key, Dictionary<string, object> record)
        {
            string path = PathOf(key);
            byte[] plain = Encoding.UTF8.GetBytes(Serializer().Serialize(record));
            byte[] sealedRecord;
            try { sealedRecord = ProtectedData.Protect(plain, Encoding.UTF8.GetBytes(key), DataProtectionScope.CurrentUser); }
            finally { Array.Clear(plain, 0, plain.Length); }
            FileHelper.CreateDirectory(Path.GetDirectoryName(path), path);
            string temp = Path.Combine(Path.GetDirectoryName(path), StringTable.jY() + Guid.NewGuid().ToString(StringTable.CachedString547()) + StringTable.CachedString548());
            try { FileHelper.WriteAllBytes(temp, sealedRecord); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        private string PathOf(string key)
        {
            if (string.IsNullOrEmpty(key)) throw new ArgumentException(StringTable.Nx());
            return Path.GetFullPath(Path.Combine(directory, key));
        }

        private static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 64 };
        }
    }
}
