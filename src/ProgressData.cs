using System;

namespace CnxTester
{
    /// <summary>
    /// Serializable so instances can be reported from code running in the "GACChecker" domain.
    /// </summary>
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

        /// <summary>
        /// Each convenience constructor fixes Milestone to the step matching the data it carries.
        /// </summary>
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
        /// Switch carries the DisplayGUI flag for IE_WaitingForClose.
        /// </summary>
        public ProgressData(Step milestone, bool Switch) : this(milestone)
        {
            this.Switch = Switch;
        }

        public ProgressData(Step milestone, string msg, TimeSpan elapsed) : this(milestone, msg)
        {
            Elapsed = elapsed;
        }

        /// <summary>
        /// Message, Exception and Elapsed describe the payload; the IE_ and FF_ values mark
        /// milestones.
        /// </summary>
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
        Step _milestone;
        public ProgressData.Step Milestone
        {
            get => _milestone;
            private set => _milestone = value;
        }
        string _message;
        public string Message
        {
            get => _message;
            private set => _message = value;
        }
        TimeSpan _elapsed;
        public TimeSpan Elapsed
        {
            get => _elapsed;
            private set => _elapsed = value;
        }
        Exception _exception;
        public Exception Exception
        {
            get => _exception;
            private set => _exception = value;
        }
        bool _switch;
        public bool Switch
        {
            get => _switch;
            private set => _switch = value;
        }
    }
}
