/*
 * Hosts the tester UI: Start runs the chosen analysis on a BackgroundWorker, and each ProgressData
 * the tester reports becomes timestamped lines in the log box. Only the IE choice starts any work;
 * the Firefox choice just logs a notice. The progress handler also opens and closes the CloseIE
 * prompt when the tester signals that it is waiting for IE to close or that IE has closed. The log
 * can be cleared or saved as text, and the controls are repositioned on resize.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CnxTester
{
    public class MainForm : Form
    {
        /// <summary>
        /// Passed as the worker argument and switched on in DoWork.
        /// </summary>
        private enum Browser { IE, FF };

        /// <summary>
        /// Holds the open close-IE prompt between the waiting and closed milestones; it is null
        /// when no prompt is shown.
        /// </summary>
        Form _closeIE;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnStart = new System.Windows.Forms.Button();
            this.rbTestIE = new System.Windows.Forms.RadioButton();
            this.rbTestFF = new System.Windows.Forms.RadioButton();
            this.tbLog = new System.Windows.Forms.TextBox();
            this.btnSaveLog = new System.Windows.Forms.Button();
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.btnClearLog = new System.Windows.Forms.Button();
            this.saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.SuspendLayout();
            // 
            // btnStart
            // 
            this.btnStart.Location = new System.Drawing.Point(614, 472);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(75, 23);
            this.btnStart.TabIndex = 0;
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // rbTestIE
            // 
            this.rbTestIE.AutoSize = true;
            this.rbTestIE.Checked = true;
            this.rbTestIE.Location = new System.Drawing.Point(13, 13);
            this.rbTestIE.Name = "rbTestIE";
            this.rbTestIE.Size = new System.Drawing.Size(121, 17);
            this.rbTestIE.TabIndex = 1;
            this.rbTestIE.TabStop = true;
            this.rbTestIE.Text = "Test IE Connections";
            this.rbTestIE.UseVisualStyleBackColor = true;
            // 
            // rbTestFF
            // 
            this.rbTestFF.AutoSize = true;
            this.rbTestFF.Location = new System.Drawing.Point(13, 37);
            this.rbTestFF.Name = "rbTestFF";
            this.rbTestFF.Size = new System.Drawing.Size(142, 17);
            this.rbTestFF.TabIndex = 2;
            this.rbTestFF.Text = "Test Firefox Connections";
            this.rbTestFF.UseVisualStyleBackColor = true;
            // 
            // tbLog
            // 
            this.tbLog.Location = new System.Drawing.Point(13, 61);
            this.tbLog.Multiline = true;
            this.tbLog.Name = "tbLog";
            this.tbLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbLog.Size = new System.Drawing.Size(676, 405);
            this.tbLog.TabIndex = 3;
            // 
            // btnSaveLog
            // 
            this.btnSaveLog.Location = new System.Drawing.Point(533, 472);
            this.btnSaveLog.Name = "btnSaveLog";
            this.btnSaveLog.Size = new System.Drawing.Size(75, 23);
            this.btnSaveLog.TabIndex = 4;
            this.btnSaveLog.Text = "Save Log...";
            this.btnSaveLog.UseVisualStyleBackColor = true;
            this.btnSaveLog.Click += new System.EventHandler(this.btnSaveLog_Click);
            // 
            // backgroundWorker1
            // 
            this.backgroundWorker1.WorkerReportsProgress = true;
            this.backgroundWorker1.WorkerSupportsCancellation = true;
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork);
            this.backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.backgroundWorker1_RunWorkerCompleted);
            this.backgroundWorker1.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.backgroundWorker1_ProgressChanged);
            // 
            // btnClearLog
            // 
            this.btnClearLog.Location = new System.Drawing.Point(12, 472);
            this.btnClearLog.Name = "btnClearLog";
            this.btnClearLog.Size = new System.Drawing.Size(75, 23);
            this.btnClearLog.TabIndex = 5;
            this.btnClearLog.Text = "Clear Log";
            this.btnClearLog.UseVisualStyleBackColor = true;
            this.btnClearLog.Click += new System.EventHandler(this.btnClearLog_Click);
            // 
            // saveFileDialog1
            // 
            this.saveFileDialog1.DefaultExt = "txt";
            this.saveFileDialog1.FileName = "ArtOfTest Connection Analysis";
            this.saveFileDialog1.Filter = "Text documents|*.txt";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(701, 507);
            this.Controls.Add(this.btnClearLog);
            this.Controls.Add(this.btnSaveLog);
            this.Controls.Add(this.tbLog);
            this.Controls.Add(this.rbTestFF);
            this.Controls.Add(this.rbTestIE);
            this.Controls.Add(this.btnStart);
            this.Name = "MainForm";
            this.Text = "Connection Tester";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnStart;
        private System.Windows.Forms.RadioButton rbTestIE;
        private System.Windows.Forms.RadioButton rbTestFF;
        private System.Windows.Forms.TextBox tbLog;
        private System.Windows.Forms.Button btnSaveLog;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;
        private System.Windows.Forms.Button btnClearLog;
        private System.Windows.Forms.SaveFileDialog saveFileDialog1;

        private IContainer components = null;

        public MainForm()
        {
            InitializeComponent();
        }

        void MainForm_Load(object sender, EventArgs e)
        {
            // Lays the controls out again once autoscaling has moved them.
            MainForm_Resize(sender, e);
        }

        /// <summary>
        /// Start and Save stay disabled until RunWorkerCompleted, so no second run is started on
        /// the busy worker. The blank line separates this run from earlier log text.
        /// </summary>
        void btnStart_Click(object sender, EventArgs e)
        {
            btnStart.Enabled = false;
            btnSaveLog.Enabled = false;

            if (tbLog.Lines.Length > 0) Log("");
            Log("Analysis started");

            if (rbTestIE.Checked)
                backgroundWorker1.RunWorkerAsync(Browser.IE);
            else
            {
                Log("Firefox analysis not yet implemented");
                btnStart.Enabled = true;
                btnSaveLog.Enabled = true;
            }

        }

        /// <summary>
        /// Suggests a file name stamped down to the second with unpadded parts, so 9:05:03 gives
        /// _9_5_3. It writes the log text unchanged.
        /// </summary>
        void btnSaveLog_Click(object sender, EventArgs e)
        {
            DateTime now = DateTime.Now;
            saveFileDialog1.FileName =
                "ArtOfTest Connection Analysis " + now.Year
                + "_" + now.Month
                + "_" + now.Day
                + "_" + now.Hour
                + "_" + now.Minute
                + "_" + now.Second;
            saveFileDialog1.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (saveFileDialog1.ShowDialog(this) == DialogResult.OK)
            {
                Stream f = saveFileDialog1.OpenFile();
                StreamWriter w = new StreamWriter(f);
                w.Write(tbLog.Text);
                w.Close();
            }
        }

        /// <summary>
        /// Only requests cancellation. The tester never reads CancellationPending, so a running
        /// analysis is not stopped by this.
        /// </summary>
        void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            backgroundWorker1.CancelAsync();
        }

        void btnClearLog_Click(object sender, EventArgs e)
        {
            tbLog.Clear();
        }

        /// <summary>
        /// Keeps fixed margins to the form's edges. The log box is 41 pixels narrower and 138
        /// pixels shorter than the form, the buttons sit 71 pixels above its bottom, and Save and
        /// Start sit 184 and 103 pixels from its right edge.
        /// </summary>
        void MainForm_Resize(object sender, EventArgs e)
        {
            tbLog.Width = Width - 41;
            tbLog.Height = Height - 138;
            btnClearLog.Location = new Point(btnClearLog.Location.X, Height - 71);
            btnSaveLog.Location = new Point(Width - 184, Height - 71);
            btnStart.Location = new Point(Width - 103, Height - 71);
        }

        /// <summary>
        /// Runs on the worker thread, and the tester reports through the worker passed as sender.
        /// An exception thrown here arrives as Error in RunWorkerCompleted.
        /// </summary>
        void backgroundWorker1_DoWork(object sender, DoWorkEventArgs e)
        {
            switch ((Browser)e.Argument)
            {
                case Browser.IE:
                    IEConnectionTester tester = new IEConnectionTester();
                    tester.Start((BackgroundWorker)sender);
                    break;

                case Browser.FF:
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Runs on the UI thread, so it may update the log box and create forms. UserState must be
        /// a ProgressData.
        /// </summary>
        void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            ProgressData data = (ProgressData)e.UserState;
            switch (data.Milestone)
            {
                case ProgressData.Step.Message:
                    Log(data.Message);
                    break;

                case ProgressData.Step.Exception:
                    Log(data.Message);
                    Log(data.Exception.Message);
                    Log("Exception source: " + data.Exception.Source);
                    Log(data.Exception.StackTrace);
                    if (null != data.Exception.InnerException)
                        Log(data.Exception.InnerException.Message);
                    break;

                case ProgressData.Step.Elapsed:
                    Log(data.Message + " Elapsed time: " + data.Elapsed.TotalMilliseconds + " milliseconds");
                    break;

                case ProgressData.Step.IE_WaitingForClose:
                    Log("Waiting for IE to be closed.");
                    // The prompt appears only when Switch is set; otherwise only the log line is
                    // written.
                    if (data.Switch)
                    {
                        _closeIE = new CloseIE();
                        _closeIE.Show();
                    }
                    break;

                // When no prompt is open, this only logs.
                case ProgressData.Step.IE_Closed:
                    Log("IE was closed.");
                    if (null != _closeIE)
                    {
                        _closeIE.Close();
                        _closeIE = null;
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Runs on completion, including after an exception in DoWork, whose message is logged
        /// before "Analysis done".
        /// </summary>
        void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (null != e.Error)
                Log("Error during analysis: " + e.Error.Message);
            Log("Analysis done");
            btnStart.Enabled = true;
            btnSaveLog.Enabled = true;
        }

        /// <summary>
        /// A null or empty message appends a bare line break, which gives the blank separator
        /// between runs. Any other message gets a local timestamp prefix.
        /// </summary>
        void Log(string msg)
        {
            if (!string.IsNullOrEmpty(msg))
                tbLog.AppendText(DateTime.Now + ": " + msg + "\r\n");
            else
                tbLog.AppendText("\r\n");
        }
    }
}
