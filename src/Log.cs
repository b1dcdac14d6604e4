/*
 * Wraps a BackgroundWorker so that Info and Error messages travel as ProgressReport output to the
 * worker's progress handler, while Verbose text goes only to System.Diagnostics.Trace listeners.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace MigrateSharePointToWordPress
{
    class Log
    {
        private readonly BackgroundWorker _worker;

        public Log(BackgroundWorker worker)
        {
            _worker = worker;
        }

        public void Info(string text)
        {
            _worker.ReportProgress(0, new ProgressReport(text));
        }

        public void Verbose(string text)
        {
            Trace.WriteLine(text);
        }

        public void Error(string text, System.Exception exception)
        {
            _worker.ReportProgress(0, new ProgressReport(text));
        }
    }
}
