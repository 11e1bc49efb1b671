/*
 * Declares job progress as a percentage, an in-progress flag and an error type, with change
 * notification, debug dumping and error-cancel, retry and cancel actions.
 */
using System.ComponentModel;

namespace Dazzle.Model {
    public interface IProgressInfo : INotifyPropertyChanged, IDbDump {
        JobType Job { get; }
        double Percentage { get; }
        bool InProgress { get; }
        ProgressErrorType ErrorType { get; }
        void CancelAllErrors();
        void CancelAllErrorsStatusOnly();
        void Retry();
        void Cancel();
    }
}
