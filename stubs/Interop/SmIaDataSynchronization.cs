/*
 * STAND-IN for the interop types of the outside SmIaDataSynchronization COM component: what the
 * sync client reports for each item of a sync. Only the members that the code uses; the numbers
 * are this stand-in's own.
 */
namespace TalleRia.Interop.SmIaDataSynchronization
{
    /// <summary>
    /// Bits that choose what a sync covers.
    /// </summary>
    public enum SyncFlags
    {
        SYNC_USER_DATA = 1,
        SYNC_TOOLS_RESOURCES = 2,
        SYNC_LM_TRAINING = 4,
        SYNC_ALL = 7
    }

    public enum StatusFlags
    {
        STATF_UPDATE_REQUIRED = 1
    }

    /// <summary>
    /// One item of a sync: its path, its status bits and the bytes to move each way.
    /// </summary>
    public struct SSyncInfo
    {
        public string name;
        public int statusFlags;
        public int downloadSize;
        public int uploadSize;
    }
}
