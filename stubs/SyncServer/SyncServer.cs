/*
 * STAND-IN for the outside sync server: serves the contract that SmIaWCFSyncServerProxy calls, on
 * this machine, from a data folder laid out as:
 *   version.txt                               the server version; without it GetServerVersion faults
 *   users/<user>/<LanguageId>/...             a user's data (SYNC_USER_DATA)
 *   languages/<LanguageId>/tools/...          tools resources (SYNC_TOOLS_RESOURCES)
 *   languages/<LanguageId>/contexts/<conText>/...  LM training data of a conText (SYNC_LM_TRAINING)
 *   jobs/<jobId>                              a job the server knows, holding the user it belongs to
 *   adaptation/<jobId>/...                    adaptation data uploaded to the server
 * Every answer is computed from that folder and from what the server was sent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;

using TalleRia.InterActive.Internal;
using TalleRia.Interop.SmIa;
using TalleRia.Interop.SmIaDataSynchronization;
using TalleRia.Interop.SmIaOnlineSyncClient;

namespace TalleRia.InterActive.SyncServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public sealed class SyncServer : ISmIaWCFSyncServer, IDisposable
    {
        public const int E_NO_JOBS_SESSION = unchecked((int)0x80320001);
        public const int E_STORAGE = unchecked((int)0x8032000C);
        public const int E_WRONG_USER = unchecked((int)0x80320195);
        public const int E_ALREADY_UPLOADED = unchecked((int)0x80320197);
        public const int E_UNKNOWN_JOB = unchecked((int)0x80320199);

        private readonly string dataFolder;
        private readonly List<SessionType> openSessions = new List<SessionType>();
        private ServiceHost host;

        /// <summary>Names of the Prepare calls received, in order.</summary>
        public List<string> PrepareCalls { get; private set; }

        /// <summary>The statistics received, in order.</summary>
        public List<SyncStatistics> Statistics { get; private set; }

        /// <summary>Sessions opened and not yet closed.</summary>
        public int OpenSessions { get { return openSessions.Count; } }

        public SyncServer(string dataFolder)
        {
            this.dataFolder = dataFolder;
            PrepareCalls = new List<string>();
            Statistics = new List<SyncStatistics>();
        }

        /// <summary>
        /// Listens on localhost at the given port.
        /// </summary>
        public void Start(int port)
        {
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(ISmIaWCFSyncServer), SmIaWCFSyncServerProxy.CreateBinding(), SmIaWCFSyncServerProxy.Address("localhost", port));
            host.Open();
        }

        public void Dispose()
        {
            if (host != null)
                host.Abort();
            host = null;
        }

        public int GetServerVersion()
        {
            string file = FullPath("version.txt");
            if (!File.Exists(file))
                throw new FaultException("This server does not tell its version");
            return int.Parse(File.ReadAllText(file).Trim());
        }

        public void OpenSession(SessionType sessionType)
        {
            openSessions.Add(sessionType);
        }

        public void CloseSession()
        {
            if (openSessions.Count != 0)
                openSessions.RemoveAt(openSessions.Count - 1);
        }

        public bool PrepareUserSync(string user)
        {
            PrepareCalls.Add("PrepareUserSync");
            return openSessions.Count != 0 && Directory.Exists(FullPath("users/" + user));
        }

        public bool PrepareUserSync2(string user, ref SInputChannel inputChannel, LanguageId languageId)
        {
            RequireVersion(2);
            PrepareCalls.Add("PrepareUserSync2");
            return openSessions.Count != 0 && Directory.Exists(FullPath(UserFolder(user, languageId)));
        }

        public bool PrepareUserSync3(string user, ref SInputChannel inputChannel, LanguageId languageId, string conText)
        {
            RequireVersion(3);
            PrepareCalls.Add("PrepareUserSync3");
            return openSessions.Count != 0 && Directory.Exists(FullPath(UserFolder(user, languageId))) &&
                Directory.Exists(FullPath(ConTextFolder(languageId, conText)));
        }

        public bool PreparePhoneticTranscriberSync(LanguageId languageId, string conText)
        {
            PrepareCalls.Add("PreparePhoneticTranscriberSync");
            return openSessions.Count != 0 && Directory.Exists(FullPath("languages/" + languageId)) &&
                (string.IsNullOrEmpty(conText) || Directory.Exists(FullPath(ConTextFolder(languageId, conText))));
        }

        public LanguageId QueryConTextLanguage(string conText)
        {
            foreach (LanguageId languageId in Enum.GetValues(typeof(LanguageId)))
            {
                if (Directory.Exists(FullPath(ConTextFolder(languageId, conText))))
                    return languageId;
            }
            return LanguageId.LID_NONE;
        }

        public void UpdateStatistics(SyncStatistics statistics)
        {
            Statistics.Add(statistics);
        }

        /// <summary>
        /// The folders that the sync flags cover, and every folder and file below them.
        /// </summary>
        public SContentItem[] GetContent(int syncFlags, string user, LanguageId languageId, string conText)
        {
            List<SContentItem> items = new List<SContentItem>();

            if ((syncFlags & (int)SyncFlags.SYNC_USER_DATA) != 0 && !string.IsNullOrEmpty(user))
                AddFolder(items, UserFolder(user, languageId));
            if ((syncFlags & (int)SyncFlags.SYNC_TOOLS_RESOURCES) != 0)
                AddFolder(items, "languages/" + languageId + "/tools");
            if ((syncFlags & (int)SyncFlags.SYNC_LM_TRAINING) != 0 && !string.IsNullOrEmpty(conText))
                AddFolder(items, ConTextFolder(languageId, conText));

            return items.ToArray();
        }

        public byte[] Download(string path)
        {
            return File.ReadAllBytes(FullPath(path));
        }

        /// <summary>
        /// Takes adaptation data for a job the server knows, inside a jobs session, from the job's
        /// user, once. Returns 0 or the HRESULT of the refusal.
        /// </summary>
        public int UploadAdaptationData(string jobId, string user, string[] fileNames, byte[][] contents)
        {
            string job = FullPath("jobs/" + jobId);
            string folder = FullPath("adaptation/" + jobId);

            if (openSessions.Count == 0 || openSessions[openSessions.Count - 1] != SessionType.STYPE_JOBS)
                return E_NO_JOBS_SESSION;
            if (!File.Exists(job))
                return E_UNKNOWN_JOB;
            if (Directory.Exists(folder))
                return E_ALREADY_UPLOADED;
            if (File.ReadAllText(job).Trim() != user)
                return E_WRONG_USER;

            try
            {
                Directory.CreateDirectory(folder);
                for (int i = 0; i < fileNames.Length; i++)
                    File.WriteAllBytes(Path.Combine(folder, Path.GetFileName(fileNames[i])), contents[i]);
            }
            catch (IOException)
            {
                return E_STORAGE;
            }

            return 0;
        }

        private void RequireVersion(int version)
        {
            if (GetServerVersion() < version)
                throw new FaultException("Not offered by server version " + GetServerVersion());
        }

        private void AddFolder(List<SContentItem> items, string path)
        {
            string full = FullPath(path);
            if (!Directory.Exists(full))
                return;

            items.Add(new SContentItem { path = path });

            foreach (string file in Directory.GetFiles(full))
            {
                byte[] data = File.ReadAllBytes(file);
                items.Add(new SContentItem { path = path + "/" + Path.GetFileName(file), size = data.Length, hash = OnlineSyncClientClass.Hash(data) });
            }

            foreach (string folder in Directory.GetDirectories(full))
                AddFolder(items, path + "/" + Path.GetFileName(folder));
        }

        private static string UserFolder(string user, LanguageId languageId)
        {
            return "users/" + user + "/" + languageId;
        }

        private static string ConTextFolder(LanguageId languageId, string conText)
        {
            return "languages/" + languageId + "/contexts/" + conText;
        }

        private string FullPath(string path)
        {
            return Path.Combine(dataFolder, path.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
