/*
 * WCF client of the sync server. ISmIaWCFSyncServer is the service contract the server offers at
 * net.tcp://name:port/SmIaDataSync; SmIaWCFSyncServerProxy opens a channel to it and is handed to
 * the COM sync client, which reads the server's content and uploads adaptation data through it.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

using SmIa = TalleRia.Interop.SmIa;
using SmIaOnlineSyncClient = TalleRia.Interop.SmIaOnlineSyncClient;

namespace TalleRia.InterActive.Internal
{
    /// <summary>
    /// Client and server must declare the same contract namespace, or their messages will not match
    /// each other's operations.
    /// </summary>
    [ServiceContract(Namespace = "urn:TalleRia.InterActive.DataSync")]
    public interface ISmIaWCFSyncServer
    {
        [OperationContract]
        int GetServerVersion();

        [OperationContract]
        void OpenSession(SessionType sessionType);

        [OperationContract]
        void CloseSession();

        [OperationContract]
        bool PrepareUserSync(string user);

        /// <summary>
        /// With ref, the channel is sent to the server and the value in the reply is written back
        /// into the caller's variable.
        /// </summary>
        [OperationContract]
        bool PrepareUserSync2(string user, ref SmIa.SInputChannel inputChannel, SmIa.LanguageId languageId);

        [OperationContract]
        bool PrepareUserSync3(string user, ref SmIa.SInputChannel inputChannel, SmIa.LanguageId languageId, string conText);

        [OperationContract]
        bool PreparePhoneticTranscriberSync(SmIa.LanguageId languageId, string conText);

        [OperationContract]
        SmIa.LanguageId QueryConTextLanguage(string conText);

        [OperationContract]
        void UpdateStatistics(SyncStatistics statistics);

        /// <summary>
        /// Returns the items the server lists for the flags, user, language and conText; each item
        /// carries a path, a size and a hash.
        /// </summary>
        [OperationContract]
        SmIaOnlineSyncClient.SContentItem[] GetContent(int syncFlags, string user, SmIa.LanguageId languageId, string conText);

        /// <summary>
        /// The whole file comes back as one message, so its size is limited by the binding's
        /// message limits.
        /// </summary>
        [OperationContract]
        byte[] Download(string path);

        /// <summary>
        /// fileNames and contents are parallel arrays matched by index. The result is 0, or the
        /// HRESULT of the server's refusal.
        /// </summary>
        [OperationContract]
        int UploadAdaptationData(string jobId, string user, string[] fileNames, byte[][] contents);
    }

    /// <summary>
    /// Implements IOnlineSyncServer, so it can be handed to the COM sync client's Connect. It also
    /// forwards the session, prepare and statistics calls.
    /// </summary>
    public sealed class SmIaWCFSyncServerProxy : SmIaOnlineSyncClient.IOnlineSyncServer
    {
        /// <summary>
        /// Both fields are null before OpenChannel and again after Close or a failed open.
        /// </summary>
        private ChannelFactory<ISmIaWCFSyncServer> factory;
        private ISmIaWCFSyncServer channel;

        /// <summary>
        /// No transport security. Both size limits are raised together, because buffered transfer
        /// needs MaxBufferSize to equal MaxReceivedMessageSize. The Max reader quotas lift the
        /// array-length limits, so large byte[] downloads and uploads fit.
        /// </summary>
        public static Binding CreateBinding()
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            return binding;
        }

        public static string Address(string name, int port)
        {
            return string.Format("net.tcp://{0}:{1}/SmIaDataSync", name, port);
        }

        /// <summary>
        /// Opens the connection that the sync client is then connected through.
        /// </summary>
        public void Open(string name, int port)
        {
            OpenChannel(name, port);
        }

        /// <summary>
        /// Connects a channel to the server; throws when the server does not answer. A channel
        /// opened before is closed first.
        /// </summary>
        public void OpenChannel(string name, int port)
        {
            // Releases any earlier factory and channel, so opening again does not leave the old
            // connection behind.
            Close();
            factory = new ChannelFactory<ISmIaWCFSyncServer>(CreateBinding(), new EndpointAddress(Address(name, port)));
            try
            {
                // CreateChannel only builds the proxy. Open actually connects, and that is where
                // an unreachable server throws.
                channel = factory.CreateChannel();
                ((IClientChannel)channel).Open();
            }
            catch
            {
                // Puts both fields back to null before rethrowing, so the object is left closed
                // and the exception keeps its stack trace.
                Close();
                throw;
            }
        }

        public void Close()
        {
            if (channel != null)
                Close((ICommunicationObject)channel);
            if (factory != null)
                Close(factory);
            channel = null;
            factory = null;
        }

        /// <summary>
        /// Close can throw, for example on a faulted object or a timeout. Abort then tears the
        /// object down without throwing, so Close above always finishes and clears both fields.
        /// </summary>
        private static void Close(ICommunicationObject communicationObject)
        {
            try
            {
                communicationObject.Close();
            }
            catch (System.Exception)
            {
                communicationObject.Abort();
            }
        }

        /// <summary>
        /// Every forwarding method goes through here, so before Open or after Close each of them
        /// throws CommunicationObjectFaultedException instead of a null reference error.
        /// </summary>
        private ISmIaWCFSyncServer Channel
        {
            get
            {
                if (channel == null)
                    throw new CommunicationObjectFaultedException("No channel to the sync server is open");
                return channel;
            }
        }

        /// <summary>
        /// Each method below passes its arguments straight to the channel, and any exception from
        /// the call reaches the caller unchanged.
        /// </summary>
        public int GetServerVersion()
        {
            return Channel.GetServerVersion();
        }

        public void OpenSession(SessionType sessionType)
        {
            Channel.OpenSession(sessionType);
        }

        public void CloseSession()
        {
            Channel.CloseSession();
        }

        public bool PrepareUserSync(string user)
        {
            return Channel.PrepareUserSync(user);
        }

        public bool PrepareUserSync2(string user, ref SmIa.SInputChannel inputChannel, SmIa.LanguageId languageId)
        {
            return Channel.PrepareUserSync2(user, ref inputChannel, languageId);
        }

        public bool PrepareUserSync3(string user, ref SmIa.SInputChannel inputChannel, SmIa.LanguageId languageId, string conText)
        {
            return Channel.PrepareUserSync3(user, ref inputChannel, languageId, conText);
        }

        public bool PreparePhoneticTranscriberSync(SmIa.LanguageId languageId, string conText)
        {
            return Channel.PreparePhoneticTranscriberSync(languageId, conText);
        }

        public SmIa.LanguageId QueryConTextLanguage(string conText)
        {
            return Channel.QueryConTextLanguage(conText);
        }

        public void UpdateStatistics(SyncStatistics statistics)
        {
            Channel.UpdateStatistics(statistics);
        }

        public SmIaOnlineSyncClient.SContentItem[] GetContent(int syncFlags, string user, SmIa.LanguageId languageId, string conText)
        {
            return Channel.GetContent(syncFlags, user, languageId, conText);
        }

        public byte[] Download(string path)
        {
            return Channel.Download(path);
        }

        public int UploadAdaptationData(string jobId, string user, string[] fileNames, byte[][] contents)
        {
            return Channel.UploadAdaptationData(jobId, user, fileNames, contents);
        }
    }
}
