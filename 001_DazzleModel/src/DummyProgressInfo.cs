/*
 * Simulated progress for an install job: Run resets the percentage to 1 and starts a 100 ms
 * dispatcher timer, and each tick adds 5 until it reaches 100. Every step raises PropertyChanged
 * so bound views can follow along. The error, retry, cancel and dump members do nothing.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;
using System.Xml;

namespace Dazzle.Model {
    public class DummyProgressInfo : IProgressInfo, System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// One shared instance, so every user of Singleton sees the same percentage and timer, and
        /// a second Run restarts progress for all of them.
        /// </summary>
        public static readonly DummyProgressInfo Singleton = new DummyProgressInfo();

        double percentage = 0;

        public void Run() {
            if (timer == null) {
                // The timer is created on the first Run only and reused by later calls, so the
                // Tick handler is attached once.
                timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(100);
                timer.Tick += new EventHandler(timer_Tick);
            }
            percentage = 1;
            OnPropertyChanged("Percentage");
            OnPropertyChanged("InProgress");
            timer.Start();
        }

        DispatcherTimer timer;

        void timer_Tick(object sender, EventArgs e) {
            // Starting from 1, ticks give 6, 11, … 96, 101, so the 20th tick, about two seconds
            // in, crosses 100; it is clamped there and the timer stops.
            percentage += 5;
            if (percentage >= 100) {
                timer.Stop();
                percentage = 100;
                OnPropertyChanged("InProgress");
            }
            OnPropertyChanged("Percentage");
        }

        void OnPropertyChanged(string name) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public JobType Job => JobType.Install;

        public double Percentage => percentage;

        /// <summary>
        /// True whenever below 100, so it is also true for a fresh instance at 0 before Run.
        /// </summary>
        public bool InProgress => percentage < 100;

        public ProgressErrorType ErrorType => ProgressErrorType.None;

        public void CancelAllErrors() {
        }

        public void CancelAllErrorsStatusOnly() {
        }

        public void Retry() {
        }

        public void Cancel() {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void DbDumpChild(XmlElement parent, string options) {
        }

        public void DbDumpSelf(XmlElement self, string options) {
        }
    }
}
