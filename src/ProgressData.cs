/*
 * Carries one progress report, passed as the user state of BackgroundWorker.ReportProgress: a Step
 * milestone plus an optional message, exception, elapsed time or flag. Each constructor chains to
 * the milestone-only one, so the text, exception and elapsed overloads tag themselves Message,
 * Exception and Elapsed.
 */
using System;

namespace CnxTester
{
    [Serializable]
    class ProgressData
    {
        /// <summary>
        /// milestone
        /// </summary>
        public ProgressData(Step milestone)
        {
            Milestone = milestone; 
        }

        public ProgressData(string msg) : this (Step.Message)
        {
            Message = msg;
        }

        public ProgressData(string msg, Exception ex) : this(Step.Exception)
        {
            Message = msg;
            Exception = ex;
        }

        public ProgressData(string msg, TimeSpan elapsed) : this(Step.Elapsed)
        {
            Message = msg;
            Elapsed = elapsed;
        }

        public ProgressData(Step milestone, string msg) : this(milestone)
        {
            Message = msg;
        }

        /// <summary>
        /// Switch is set only by this constructor; the IE tester passes its DisplayGUI argument
        /// here with IE_WaitingForClose.
        /// </summary>
        public ProgressData(Step milestone, bool Switch) : this(milestone)
        {
            this.Switch = Switch;
        }

        public ProgressData(Step milestone, string msg, TimeSpan elapsed) : this(milestone, msg)
        {
            Elapsed = elapsed;
        }

        public enum Step
        {
            Message,
            Exception,
            Elapsed,
            IE_WaitingForClose,
            IE_Closed,
            IE_TryConnection,
            IE_Done,
            FF_Done,
        }
        /// <summary>
        /// All setters are private, so a report cannot change after construction.
        /// </summary>
        public Step Milestone { get; private set; }
        public string Message { get; private set; }
        public TimeSpan Elapsed { get; private set; }
        public Exception Exception { get; private set; }
        public bool Switch { get; private set; }
    }
}
