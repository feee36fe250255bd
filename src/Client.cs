/*
 * Keeps a local speech-recognition cache in step with a sync server, using a COM synchronization
 * client (iaSynchClient) and a WCF server proxy (serverProxy). A caller first opens the component
 * with an address list or an XML configuration, which fills serverList and calls
 * InitIASynchClient. The server connection is opened lazily by InitServer the first time a sync
 * needs it, and the server version it reports picks which PrepareUserSync variant is called.
 * Readiness checks ask for sync info and report whether any entry needs an update; the synchronize
 * methods choose a read-only or default session from that answer, prepare the server and then run
 * the COM download. Adaptation data is registered locally and uploaded later, with failed ids
 * parked in a time-stamped map until a configured delay passes, while statistics counters build up
 * and are sent to the server and reset after each operation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

using SmIa = TalleRia.Interop.SmIa;
using SmIaDataSynchronization = TalleRia.Interop.SmIaDataSynchronization;
using SmIaOnlineSyncClient = TalleRia.Interop.SmIaOnlineSyncClient;
using SmIaDataSyncCommon = TalleRia.InterActive.Internal;

namespace TalleRia.InterActive.DataSync
{
    [Guid("B55AA1E2-EF20-4BFB-9550-6051D317C0D6")]
    [ProgId("SmIaDataSyncClient.Client")]
    [Description("TalleRia SmIaDataSyncClient.Client: Client-side data synchronization component")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed partial class Client : IClient, IDisposable
    {
        /// <summary>
        /// logger
        /// </summary>
        internal const string moduleName = "DataSync.Client";
        /// <summary>
        /// Monitor for most instance entry points. C# lock is re-entrant on the same thread, so
        /// nested calls such as Synchronize calling IsReadyForSpeechRecognitionInt, or
        /// SynchronizeForInitialTraining calling IsReadyForInitialTraining, take it again without
        /// deadlocking.
        /// </summary>
        private Object lockObject = new Object();

        /// <summary>
        /// COM synchronization client; while it is null, the readiness and sync paths throw
        /// DataSyncException InvalidUsage with "SynchClient not initialized". Passed to the static
        /// InitServer so that the chosen proxy is connected to it.
        /// </summary>
        private SmIaOnlineSyncClient.OnlineSyncClientClass iaSynchClient = null;
        /// <summary>
        /// Null until the first InitServer succeeds. Readiness checks accept null and then skip
        /// sessions and statistics, while sync methods call InitServer when it is null.
        /// </summary>
        private SmIaDataSyncCommon.SmIaWCFSyncServerProxy serverProxy = null;
        /// <summary>
        /// Zero means unknown, because the version query failed or has not run. A non-zero value is
        /// needed before UpdateStatistics sends anything, and the value picks the PrepareUserSync
        /// variant: above 1 uses PrepareUserSync2 and above 2 uses PrepareUserSync3.
        /// </summary>
        private int _serverVersion = 0;
        /// <summary>
        /// Set by OpenForCache or OpenForCacheWithConfigFile; its order is the order in which
        /// InitServer tries servers.
        /// </summary>
        private SmIaDataSyncCommon.SServerData[] serverList = null;
        /// <summary>
        /// Maps an adaptation data id to the local time its upload failed in a way that should be
        /// retried later. Ids present here are skipped by the upload loop until
        /// CleanAdaptationDataProblemTimes drops entries older than WaitingTime.
        /// </summary>
        private Dictionary<string, DateTime> adaptationDataProblemTimes = new Dictionary<string, DateTime>();
        /// <summary>
        /// Counters that build up during one operation, are pushed to the server by
        /// UpdateStatistics and then zeroed by ResetStatistics.
        /// </summary>
        private SmIaDataSyncCommon.SyncStatistics _syncStatistics;

        /// <summary>
        /// Get the first accessible server from a list of server addresses
        /// </summary>
        /// <remarks>
        /// Used if different addresses exist in the sites LAN and WAN.
        /// The application can determine the network it is in by determining the accessible server.
        /// </remarks>
        /// <param name="addressList">List of server addresses</param>
        /// <returns>First accessible server address from the given address list</returns>
        public static string GetFirstAccessibleServer(string[] addressList)
        {
            // A null list is logged as "null" so that String.Join does not fail before
            // ProcessConnectionArguments can reject it with its own ArgumentException.
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "GetFirstAccessibleServer", addressList == null ? "null" : String.Join(",", addressList)))
            {
                // Passing a null COM client makes InitServer only open a channel, so the call
                // tests reachability without connecting the sync client. A list that is empty or
                // has an entry without a colon throws ArgumentException before any network
                // attempt.
                KeyValuePair<SmIaDataSyncCommon.SmIaWCFSyncServerProxy, string> serverAddress = InitServer(ProcessConnectionArguments(addressList), null);

                if (serverAddress.Key != null)
                {
                    // The proxy serves only as a probe and is closed at once. The caller gets the
                    // "name:port" string built in InitServer, for example "srv1:8080" for the
                    // first server that answered.
                    serverAddress.Key.Close();

                    return serverAddress.Value;
                }
                else
                {
                    logger.LogInfo("There were not any accessible server!");
                    // Reached only after all three passes over the list have failed; a
                    // SecurityException would have thrown instead.
                    return null;
                }
            }
        }

        /// <summary>
        /// Get the first accessible server from an XML configuration
        /// </summary>

        public static string GetFirstAccessibleServer(string configFileName)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "GetFirstAccessibleServer"))
            {
                // The server list comes from XmlConfiguration; a null or empty list read from the
                // file makes InitServer throw DataSyncException InvalidUsage.
                KeyValuePair<SmIaDataSyncCommon.SmIaWCFSyncServerProxy, string> serverAddress = InitServer(ProcessConnectionArguments(configFileName), null);

                if (serverAddress.Key != null)
                {
                    serverAddress.Key.Close();

                    return serverAddress.Value;
                }
                else
                {
                    logger.LogInfo("There were not any accessible server!");
                    return null;
                }
            }
        }

        #region SmIaDataSyncClient.IClient implementation

        /// <summary>
        /// Zeroes every counter and clears the user so that each send carries only what happened
        /// since the previous one. Called by the constructor and at the end of every
        /// UpdateStatistics.
        /// </summary>
        private void ResetStatistics()
        {
            _syncStatistics._errors = 0;
            _syncStatistics._warnings = 0;
            _syncStatistics._sessions = 0;
            _syncStatistics._queries = 0;
            _syncStatistics._connects = 0;
            _syncStatistics._users = 0;
            _syncStatistics._uploadSize = 0;
            _syncStatistics._downloadSize = 0;
            _syncStatistics._jobs = 0;
            _syncStatistics._user = "";
        }

        /// <summary>
        /// Sends the counters only when a proxy exists and the server version is non-zero. A failed
        /// send is logged and swallowed so that statistics never break a sync, and the counters are
        /// reset either way, so counts from a skipped or failed send are lost.
        /// </summary>
        private void UpdateStatistics()
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "UpdateStatistics"))
            {
                if (serverProxy != null && _serverVersion != 0)
                {
                    try
                    {
                        serverProxy.UpdateStatistics(_syncStatistics);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("UpdateStatiscics failed. " + ex.ToString());
                    }
                }

                // Runs even when nothing was sent, for example while _serverVersion is 0, so
                // counters never carry over into the next operation.
                ResetStatistics();
            }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public Client()
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "Client"))
            {
                // The constructor makes no connection. The caller must call one of the
                // OpenForCache methods, and the server is contacted only when a sync first needs
                // it.
                ResetStatistics();
            }
        }

        /// <summary>
        /// Convert an SInputChannel struct to a string 
        /// </summary>
        /// <param name="channel"></param>
        /// <returns></returns>
        private static string ChannelToString(SmIa.SInputChannel channel)
        {
            // Log text for a channel, for example "(type|bw|res)" built from the three enum
            // values.
            return string.Format("({0}|{1}|{2})", channel.type, channel.bw, channel.res);
        }

        /// <summary>
        /// Initialize a suitable server instance connection - static variant for temporary access (e.g. GetFirstAccessibleServer())
        /// </summary>
        /// <returns>server connection and server address</returns>

        private static KeyValuePair<SmIaDataSyncCommon.SmIaWCFSyncServerProxy, string> InitServer(SmIaDataSyncCommon.SServerData[] serverList, SmIaOnlineSyncClient.OnlineSyncClientClass iaSynchClient)
        {
            // Shared connection logic for the probe path (null client) and the instance path (COM
            // client given). It returns the open proxy with its "name:port", or a pair of nulls
            // when every attempt fails.
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "static InitServer"))
            {
                // Guards both the probe path and the instance path, including a null serverList
                // when OpenForCache was never called.
                if (serverList == null || serverList.Length == 0)
                    throw new DataSyncException(DataSyncError.InvalidUsage, "Incorrect settings!");

                // One proxy object is reused for every attempt; a failed Open on one address is
                // followed by Open on the next address using the same instance.
                SmIaDataSyncCommon.SmIaWCFSyncServerProxy server = new SmIaDataSyncCommon.SmIaWCFSyncServerProxy();

                // Up to three passes over the whole list, in list order. With servers A and B the
                // order is A, B, A, B, A, B (at most six attempts), and the first success returns
                // at once.
                for (int numberOfRetries = 0; numberOfRetries < 3; ++numberOfRetries)
                {
                    foreach (SmIaDataSyncCommon.SServerData serverData in serverList)
                    {
                        try
                        {
                            // With a COM client the proxy is opened and the client connects
                            // through it; without one, only a channel is opened for the
                            // reachability probe.
                            if (iaSynchClient != null)
                            {
                                server.Open(serverData.name, serverData.port);
                                iaSynchClient.Connect(server);
                            }
                            else
                            {
                                server.OpenChannel(serverData.name, serverData.port);
                            }

                            // The address string is built from the configured name and port, not
                            // read back from the connection.
                            return new KeyValuePair<SmIaDataSyncCommon.SmIaWCFSyncServerProxy, string>(server, serverData.name + ":" + serverData.port);
                        }
                        catch (System.Security.SecurityException secEx)
                        {
                            // A security failure stops all remaining attempts at once instead of
                            // trying the next server, and is wrapped as SecurityViolation.
                            throw new DataSyncException(DataSyncError.SecurityViolation, "It is possible that DataSync was started from a remote location", secEx);
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is logged at info level only and the loop moves on
                            // to the next address.
                            logger.LogInfo(ex.ToString());
                        }
                    }
                }

                server = null;
                logger.LogInfo("Failed to open connection");
                // Callers test Key for null: the public probe returns null and the instance
                // InitServer throws NetworkProblem.
                return new KeyValuePair<SmIaDataSyncCommon.SmIaWCFSyncServerProxy, string>(null, null);
            }
        }
        /// <summary>
        /// Initialize a suitable server instance connection
        /// </summary>

        private void InitServer()
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "InitServer"))
            {
                // Uses the stored serverList and the COM client, so the client ends up connected
                // to the first reachable server. Only the proxy is kept here; the address string
                // is dropped.
                serverProxy = InitServer(serverList, iaSynchClient).Key;

                if (serverProxy == null)
                    throw new DataSyncException(DataSyncError.NetworkProblem, "Failed to open connection");

                // Reset before the query so that a failed query leaves 0 and not the version of an
                // earlier connection.
                _serverVersion = 0;

                try
                {
                    // A failure here is tolerated. Version 0 then selects the oldest
                    // PrepareUserSync call and stops UpdateStatistics from sending.
                    _serverVersion = serverProxy.GetServerVersion();
                }
                catch (Exception ex)
                {
                    logger.LogError("SmIaWCFSyncServerProxy.GetServerVersion failed. " + ex.ToString());
                    _serverVersion = 0;
                }

                logger.LogInfo("server version = " + _serverVersion.ToString());

                // Sends whatever counters have built up since the last reset, if the version is
                // known, and starts a fresh count for the new connection.
                UpdateStatistics();
            }
        }

        /// <summary>
        /// Turns "host:port" strings into SServerData entries in the same order; the probe and
        /// OpenForCache both use it.
        /// </summary>
        private static SmIaDataSyncCommon.SServerData[] ProcessConnectionArguments(string[] addressList)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "ProcessConnectionArguments", addressList == null ? "null" : String.Join(",", addressList)))
            {
                // An empty or null list is rejected here, before InitServer, so the caller gets
                // ArgumentException instead of DataSyncException.
                if (addressList == null || addressList.Length == 0)
                {
                    string errorMsg = "Invalid address list";
                    logger.LogError(errorMsg);
                    throw new ArgumentException(errorMsg);
                }

                // One entry per address. Any single bad address aborts the whole list with no
                // partial result.
                SmIaDataSyncCommon.SServerData[] serverList = new SmIaDataSyncCommon.SServerData[addressList.Length];
                int i = 0;

                foreach (string address in addressList)
                {
                    // Only the presence of a colon is checked: "host:8080" passes and "host"
                    // throws. Splitting host and port is left to DataSyncHelper.
                    if (address.IndexOf(':') < 0)
                    {
                        string errorMsg = "Invalid address (port missing)";
                        logger.LogError(errorMsg);
                        throw new ArgumentException(errorMsg);
                    }

                    SmIaDataSyncCommon.SServerData serverData;

                    serverData.name = SmIaDataSyncCommon.DataSyncHelper.AddressWithoutPort(address);
                    serverData.port = SmIaDataSyncCommon.DataSyncHelper.Port(address);
                    // Plain addresses carry no alias or patterns, so these fields stay null.
                    serverData.alias = null;
                    serverData.name_pattern = null;
                    serverData.address_pattern = null;

                    serverList[i++] = serverData;
                }

                return serverList;
            }
        }
        /// <summary>
        /// Processes the connection parameters
        /// </summary>

        private static SmIaDataSyncCommon.SServerData[] ProcessConnectionArguments(string configFileName)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "ProcessConnectionArguments", configFileName))
            {
                // Only null and "" are rejected; whether the file exists is left to
                // XmlConfiguration.
                if (configFileName == null || configFileName == "")
                {
                    string errorMesg = "Invalid configuration file";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }

                SmIaDataSyncCommon.XmlConfiguration xmlConfig = new SmIaDataSyncCommon.XmlConfiguration(configFileName);
                SmIaDataSyncCommon.SServerData[] serverList = null;

                // The list is returned as read, even if null or empty; InitServer rejects it later
                // with InvalidUsage.
                xmlConfig.GetServerList(out serverList);

                return serverList;
            }
        }

        /// <summary>
        /// Open the synch session for the cache use-case
        /// </summary>
        /// <remarks>
        /// The SmIaDataSync server address can be given explicitely in a list for server redundancy
        /// Global clock difference is retrieved from first accessible server
        /// </remarks>
        /// <param name="addressList">array of smIaDataSyncServer addresses: name:port</param>
        /// <param name="connectionString">ODBC connection string to cache DB</param>
        /// <param name="dataRoot">local directory to save training and adaptation data to</param>

        public void OpenForCache(string[] addressList, string dataRoot, string connnectionString)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "OpenForCache", addressList == null ? "null" : String.Join(",", addressList)))
            {
                // Both strings are checked before serverList is replaced, so a bad argument leaves
                // the previous list in place.
                if (connnectionString == null || connnectionString == "")
                {
                    string errorMesg = "Invalid connection string";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }

                if (dataRoot == null || dataRoot == "")
                {
                    string errorMesg = "Invalid data root";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }

                // Only the address list is stored here; no server is contacted until InitServer
                // runs on the first sync.
                serverList = ProcessConnectionArguments(addressList);

                // Data root and connection string go to InitIASynchClient; readiness and sync
                // calls need iaSynchClient to be non-null afterwards.
                InitIASynchClient(dataRoot, connnectionString);
            }
        }

        /// <summary>
        /// Open the synch session for the cache use-case
        /// </summary>
        /// <remarks>
        /// Global clock difference is retrieved from first accessible server
        /// </remarks>
        /// <param name="configFileName">path and filename of XML configuration</param>
        /// <param name="connectionString">ODBC connection string to cache DB</param>
        /// <param name="dataRoot">local directory to save training and adaptation data to</param>

        public void OpenForCacheWithConfigFile(string configFileName, string dataRoot, string connnectionString)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "OpenForCacheWithConfigFile", configFileName))
            {
                if (dataRoot == null || dataRoot == "")
                {
                    string errorMesg = "Invalid data root";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }
                if (connnectionString == null || connnectionString == "")
                {
                    string errorMesg = "Invalid connection string";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }
                // Unlike OpenForCache, the list replacement and client setup here run under the
                // lock.
                lock (lockObject)
                {
                    serverList = ProcessConnectionArguments(configFileName);

                    InitIASynchClient(dataRoot, connnectionString);
                }
            }
        }

        #endregion

        ~Client()
        {
            // A finalizer runs on the finalizer thread, so Dispose(false) only logs and does not
            // touch the COM objects.
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "~Client"))
            {
                Dispose(false);
            }
        }

        /// <summary>
        /// Validation shared by the readiness checks and Synchronize. It throws InvalidUsage when
        /// the COM client is missing and ArgumentException for an empty user or when the channel
        /// type, bandwidth or resolution is UNKNOWN or INVALID.
        /// </summary>
        private void PrepareReadyCheck(string user, SmIa.SInputChannel channel)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "PrepareReadyCheck", string.Format("{0}, {1}", user, ChannelToString(channel))))
            {
                if (iaSynchClient == null)
                {
                    string errorMesg = "SynchClient not initialized";
                    logger.LogError(errorMesg);
                    throw new DataSyncException(DataSyncError.InvalidUsage, errorMesg);
                }

                if (user == "" || user == null)
                {
                    string errorMsg = "Invalid user";
                    logger.LogError(errorMsg);
                    throw new ArgumentException(errorMsg);
                }

                // All three channel parts must be valid; a single UNKNOWN or INVALID value rejects
                // the whole channel.
                if (channel.type == SmIa.InputChannelId.ID_INVALID || channel.type == SmIa.InputChannelId.ID_UNKNOWN ||
                    channel.bw == SmIa.Bandwidth.UNKNOWN || channel.bw == SmIa.Bandwidth.INVALID ||
                    channel.res == SmIa.Resolution.UNKNOWN || channel.res == SmIa.Resolution.INVALID)
                {
                    string errorMesg = "Invalid input channel";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }
            }
        }

        /// <summary>
        /// Returns true only when no sync-info entry for the user's data has STATF_UPDATE_REQUIRED.
        /// Validation errors from PrepareReadyCheck propagate because they occur before the try,
        /// while any later exception is logged as a warning and yields false, which makes callers
        /// run a full sync.
        /// </summary>
        public bool IsReadyForInitialTraining(string user, SmIa.SInputChannel channel, SmIa.LanguageId languageId)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "IsReadyForInitialTraining", string.Format("{0}, {1}, {2}", user, ChannelToString(channel), languageId.ToString())))
            {
                lock (lockObject)
                {
                    this.PrepareReadyCheck(user, channel);

                    bool ready = true;

                    try
                    {
                        // Without a proxy the check runs only through the COM client, and no
                        // session or statistics are touched.
                        if (serverProxy != null)
                        {
                            serverProxy.OpenSession(SmIaDataSyncCommon.SessionType.STYPE_DEFAULT);
                        }

                        // Only user data is asked for; there is no conText (null) and the last
                        // argument is 0, as in the other GetSyncInfo calls.
                        SmIaDataSynchronization.SSyncInfo[] syncInfo = iaSynchClient.GetSyncInfo((int)SmIaDataSynchronization.SyncFlags.SYNC_USER_DATA, user, ref channel, languageId, null, 0);

                        for (int i = 0; i < syncInfo.Length; i++)
                        {
                            // Bit test: an entry whose statusFlags has this bit together with
                            // other bits still counts as needing an update, and the first such
                            // entry ends the scan.
                            if ((syncInfo[i].statusFlags & (int)SmIaDataSynchronization.StatusFlags.STATF_UPDATE_REQUIRED) == (int)SmIaDataSynchronization.StatusFlags.STATF_UPDATE_REQUIRED)
                            {
                                ready = false;
                                break;
                            }
                        }

                        if (serverProxy != null)
                        {
                            // The query is counted only when a server is connected, matching the
                            // condition under which the counters are sent.
                            ++_syncStatistics._queries;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any failure, including a failed OpenSession, is reported as not ready,
                        // not as an error.
                        ready = false;
                        logger.LogWarning("Failed to get synch info. " + exception.ToString());
                    }
                    finally
                    {
                        // Runs after success and after failure alike: statistics are sent and
                        // reset, then the session is closed.
                        if (serverProxy != null)
                        {
                            UpdateStatistics();
                            serverProxy.CloseSession();
                        }
                    }

                    return ready;
                }
            }
        }

        /// <summary>
        /// An empty conText checks tool resources and a non-empty one checks language-model
        /// training data for that conText. The null-client check sits inside the try, so an
        /// uninitialized client yields false here instead of an exception.
        /// </summary>
        public bool IsReadyForPhoneticTranscription(SmIa.LanguageId languageId, string conText)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "IsReadyForPhoneticTranscription", string.Format("{0}, {1}",languageId.ToString(), conText)))
            {
                lock (lockObject)
                {
                    bool ready = true;

                    try
                    { 
                        if (iaSynchClient == null)
                        {
                            string errorMesg = "SynchClient not initialized";
                            logger.LogError(errorMesg);
                            throw new DataSyncException(DataSyncError.InvalidUsage, errorMesg);
                        }

                        if (serverProxy != null)
                        {
                            serverProxy.OpenSession(SmIaDataSyncCommon.SessionType.STYPE_DEFAULT);
                        }

                        // This check has no user or channel, so an empty user and a default
                        // channel are passed.
                        SmIa.SInputChannel channel = new SmIa.SInputChannel();
                        SmIaDataSynchronization.SSyncInfo[] syncInfo;
                        // The same choice of flag is made in SynchronizeForPhoneticTranscription,
                        // so the check and the sync cover the same data.
                        if (string.IsNullOrEmpty(conText))
                        {
                            syncInfo = iaSynchClient.GetSyncInfo((int)SmIaDataSynchronization.SyncFlags.SYNC_TOOLS_RESOURCES, "", ref channel, languageId, conText, 0);
                        }
                        else
                        {
                            syncInfo = iaSynchClient.GetSyncInfo((int)SmIaDataSynchronization.SyncFlags.SYNC_LM_TRAINING, "", ref channel, languageId, conText, 0);
                        }
                        for (int i = 0; i < syncInfo.Length; i++)
                        {
                            if ((syncInfo[i].statusFlags & (int)SmIaDataSynchronization.StatusFlags.STATF_UPDATE_REQUIRED) == (int)SmIaDataSynchronization.StatusFlags.STATF_UPDATE_REQUIRED)
                            {
                                ready = false;
                                break;
                            }
                        }

                        if (serverProxy != null)
                        {
                            ++_syncStatistics._queries;
                        }
                    }
                    catch (Exception exception)
                    {
                        ready = false;
                        logger.LogWarning("Failed to get synch info. " + exception.ToString());
                    }
                    finally
                    {
                        if (serverProxy != null)
                        {
                            UpdateStatistics();
                            serverProxy.CloseSession();
                        }
                    }

                    return ready;
                }
            }
        }

        /// <summary>
        /// Returns the conText's language when everything is current and LID_NONE otherwise. The
        /// COM client is asked for the conText's language first; LID_NONE there means the local
        /// cache cannot name it, so the result is not ready and no sync info is asked for.
        /// Otherwise every SYNC_ALL entry must be free of STATF_UPDATE_REQUIRED.
        /// </summary>
        private SmIa.LanguageId IsReadyForSpeechRecognitionInt(string user, SmIa.SInputChannel channel, string conText)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "IsReadyForSpeechRecognitionInt", string.Format("{0}, {1}, {2}", user, ChannelToString(channel), conText)))
            {
                // Checked before the lock and before PrepareReadyCheck, so an empty conText fails
                // without touching the COM client.
                if (conText == null || conText == "")
                {
                    string errorMesg = "Invalid ConText";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }

                lock (lockObject)
                {
                    // Starting at LID_NONE means an exception anywhere in the try returns "not
                    // ready".
                    SmIa.LanguageId ready = SmIa.LanguageId.LID_NONE;

                    this.PrepareReadyCheck(user, channel);

                    try
                    {
                        ready = iaSynchClient.QueryConTextLanguage(conText);

                        // A session is opened only when the language is known, but the finally
                        // below closes the session whenever a proxy exists.
                        if (ready != SmIa.LanguageId.LID_NONE)
                        {
                            if (serverProxy != null)
                            {
                                serverProxy.OpenSession(SmIaDataSyncCommon.SessionType.STYPE_DEFAULT);
                            }

                            SmIaDataSynchronization.SSyncInfo[] syncInfo = iaSynchClient.GetSyncInfo((int)SmIaDataSynchronization.SyncFlags.SYNC_ALL, user, ref channel, ready, conText, 0);

                            for (int i = 0; i < syncInfo.Length; i++)
                            {
                                if ((syncInfo[i].statusFlags & (int)SmIaDataSynchronization.StatusFlags.STATF_UPDATE_REQUIRED) == (int)SmIaDataSynchronization.StatusFlags.STATF_UPDATE_REQUIRED)
                                {
                                    // A known language with a pending update is turned back into
                                    // LID_NONE, so callers cannot tell "unknown conText" from
                                    // "update needed".
                                    ready = SmIa.LanguageId.LID_NONE;
                                    break;
                                }
                            }

                            if (serverProxy != null)
                            {
                                ++_syncStatistics._queries;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        ready = SmIa.LanguageId.LID_NONE;
                        logger.LogWarning("Failed to get synch info. " + exception.ToString());
                    }
                    finally
                    {
                        if (serverProxy != null)
                        {
                            UpdateStatistics();
                            serverProxy.CloseSession();
                        }
                    }

                    return ready;
                }
            }
        }

        public bool IsReadyForSpeechRecognition(string user, SmIa.SInputChannel inputChannel, string conText)
        {
            // Any language other than LID_NONE means ready; see IsReadyForSpeechRecognitionInt for
            // the cases that give LID_NONE.
            return IsReadyForSpeechRecognitionInt(user, inputChannel, conText) != SmIa.LanguageId.LID_NONE;
        }

        /// <summary>
        /// Connects lazily, then asks the server to prepare the user's data. With version 2 or more
        /// it sends channel and language through PrepareUserSync2; with 0 (unknown) or 1 it sends
        /// only the user. A false result throws ArgumentException.
        /// </summary>
        private void PrepareUserSync(string user, SmIa.SInputChannel inputChannel, SmIa.LanguageId languageId)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "PrepareUserSync", string.Format("{0}, {1}, {2}", user, ChannelToString(inputChannel), languageId.ToString())))
            {
                if (iaSynchClient == null)
                {
                    string errorMesg = "SynchClient not initialized";
                    logger.LogError(errorMesg);
                    throw new DataSyncException(DataSyncError.InvalidUsage, errorMesg);
                }

                // May throw NetworkProblem when no server answers, or InvalidUsage when no server
                // list was set.
                if (serverProxy == null)
                    this.InitServer();

                // get uncached db data (sent from server)
                bool ok = false;

                if (_serverVersion > 1)
                {
                    ok = serverProxy.PrepareUserSync2(user, ref inputChannel, languageId);
                }
                else
                {
                    ok = serverProxy.PrepareUserSync(user);
                }

                if (!ok)
                {
                    string errorMesg = "SynchPreparation failed";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }
            }
        }

        /// <summary>
        /// Same as PrepareUserSync with one more level: version 3 or more also sends the conText
        /// through PrepareUserSync3, version 2 uses PrepareUserSync2, and 0 or 1 use
        /// PrepareUserSync with only the user.
        /// </summary>
        private void PrepareUserSync3(string user, SmIa.SInputChannel inputChannel, SmIa.LanguageId languageId, string conText)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "Client::PrepareUserSync3", string.Format("{0}, {1}, {2}, {3}", user, ChannelToString(inputChannel), languageId.ToString(), conText)))
            {
                if (iaSynchClient == null)
                {
                    string errorMesg = "SynchClient not initialized";
                    logger.LogError(errorMesg);
                    throw new DataSyncException(DataSyncError.InvalidUsage, errorMesg);
                }

                if (serverProxy == null)
                    this.InitServer();

                // get uncached db data (sent from server)
                bool ok = false;

                if (_serverVersion > 2)
                {
                    ok = serverProxy.PrepareUserSync3(user, ref inputChannel, languageId, conText);
                }
                else if (_serverVersion > 1)
                {
                    ok = serverProxy.PrepareUserSync2(user, ref inputChannel, languageId);
                }
                else
                {
                    ok = serverProxy.PrepareUserSync(user);
                }

                if (!ok)
                {
                    string errorMesg = "SynchPreparation failed";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }
            }
        }

        /// <summary>
        /// Connects lazily and asks the server to prepare phonetic-transcriber data for the
        /// language and conText. This call is made whatever the server version, and a false result
        /// throws ArgumentException.
        /// </summary>
        private void PreparePhoneticTranscriberSync(SmIa.LanguageId languageId, string conText)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "PreparePhoneticTranscriberSync", string.Format("{0}, {1}", languageId.ToString(), conText)))
            {
                if (iaSynchClient == null)
                {
                    string errorMesg = "SynchClient not initialized";
                    logger.LogError(errorMesg);
                    throw new DataSyncException(DataSyncError.InvalidUsage, errorMesg);
                }

                if (serverProxy == null)
                    this.InitServer();

                // get uncached db data (sent from server)
                if (!serverProxy.PreparePhoneticTranscriberSync(languageId, conText))
                {
                    string errorMesg = "PreparePhoneticTranscriberSync failed";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }
            }
        }

        /// <summary>
        /// Chooses a read-only session when the user's data is already current and a default
        /// session otherwise. The readiness check opens and closes its own session first, so the
        /// session opened here is a separate one, and private Synchronize closes it in its finally.
        /// </summary>
        public void SynchronizeForInitialTraining(string user, SmIa.SInputChannel inputChannel, SmIa.LanguageId languageId)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "SynchronizeForInitialTraining", string.Format("{0}, {1}, {2}", user, ChannelToString(inputChannel), languageId.ToString())))
            {
                lock (lockObject)
                {
                    // use normal session in case nothing is to be synchronized
                    SmIaDataSyncCommon.SessionType session = SmIaDataSyncCommon.SessionType.STYPE_READONLY;

                    // Runs before InitServer, so on a client that has not connected yet the check
                    // runs without a server and reports only what the COM client knows.
                    if (!this.IsReadyForInitialTraining(user, inputChannel, languageId))
                    {
                        session = SmIaDataSyncCommon.SessionType.STYPE_DEFAULT;
                    }

                    // Lazy connect: this is where the first network connection of a sync is
                    // usually made.
                    if (serverProxy == null)
                        this.InitServer();

                    serverProxy.OpenSession(session);

                    // The server has to be prepared inside the open session, before the COM
                    // download below asks it for data. A failed preparation closes the session
                    // here, as private Synchronize is not reached.
                    try
                    {
                        this.PrepareUserSync(user, inputChannel, languageId);
                    }
                    catch
                    {
                        serverProxy.CloseSession();
                        throw;
                    }

                    // An empty conText is passed because user-data sync is not tied to a conText.
                    this.Synchronize((int)SmIaDataSynchronization.SyncFlags.SYNC_USER_DATA, user, inputChannel, languageId, "", "Synchronization for Initial Training failed!");
                }
            }
        }

        /// <summary>
        /// Phonetic-transcription sync follows the same order as initial training: readiness check,
        /// session type, lazy connect, open session, prepare, then the COM download.
        /// </summary>
        public void SynchronizeForPhoneticTranscription(SmIa.LanguageId languageId, string conText)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "SynchronizeForPhoneticTranscription", string.Format("{0}, {1}", languageId.ToString(), conText)))
            {
                lock (lockObject)
                {
                    if (iaSynchClient == null)
                    {
                        string errorMesg = "SynchClient not initialized";
                        logger.LogError(errorMesg);
                        throw new DataSyncException(DataSyncError.InvalidUsage, errorMesg);
                    }

                    // use normal session in case nothing is to be synchronized
                    SmIaDataSyncCommon.SessionType session = SmIaDataSyncCommon.SessionType.STYPE_READONLY;

                    // False makes the session a default one. The readiness check itself turns an
                    // exception into false, so a failed check also leads to a default session.
                    if (!this.IsReadyForPhoneticTranscription(languageId, conText))
                    {
                        session = SmIaDataSyncCommon.SessionType.STYPE_DEFAULT;
                    }

                    if (serverProxy == null)
                        this.InitServer();

                    serverProxy.OpenSession(session);

                    // A failed preparation closes the session here, as private Synchronize is not
                    // reached.
                    try
                    {
                        PreparePhoneticTranscriberSync(languageId, conText);
                    }
                    catch
                    {
                        serverProxy.CloseSession();
                        throw;
                    }

                    // Empty user and default channel, as in IsReadyForPhoneticTranscription.
                    SmIa.SInputChannel channel = new SmIa.SInputChannel();
                    if (string.IsNullOrEmpty(conText))
                    {
                        this.Synchronize((int)SmIaDataSynchronization.SyncFlags.SYNC_TOOLS_RESOURCES, "", channel, languageId, conText, "Synchronization for Initial Training failed!");
                    }
                    else
                    {
                        this.Synchronize((int)SmIaDataSynchronization.SyncFlags.SYNC_LM_TRAINING, "", channel, languageId, conText, "Synchronization for Initial Training failed!");
                    }
                }
            }
        }

        /// <summary>
        /// Full sync for a user, channel and conText. The language is taken from the local cache
        /// when everything is current, otherwise asked from the server before and after
        /// preparation; the session type follows the readiness result.
        /// </summary>
        public void Synchronize(string user, SmIa.SInputChannel channel, string conText)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "Synchronize", string.Format("{0}, {1}, {2}", user, ChannelToString(channel), conText)))
            {
                if (conText == null || conText == "")
                {
                    string errorMesg = "Invalid ConText";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }

                lock (lockObject)
                {
                    // The same checks run again inside IsReadyForSpeechRecognitionInt; this first
                    // call makes bad arguments throw before any readiness work.
                    this.PrepareReadyCheck(user, channel);

                    // use normal session in case nothing is to be synchronized
                    SmIaDataSyncCommon.SessionType session = SmIaDataSyncCommon.SessionType.STYPE_READONLY;

                    // test if anything is needed
                    SmIa.LanguageId rLanguageId = this.IsReadyForSpeechRecognitionInt(user, channel, conText);

                    // LID_NONE covers a pending update, a conText unknown to the local cache and a
                    // failed check; all three get a default session.
                    if (rLanguageId == SmIa.LanguageId.LID_NONE)
                    {
                        session = SmIaDataSyncCommon.SessionType.STYPE_DEFAULT;
                    }

                    if (serverProxy == null)
                        this.InitServer();

                    serverProxy.OpenSession(session);

                    // The server is asked for the language only when the local cache could not
                    // give it. A failure is only logged and LID_NONE is passed on to
                    // PrepareUserSync3.
                    if (rLanguageId == SmIa.LanguageId.LID_NONE)
                    {
                        try
                        {
                            rLanguageId = serverProxy.QueryConTextLanguage(conText);
                        }
                        catch (Exception exception)
                        {
                            logger.LogError("QueryConTextLanguage failed. " + exception.ToString());
                        }
                    }

                    // Preparation runs before the second language query; with a server below
                    // version 3 the conText is not sent at all. A failure here or in the second
                    // query closes the session, as private Synchronize is not reached.
                    try
                    {
                        this.PrepareUserSync3(user, channel, rLanguageId, conText);
                    }
                    catch
                    {
                        serverProxy.CloseSession();
                        throw;
                    }

                    // Second attempt after preparation. This time a failure is rethrown, ending
                    // the sync before any download.
                    if (rLanguageId == SmIa.LanguageId.LID_NONE)
                    {
                        try
                        {
                            rLanguageId = serverProxy.QueryConTextLanguage(conText);
                        }
                        catch (Exception exception)
                        {
                            logger.LogError("QueryConTextLanguage failed. " + exception.ToString());
                            serverProxy.CloseSession();
                            throw;
                        }
                    }

                    // SYNC_ALL with the language found above; private Synchronize closes the
                    // session opened earlier in this method.
                    this.Synchronize((int)SmIaDataSynchronization.SyncFlags.SYNC_ALL, user, channel, rLanguageId, conText, "Synchronization failed!");
                }
            }
        }

        /// <summary>
        /// Expects serverProxy to be connected and a session open, because its finally always sends
        /// statistics and closes the session. It adds the planned transfer sizes from GetSyncInfo
        /// before downloading, so the sizes are counted even when the download then fails.
        /// </summary>
        private void Synchronize(int syncType, string user, SmIa.SInputChannel channel, SmIa.LanguageId languageId, string conText, string errorMessage)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "Synchronize"))
            {
                try
                {
                    SmIaDataSynchronization.SSyncInfo[] syncInfo = iaSynchClient.GetSyncInfo(syncType, user, ref channel, languageId, conText, 0);

                    // Sizes are summed over all entries: entries with download 100 and upload 0,
                    // and download 50 and upload 20, add 150 to the download size and 20 to the
                    // upload size.
                    foreach (var info in syncInfo)
                    {
                        _syncStatistics._downloadSize += info.downloadSize;
                        _syncStatistics._uploadSize += info.uploadSize;
                    }

                    ++_syncStatistics._queries;

                    iaSynchClient.Synchronize(syncType, user, ref channel, languageId, conText, 0);

                    // User and session count are recorded only after the COM Synchronize returns
                    // without an exception.
                    _syncStatistics._user = user;
                    ++_syncStatistics._sessions;
                }
                catch (System.Runtime.InteropServices.COMException comException)
                {
                    // COM failures become InternalError with the caller's message; any other
                    // exception becomes UnknownError with its own message. Both count as one
                    // error.
                    ++_syncStatistics._errors;
                    logger.LogError(errorMessage + comException.ToString());
                    throw new DataSyncException(DataSyncError.InternalError, errorMessage, comException);
                }
                catch (Exception ex)
                {
                    ++_syncStatistics._errors;
                    logger.LogError(errorMessage + ex.ToString());
                    throw new DataSyncException(DataSyncError.UnknownError, ex.Message, ex);
                }
                finally
                {
                    // Sends and resets the statistics, including the error count just added, then
                    // closes the session opened by the public caller.
                    UpdateStatistics();
                    serverProxy.CloseSession();
                }
            }
        }

        /// <summary>
        /// Retry delay for parked adaptation data from the AdaptationDataUploadRetryDelaySeconds
        /// app setting. A missing key makes Double.Parse throw on null and an unparsable value
        /// throws too; both fall back to 900 seconds. "60" gives one minute, parsed with the
        /// current culture.
        /// </summary>
        private TimeSpan WaitingTime
        {
            get
            {
                using (SmIaDataSyncCommon.DataSyncLogger prof = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "WaitingTime"))
                {
                    try
                    {
                        return TimeSpan.FromSeconds(Double.Parse(System.Configuration.ConfigurationManager.AppSettings["AdaptationDataUploadRetryDelaySeconds"]));
                    }
                    catch (Exception)
                    {
                        return TimeSpan.FromSeconds(900);
                    }
                }
            }
        }

        /// <summary>
        /// Removes parked ids whose failure is at least WaitingTime old, so they are tried again.
        /// With a 900 s delay, an entry from 10 minutes ago stays and one from 15 or more minutes
        /// ago is removed. Keys are first collected in a separate list because a Dictionary cannot
        /// be changed while it is enumerated.
        /// </summary>
        private void CleanAdaptationDataProblemTimes()
        {
            using (SmIaDataSyncCommon.DataSyncLogger prof = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "CleanAdaptationDataProblemTimes"))
            {
                List<string> removed = new List<string>();

                // Local time, matching the DateTime.Now stamps stored by HandleSynchError.
                DateTime current = DateTime.Now;
                TimeSpan waitingTime = this.WaitingTime;

                foreach (KeyValuePair<string, DateTime> kvp in adaptationDataProblemTimes)
                {
                    if (current - kvp.Value >= waitingTime)
                        removed.Add(kvp.Key);
                }

                foreach (string r in removed)
                {
                    adaptationDataProblemTimes.Remove(r);
                }
            }
        }

        /// <summary>
        /// Uploads the given ids one at a time, in random order, each in its own STYPE_JOBS
        /// session, and empties the list as it goes. Failures that HandleSynchError reports as not
        /// deleted are added to idsFailed for the caller. A non-COM exception, or a
        /// HandleSynchError that throws, ends the whole pass.
        /// </summary>
        private void SynchronizeAdaptationData(List<string> ids, List<string> idsFailed)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "SynchronizeAdaptationData"))
            {
                Random random = new Random();

                while (ids.Count != 0)
                {
                    int randomIdx = random.Next(0, ids.Count - 1);
                    string aId = ids[randomIdx];

                    // Parked ids are skipped for now but still removed from the list below, so
                    // they wait for a later call.
                    if (!adaptationDataProblemTimes.ContainsKey(aId))
                    {
                        try
                        {
                            serverProxy.OpenSession(SmIaDataSyncCommon.SessionType.STYPE_JOBS);

                            // Info is read before the upload so that its size and user are
                            // available for the statistics afterwards.
                            SmIa.IAdaptationDataInfo adaptationInfo = (SmIa.IAdaptationDataInfo)iaSynchClient.QueryAdaptationDataInfo(aId);
                            iaSynchClient.SynchronizeAdaptationData(aId, 0);

                            ++_syncStatistics._sessions;
                            ++_syncStatistics._jobs;
                            _syncStatistics._uploadSize += adaptationInfo.Size;
                            _syncStatistics._user = adaptationInfo.User;
                        }
                        catch (COMException comException)
                        {
                            // For this code nothing is logged or counted, and the id is simply
                            // dropped from this pass.
                            if (comException.ErrorCode != unchecked((int)0x80320199)) // not found by the smiaodbcsynchserver
                            {
                                logger.LogError("Failed to synch adaptation data. " + comException.ToString());

                                // False means the id was parked or could not be deleted: it counts
                                // as a warning and is reported to the caller. True means its local
                                // data was deleted: it counts as an error but is not reported. An
                                // exception thrown by HandleSynchError escapes this try, after the
                                // finally below has run.
                                if (!HandleSynchError(aId, comException))
                                {
                                    ++_syncStatistics._warnings;
                                    idsFailed.Add(string.Format("Job: {0} failed, with error: {1}", aId, comException.ErrorCode));
                                }
                                else
                                {
                                    ++_syncStatistics._errors;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any non-COM failure aborts all remaining ids as NetworkProblem.
                            ++_syncStatistics._errors;
                            logger.LogError("Fatal exception during adaptation data sync. " + ex.ToString());
                            throw new DataSyncException(DataSyncError.NetworkProblem, ex.Message, ex);
                        }
                        finally
                        {
                            // Per id: statistics are sent and reset and the jobs session is
                            // closed, whatever happened.
                            UpdateStatistics();
                            serverProxy.CloseSession();
                        }
                    }

                    // Removed whatever the outcome, so each id is handled at most once per call
                    // and the loop ends when the list is empty.
                    ids.RemoveAt(randomIdx);
                }
            }
        }
        /// <summary>
        /// Uploads all registered adaptation data: it queries the uncorrected and the corrected
        /// ids, releases parked ids whose delay has passed, uploads both groups and then throws one
        /// InternalError listing every reported failure.
        /// </summary>
        public void SynchronizeAdaptationData()
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "SynchronizeAdaptationData"))
            {
                lock (lockObject)
                {
                    if (iaSynchClient == null)
                    {
                        string errorMesg = "SynchClient not initialized";
                        logger.LogError(errorMesg);
                        throw new DataSyncException(DataSyncError.InvalidUsage, errorMesg);
                    }

                    // Adaptation upload needs a connected proxy, so the connection is made here if
                    // it is not open yet.
                    if (serverProxy == null)
                        this.InitServer();

                    SmIa.SInputChannel channel = new SmIa.SInputChannel();

                    // The channel fields, and below the language and adaptation type, are all
                    // given as -1. The two queries differ only in their last argument, false for
                    // the first list and true for the second.
                    unchecked
                    {
                        channel.bw = (SmIa.Bandwidth)(-1);
                        channel.res = (SmIa.Resolution)(-1);
                        channel.type = (SmIa.InputChannelId)(-1);
                    }

                    List<string> idsTranscribing = null;
                    List<string> idsCorrected = null;

                    try
                    {
                        idsTranscribing = new List<string>(unchecked(iaSynchClient.QueryAdaptationDataIds("", ref channel, (SmIa.LanguageId)(-1), "", (SmIa.AdaptationType)(-1), false)));
                        idsCorrected = new List<string>(unchecked(iaSynchClient.QueryAdaptationDataIds("", ref channel, (SmIa.LanguageId)(-1), "", (SmIa.AdaptationType)(-1), true)));

                        // An id returned by both queries is kept only in the corrected list, so it
                        // is uploaded once, in the second pass. List.Remove drops only the first
                        // match.
                        foreach (string idCorrected in idsCorrected)
                        {
                            idsTranscribing.Remove(idCorrected);
                        }
                    }
                    catch (Exception exception)
                    {
                        // A failed query aborts before any upload, as UnknownError.
                        logger.LogError("Exception querying adaptation data. " + exception.ToString());
                        throw new DataSyncException(DataSyncError.UnknownError, exception.Message, exception);
                    }

                    List<string> idsFailed = new List<string>();
                    // Runs before the passes so that ids whose delay has expired are eligible
                    // again.
                    CleanAdaptationDataProblemTimes();
                    // Uncorrected ids go first, then corrected ones; both passes add to the same
                    // idsFailed list.
                    SynchronizeAdaptationData(idsTranscribing, idsFailed);
                    SynchronizeAdaptationData(idsCorrected, idsFailed);

                    // All reported failures become one message with one line each, such as "Job:
                    // J1 failed, with error: <code>", with the code written as a signed decimal
                    // int.
                    if (idsFailed.Count != 0)
                    {
                        logger.LogError("Errors occurred during adaptation data sync. They are being returned to the integrator.");
                        throw new DataSyncException(DataSyncError.InternalError, String.Join("\n", idsFailed.ToArray()));
                    }
                }
            }
        }

        public void RegisterAdaptationData(string jobId, string speechRecognitionResultFile, string audioFile, string textFile)
        {
            // A null meta file is passed on, so both overloads follow the same path.
            RegisterAdaptationDataWithMetaFile(jobId, speechRecognitionResultFile, audioFile, textFile, null);
        }

        /// <summary>
        /// Registers local files for a job as ADA_TRANSCRIBED adaptation data; no server is
        /// contacted. Arguments and the COM client are checked before the lock.
        /// </summary>
        public void RegisterAdaptationDataWithMetaFile(string jobId, string speechRecognitionResultFile, string audioFile, string textFile, string metaFile)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "RegisterAdaptationData", jobId))
            {
                // The job id must be 1 to 127 characters; a 128-character id is rejected.
                if (string.IsNullOrEmpty(jobId) || jobId.Length > 127)
                {
                    string errorMesg = "Invalid job id";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }

                if (string.IsNullOrEmpty(speechRecognitionResultFile))
                {
                    string errorMesg = "Invalid speech recognition result file";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }

                // Only the result and audio files are required; textFile and metaFile are passed
                // on unchecked.
                if (string.IsNullOrEmpty(audioFile))
                {
                    string errorMesg = "Invalid audio file";
                    logger.LogError(errorMesg);
                    throw new ArgumentException(errorMesg);
                }

                if (iaSynchClient == null)
                {
                    string errorMesg = "SynchClient not initialized";
                    logger.LogError(errorMesg);
                    throw new DataSyncException(DataSyncError.InvalidUsage, errorMesg);
                }

                lock (lockObject)
                {
                    try
                    {
                        iaSynchClient.RegisterAdaptationData(jobId, SmIa.AdaptationType.ADA_TRANSCRIBED, speechRecognitionResultFile, audioFile, textFile, metaFile);
                    }
                    catch (System.Runtime.InteropServices.COMException comException)
                    {
                        // COM failures map to InternalError and any other exception to
                        // UnknownError, each with the original exception as inner exception.
                        logger.LogError("Exception registering adaptation data. " + comException.ToString());
                        throw new DataSyncException(DataSyncError.InternalError, comException.Message, comException);
                    }
                    catch (Exception exception)
                    {
                        logger.LogError("Exception registering adaptation data. " + exception.ToString());
                        throw new DataSyncException(DataSyncError.UnknownError, exception.Message, exception);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts a failed upload's COM error code into one of three outcomes: throw, which ends the
        /// upload pass; park the id until WaitingTime has passed and return false; or, when
        /// keepRetrying is set, delete the local adaptation data and return true. A failed delete
        /// returns false without parking, so the id is reported to the caller and tried again on
        /// the next call.
        /// </summary>
        private bool HandleSynchError(string adaptationData, COMException comException)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "HandleSynchError", string.Format("{0}, {1}", adaptationData, comException.ToString())))
            {
                bool keepRetrying = false;

                // Only the error code decides the outcome; the log wording differs between the
                // groups but does not change what happens.
                switch (comException.ErrorCode)
                {
                    // These codes throw InternalError, which aborts the rest of the upload pass.
                    case unchecked((int)0x80320001):
                    case unchecked((int)0x80320002):
                    case unchecked((int)0x80320003):
                    case unchecked((int)0x80320004):
                    case unchecked((int)0x80320005):
                    case unchecked((int)0x80320006):
                    case unchecked((int)0x80320007):
                    case unchecked((int)0x80320009):
                    case unchecked((int)0x8032000A):
                    case unchecked((int)0x8032000B):
                        {
                            logger.LogError(string.Format("Generic error while synchronizing adaptation data: {0}, {1}", adaptationData, comException.ToString()));
                            throw new DataSyncException(DataSyncError.InternalError, comException.Message, comException);
                        }
                    // These codes are only logged and then lead to parking for a retry later.
                    case unchecked((int)0x80320008):
                    case unchecked((int)0x8032000C):
                        {
                            logger.LogError(string.Format("Generic error while synchronizing adaptation data: {0}, {1}", adaptationData, comException.ToString()));
                            break;
                        }
                    // These codes also throw InternalError and abort the pass.
                    case unchecked((int)0x80320195):
                    case unchecked((int)0x80320196):
                    case unchecked((int)0x80320198):
                        {
                            logger.LogError(string.Format("Data error while synchronizing adaptation data: {0}, {1}", adaptationData, comException.ToString()));
                            throw new DataSyncException(DataSyncError.InternalError, comException.Message, comException);
                        }
                    // These codes set keepRetrying, which below leads to deletion of the local
                    // adaptation data.
                    case unchecked((int)0x80320191):
                    case unchecked((int)0x80320192):
                    case unchecked((int)0x80320193):
                    case unchecked((int)0x80320194):
                    case unchecked((int)0x80320197):
                        {
                            logger.LogError(string.Format("Data error while synchronizing adaptation data: {0}, {1}", adaptationData, comException.ToString()));
                            keepRetrying = true;
                            break;
                        }
                    // Same outcome as the group above: keepRetrying leads to deletion.
                    case unchecked((int)0x80040F0C):
                    case unchecked((int)0x80040F12):
                    case unchecked((int)0x80040F13):
                    case unchecked((int)0x80040F14):
                    case unchecked((int)0x80040F15):
                    case unchecked((int)0x80040F16):
                    case unchecked((int)0x80040F1D):
                    case unchecked((int)0x80040F1F):
                        {
                            logger.LogError(string.Format("Sync error while synchronizing adaptation data: {0}, {1}", adaptationData, comException.ToString()));
                            keepRetrying = true;
                            break;
                        }
                    // Logged and then parked for a retry after WaitingTime.
                    case unchecked((int)0x80040F1C):
                    case unchecked((int)0x803202BE):
                    case unchecked((int)0x803202BF):
                        {
                            logger.LogError(string.Format("Sync error while synchronizing adaptation data: {0}, {1}", adaptationData, comException.ToString()));
                            break;
                        }
                    // Any code not listed throws UnknownError, aborting the pass.
                    default:
                        {
                            logger.LogError(string.Format("Unknown sync error while synchronizing adaptation data: {0}, {1}", adaptationData, comException.ToString()));
                            throw new DataSyncException(DataSyncError.UnknownError, comException.Message, comException);
                        }
                }

                if (!keepRetrying)
                {
                    logger.LogInfo("Synchronization will be retried later");
                    // The timestamp is compared with WaitingTime by
                    // CleanAdaptationDataProblemTimes on a later call.
                    adaptationDataProblemTimes.Add(adaptationData, DateTime.Now);
                    return false;
                }
                else
                {
                    try
                    {
                        logger.LogInfo(string.Format("Data will be deleted for adaptation data: {0}", adaptationData));
                        // On success the caller counts an error but does not report this id.
                        iaSynchClient.DeleteAdaptationData(adaptationData);
                        logger.LogInfo(string.Format("Data deleted for adaptation data: {0}", adaptationData));
                        return true;
                    }
                    catch (Exception exception)
                    {
                        // The id is not parked here, so the next SynchronizeAdaptationData call
                        // tries it again at once.
                        logger.LogError(string.Format("Failed to delete adaptation data: {0}, {1}", adaptationData, exception.ToString()));
                        return false;
                    }
                }
            }
        }

        #region Progress handling

        public event OnProgressDelegate OnProgress;
        private void OnSyncronizationProgress(int progress)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "OnSyncronizationProgress"))
            {
                // With no subscribers, invoking the event would throw NullReferenceException, so
                // the method returns.
                if (OnProgress == null)
                {
                    return;
                }

                OnProgress(progress);
            }
        }

        #endregion

        /// <summary>
        /// When called from Dispose, Close is called; when called from the finalizer, only a
        /// warning is logged and the COM resources are left alone.
        /// </summary>
        private void Dispose(bool disposing)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "Dispose", disposing.ToString()))
            {
                if (disposing)
                {
                    this.Close();
                }
                else
                {
                    logger.LogWarning("Cannot free up COM resources as they are not accessible from this thred");
                }
            }
        }

        public void Dispose()
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "Dispose"))
            {
                Dispose(true);
                // Dispose(true) has already called Close, so the finalizer, which would only log a
                // warning, is turned off.
                GC.SuppressFinalize(this);
            }
        }
    }
}
