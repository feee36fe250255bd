/*
 * The part of Client that creates and releases the COM sync client and the server connection.
 */
using SmIaOnlineSyncClient = TalleRia.Interop.SmIaOnlineSyncClient;
using SmIaDataSyncCommon = TalleRia.InterActive.Internal;

namespace TalleRia.InterActive.DataSync
{
    public sealed partial class Client
    {
        /// <summary>
        /// Creates the COM sync client on the data root and connection string and hands its
        /// progress to OnSyncronizationProgress. A client opened before is closed first, so that
        /// InitServer connects the new one.
        /// </summary>
        private void InitIASynchClient(string dataRoot, string connnectionString)
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "InitIASynchClient", dataRoot))
            {
                lock (lockObject)
                {
                    this.Close();

                    SmIaOnlineSyncClient.OnlineSyncClientClass synchClient = new SmIaOnlineSyncClient.OnlineSyncClientClass();
                    synchClient.Open(dataRoot, connnectionString);
                    synchClient.OnProgress += this.OnSyncronizationProgress;

                    iaSynchClient = synchClient;
                }
            }
        }

        /// <summary>
        /// Releases the server connection and the COM sync client; afterwards every call that
        /// needs the client throws "SynchClient not initialized" until the next Open.
        /// </summary>
        public void Close()
        {
            using (SmIaDataSyncCommon.DataSyncLogger logger = new SmIaDataSyncCommon.DataSyncLogger(moduleName, "Close"))
            {
                lock (lockObject)
                {
                    if (serverProxy != null)
                    {
                        serverProxy.Close();
                        serverProxy = null;
                    }

                    _serverVersion = 0;

                    if (iaSynchClient != null)
                    {
                        iaSynchClient.OnProgress -= this.OnSyncronizationProgress;
                        iaSynchClient.Close();
                        iaSynchClient = null;
                    }
                }
            }
        }
    }
}
