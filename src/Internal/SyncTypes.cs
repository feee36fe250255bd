/*
 * Values shared by the client and the sync server: a server address, the kind of a server
 * session and the counters of one operation sent by UpdateStatistics.
 */
namespace TalleRia.InterActive.Internal
{
    /// <summary>
    /// One server of the list: name and port, and the alias and patterns a configuration file
    /// may give.
    /// </summary>
    public struct SServerData
    {
        public string name;
        public int port;
        public string alias;
        public string name_pattern;
        public string address_pattern;
    }

    public enum SessionType
    {
        STYPE_DEFAULT,
        STYPE_READONLY,
        STYPE_JOBS
    }

    public struct SyncStatistics
    {
        public int _errors;
        public int _warnings;
        public int _sessions;
        public int _queries;
        public int _connects;
        public int _users;
        public long _uploadSize;
        public long _downloadSize;
        public int _jobs;
        public string _user;
    }
}
