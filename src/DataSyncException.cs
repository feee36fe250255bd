/*
 * Exception type that pairs a DataSyncError category with a message and an optional cause, and
 * only this assembly can create it because its constructors are internal.
 */
using System;

namespace TalleRia.InterActive.DataSync
{
    public class DataSyncException : Exception
    {
        internal DataSyncException(DataSyncError error, string message, Exception internalExceptoin)
            : base(message, internalExceptoin)
        {
            this.Error = error;
        }

        internal DataSyncException(DataSyncError error, string message)
            : base(message)
        {
            this.Error = error;
        }

        /// <summary>
        /// The private setter means only the constructors assign this category.
        /// </summary>
        public DataSyncError Error { get; private set; }
    }
}
