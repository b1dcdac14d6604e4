/*
 * Carries one progress update from a BackgroundWorker. Depending on the constructor used, an
 * update is a switch of indeterminate mode, a percentage, a line of output, or a percentage
 * together with output.
 */
namespace MigrateSharePointToWordPress
{
    public class ProgressReport
    {
        /// <summary>
        /// Unchanged is the zero value, so constructors that do not set IndeterminateStatus leave
        /// the indeterminate state alone.
        /// </summary>
        public enum Indeterminate
        {
            Unchanged = 0,
            Activate,
            Deactivate
        }

        public Indeterminate IndeterminateStatus { get; set; }
        public bool IsPercentage { get; set; }
        public int Percentage { get; set; }
        public string Output { get; set; }
        public string Status { get; set; }

        public ProgressReport(Indeterminate indeterminateStatus)
        {
            IndeterminateStatus = indeterminateStatus;
        }

        public ProgressReport(int percentage, string output = null)
        {
            Percentage = percentage;
            IsPercentage = true;
            Output = output;
        }

        public ProgressReport(string output)
        {
            Output = output;
        }

        /// <summary>
        /// Clamps progress to total and leaves IsPercentage false when total is 0, which avoids a
        /// division by zero. For example, 3 of 8 gives 3*100/8 = 37 by integer division.
        /// </summary>
        public ProgressReport(int progress, int total)
        {
            if (progress > total)
                progress = total;

            if (total == 0)
                return;

            IsPercentage = true;
            Percentage = progress * 100 / total;
        }
    }
}
