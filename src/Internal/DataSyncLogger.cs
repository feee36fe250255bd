/*
 * Logging for one call of the DataSync component: created on entry with the module, the method
 * and its arguments, disposed on exit. Messages go to System.Diagnostics.Trace, so the host
 * application's configuration decides where they are written.
 */
using System;
using System.Diagnostics;

namespace TalleRia.InterActive.Internal
{
    public sealed class DataSyncLogger : IDisposable
    {
        private readonly string scope;

        public DataSyncLogger(string module, string method)
            : this(module, method, null)
        {
        }

        public DataSyncLogger(string module, string method, string args)
        {
            scope = module + "." + method;
            Trace.WriteLine(string.Format("{0}({1}) enter", scope, args));
        }

        public void LogInfo(string message)
        {
            Trace.TraceInformation("{0}: {1}", scope, message);
        }

        public void LogWarning(string message)
        {
            Trace.TraceWarning("{0}: {1}", scope, message);
        }

        public void LogError(string message)
        {
            Trace.TraceError("{0}: {1}", scope, message);
        }

        public void Dispose()
        {
            Trace.WriteLine(scope + " leave");
        }
    }
}
