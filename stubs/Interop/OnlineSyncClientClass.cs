/*
 * STAND-IN for the outside COM sync client (SmIaOnlineSyncClient.OnlineSyncClientClass) and the
 * server interface it works through. It keeps a cache of plain files under the data root: the
 * server's items at the same relative paths, and registered adaptation data under
 * adaptation/<jobId>/. Sync info comes from comparing that cache with the content that the server
 * lists through the proxy handed to Connect; Synchronize downloads what differs. Failures are
 * COMException with an HRESULT, as the real component reports them. While no server is connected,
 * sync info compares the cache with the content of the last sync, kept under sync/.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

using TalleRia.Interop.SmIa;
using TalleRia.Interop.SmIaDataSynchronization;

namespace TalleRia.Interop.SmIaOnlineSyncClient
{
    public delegate void OnProgressEventHandler(int progress);

    /// <summary>
    /// One item of the server's content: a path relative to the data root, its size and the MD5
    /// of its bytes in hex. A folder has a null hash.
    /// </summary>
    public struct SContentItem
    {
        public string path;
        public int size;
        public string hash;
    }

    /// <summary>
    /// What the sync client needs from the server connection handed to Connect.
    /// </summary>
    public interface IOnlineSyncServer
    {
        SContentItem[] GetContent(int syncFlags, string user, LanguageId languageId, string conText);
        byte[] Download(string path);
        /// <summary>Returns 0 or the HRESULT of the server's refusal.</summary>
        int UploadAdaptationData(string jobId, string user, string[] fileNames, byte[][] contents);
    }

    public class OnlineSyncClientClass
    {
        private const int E_NOT_CONNECTED = unchecked((int)0x80320001);
        private const int E_NOT_OPEN = unchecked((int)0x80320002);
        private const int E_UNKNOWN_ADAPTATION_DATA = unchecked((int)0x80320198);
        private const string InfoFileName = "adaptation.info";

        private string dataRoot;
        private IOnlineSyncServer server;
        private string lastUser = "";

        public event OnProgressEventHandler OnProgress;

        /// <summary>
        /// This stand-in keeps its cache in plain files, so the connection string of the cache
        /// database is taken but not used.
        /// </summary>
        public void Open(string dataRoot, string connectionString)
        {
            Directory.CreateDirectory(dataRoot);
            this.dataRoot = dataRoot;
        }

        public void Connect(IOnlineSyncServer server)
        {
            this.server = server;
        }

        public void Close()
        {
            server = null;
            dataRoot = null;
        }

        /// <summary>
        /// Compares the cache with the server's content, or, while no server is connected, with
        /// the content of the last sync of each part. A part never synced needs an update.
        /// </summary>
        public SSyncInfo[] GetSyncInfo(int syncFlags, string user, ref SInputChannel channel, LanguageId languageId, string conText, int reserved)
        {
            List<SSyncInfo> result = new List<SSyncInfo>();

            foreach (KeyValuePair<string, SContentItem[]> part in Content(syncFlags, user, languageId, conText, server != null))
            {
                if (part.Value == null)
                {
                    result.Add(new SSyncInfo { name = part.Key, statusFlags = (int)StatusFlags.STATF_UPDATE_REQUIRED });
                    continue;
                }

                HashSet<string> known = new HashSet<string>(StringComparer.Ordinal);
                foreach (SContentItem item in part.Value)
                    known.Add(item.path);

                foreach (SContentItem item in part.Value)
                {
                    string local = LocalPath(item.path);

                    if (item.hash == null)
                    {
                        // Files the cache holds in this folder that the server has not got.
                        if (!Directory.Exists(local))
                            continue;
                        foreach (string file in Directory.GetFiles(local))
                        {
                            string path = item.path + "/" + Path.GetFileName(file);
                            if (!known.Contains(path))
                                result.Add(new SSyncInfo { name = path, uploadSize = (int)new FileInfo(file).Length });
                        }
                    }
                    else if (!IsCurrent(item))
                    {
                        result.Add(new SSyncInfo { name = item.path, statusFlags = (int)StatusFlags.STATF_UPDATE_REQUIRED, downloadSize = item.size });
                    }
                    else
                    {
                        result.Add(new SSyncInfo { name = item.path });
                    }
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Downloads what differs from the server's content, then keeps that content as the
        /// manifest of each part for later checks without a server.
        /// </summary>
        public void Synchronize(int syncFlags, string user, ref SInputChannel channel, LanguageId languageId, string conText, int reserved)
        {
            IOnlineSyncServer connection = Server;
            Dictionary<string, SContentItem[]> content = Content(syncFlags, user, languageId, conText, true);
            List<SContentItem> pending = new List<SContentItem>();

            foreach (SContentItem[] part in content.Values)
            {
                foreach (SContentItem item in part)
                {
                    if (item.hash == null)
                        Directory.CreateDirectory(LocalPath(item.path));
                    else if (!IsCurrent(item))
                        pending.Add(item);
                }
            }

            for (int i = 0; i < pending.Count; i++)
            {
                string local = LocalPath(pending[i].path);
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                File.WriteAllBytes(local, connection.Download(pending[i].path));
                RaiseProgress((i + 1) * 100 / pending.Count);
            }

            if (pending.Count == 0)
                RaiseProgress(100);

            foreach (KeyValuePair<string, SContentItem[]> part in content)
            {
                List<string> lines = new List<string>();
                foreach (SContentItem item in part.Value)
                    lines.Add(item.path + "\t" + item.size + "\t" + item.hash);
                Directory.CreateDirectory(LocalPath("sync"));
                File.WriteAllLines(LocalPath(part.Key), lines.ToArray());
            }

            if (!string.IsNullOrEmpty(user))
                lastUser = user;
        }

        /// <summary>
        /// The content of each part that the flags cover, keyed by the path of its manifest in the
        /// cache: from the server, or from the manifest, null where there is none.
        /// </summary>
        private Dictionary<string, SContentItem[]> Content(int syncFlags, string user, LanguageId languageId, string conText, bool fromServer)
        {
            Dictionary<string, SContentItem[]> content = new Dictionary<string, SContentItem[]>();

            foreach (SyncFlags part in new[] { SyncFlags.SYNC_USER_DATA, SyncFlags.SYNC_TOOLS_RESOURCES, SyncFlags.SYNC_LM_TRAINING })
            {
                if ((syncFlags & (int)part) == 0)
                    continue;

                string key = part == SyncFlags.SYNC_USER_DATA ? user + "_" + languageId : part == SyncFlags.SYNC_TOOLS_RESOURCES ? languageId.ToString() : languageId + "_" + conText;
                string manifest = "sync/" + part + "_" + key + ".txt";

                if (fromServer)
                {
                    content[manifest] = Server.GetContent((int)part, user, languageId, conText);
                }
                else if (File.Exists(LocalPath(manifest)))
                {
                    List<SContentItem> items = new List<SContentItem>();
                    foreach (string line in File.ReadAllLines(LocalPath(manifest)))
                    {
                        string[] fields = line.Split('\t');
                        items.Add(new SContentItem { path = fields[0], size = int.Parse(fields[1]), hash = fields[2].Length == 0 ? null : fields[2] });
                    }
                    content[manifest] = items.ToArray();
                }
                else
                {
                    content[manifest] = null;
                }
            }

            return content;
        }

        private bool IsCurrent(SContentItem item)
        {
            string local = LocalPath(item.path);
            return File.Exists(local) && Hash(File.ReadAllBytes(local)) == item.hash;
        }

        /// <summary>
        /// The language whose folder in the cache holds the conText, LID_NONE when none does.
        /// </summary>
        public LanguageId QueryConTextLanguage(string conText)
        {
            string languages = LocalPath("languages");

            if (Directory.Exists(languages))
            {
                foreach (string folder in Directory.GetDirectories(languages))
                {
                    LanguageId languageId;
                    if (Enum.TryParse(Path.GetFileName(folder), out languageId) && Directory.Exists(Path.Combine(folder, "contexts", conText)))
                        return languageId;
                }
            }

            return LanguageId.LID_NONE;
        }

        /// <summary>
        /// Copies the job's files into the cache. Data with a script text counts as corrected.
        /// </summary>
        public void RegisterAdaptationData(string jobId, AdaptationType type, string speechRecognitionResultFile, string audioFile, string textFile, string metaFile)
        {
            string folder = AdaptationFolder(jobId);

            try
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);

                foreach (string file in new[] { speechRecognitionResultFile, audioFile, textFile, metaFile })
                {
                    if (!string.IsNullOrEmpty(file))
                        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
                }

                File.WriteAllLines(Path.Combine(folder, InfoFileName), new[] { ((int)type).ToString(), lastUser, (!string.IsNullOrEmpty(textFile)).ToString() });
            }
            catch (IOException exception)
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                throw new COMException(exception.Message, exception.HResult);
            }
        }

        /// <summary>
        /// Ids of registered adaptation data; an empty user and a type of -1 match any. The cache
        /// does not keep channel, language or conText, so those are not compared.
        /// </summary>
        public string[] QueryAdaptationDataIds(string user, ref SInputChannel channel, LanguageId languageId, string conText, AdaptationType type, bool corrected)
        {
            List<string> ids = new List<string>();
            string adaptation = LocalPath("adaptation");

            if (Directory.Exists(adaptation))
            {
                foreach (string folder in Directory.GetDirectories(adaptation))
                {
                    string[] info = File.ReadAllLines(Path.Combine(folder, InfoFileName));

                    if ((type == unchecked((AdaptationType)(-1)) || info[0] == ((int)type).ToString()) &&
                        (string.IsNullOrEmpty(user) || info[1] == user) &&
                        bool.Parse(info[2]) == corrected)
                    {
                        ids.Add(Path.GetFileName(folder));
                    }
                }
            }

            return ids.ToArray();
        }

        public object QueryAdaptationDataInfo(string id)
        {
            string folder = ExistingAdaptationFolder(id);
            AdaptationDataInfo info = new AdaptationDataInfo();

            info.User = File.ReadAllLines(Path.Combine(folder, InfoFileName))[1];
            foreach (string file in DataFiles(folder))
                info.Size += (int)new FileInfo(file).Length;

            return info;
        }

        /// <summary>
        /// Sends the job's files to the server and removes them from the cache once it has taken
        /// them. A refusal by the server is thrown with the server's HRESULT.
        /// </summary>
        public void SynchronizeAdaptationData(string id, int reserved)
        {
            string folder = ExistingAdaptationFolder(id);
            IOnlineSyncServer connection = Server;
            List<string> names = new List<string>();
            List<byte[]> contents = new List<byte[]>();

            RaiseProgress(0);

            foreach (string file in DataFiles(folder))
            {
                names.Add(Path.GetFileName(file));
                contents.Add(File.ReadAllBytes(file));
            }

            int hresult = connection.UploadAdaptationData(id, File.ReadAllLines(Path.Combine(folder, InfoFileName))[1], names.ToArray(), contents.ToArray());

            if (hresult != 0)
                throw new COMException("The server refused adaptation data " + id, hresult);

            Directory.Delete(folder, true);
            RaiseProgress(100);
        }

        public void DeleteAdaptationData(string id)
        {
            Directory.Delete(ExistingAdaptationFolder(id), true);
        }

        private IOnlineSyncServer Server
        {
            get
            {
                if (dataRoot == null)
                    throw new COMException("The sync client is not open", E_NOT_OPEN);
                if (server == null)
                    throw new COMException("The sync client is not connected", E_NOT_CONNECTED);
                return server;
            }
        }

        private string LocalPath(string path)
        {
            if (dataRoot == null)
                throw new COMException("The sync client is not open", E_NOT_OPEN);
            return Path.Combine(dataRoot, path.Replace('/', Path.DirectorySeparatorChar));
        }

        private string AdaptationFolder(string jobId)
        {
            return Path.Combine(LocalPath("adaptation"), jobId);
        }

        private string ExistingAdaptationFolder(string id)
        {
            string folder = AdaptationFolder(id);
            if (!File.Exists(Path.Combine(folder, InfoFileName)))
                throw new COMException("Unknown adaptation data " + id, E_UNKNOWN_ADAPTATION_DATA);
            return folder;
        }

        private static IEnumerable<string> DataFiles(string folder)
        {
            foreach (string file in Directory.GetFiles(folder))
            {
                if (Path.GetFileName(file) != InfoFileName)
                    yield return file;
            }
        }

        private void RaiseProgress(int progress)
        {
            OnProgressEventHandler handler = OnProgress;
            if (handler != null)
                handler(progress);
        }

        /// <summary>
        /// MD5 of the bytes in lower-case hex, as the server computes it for SContentItem.hash.
        /// </summary>
        public static string Hash(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        private sealed class AdaptationDataInfo : IAdaptationDataInfo
        {
            public int Size { get; set; }
            public string User { get; set; }
        }
    }
}
