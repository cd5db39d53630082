/*
 * Shows a small window that updates the Operations Center executable. Once the form is shown, a
 * BackgroundWorker waits until no process named ELDADEX Operations Center is running. It then
 * downloads the new executable from the server into a .download file in the working folder and
 * replaces the old file with it. Each stage sends a message through ReportProgress to
 * workerProgress, which writes it to lblStatus. When the work ends, updateComplete either shows
 * the error and leaves the window open, or closes the form.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace OCUpdater
{
    public partial class AppMain : System.Windows.Forms.Form
    {
        public AppMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private bool isOperationsCenterRunning()
        {
            // The name has no .exe extension, as GetProcessesByName expects; any match at all
            // means the program is still running.
            int lInstanceCount = System.Diagnostics.Process.GetProcessesByName("ELDADEX Operations Center").Length;
            return lInstanceCount > 0;
        }

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblStatus;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(60, 27);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(197, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Updating ELDADEX Operations Center v2...";
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(63, 57);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(35, 13);
            this.lblStatus.TabIndex = 1;
            this.lblStatus.Text = "label2";
            // 
            // AppMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(323, 99);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "AppMain";
            this.Text = "ELDADEX Operations Center v2 Updater";
            this.Load += new System.EventHandler(this.AppMain_Load);
            this.Shown += new System.EventHandler(this.AppMain_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

        /// <summary>
        /// Kept in a field so that downloadAndApplyUpdate, on the worker thread, can call
        /// ReportProgress on it.
        /// </summary>
        private System.ComponentModel.BackgroundWorker bgw_;

        private void workerProgress(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // UserState carries the message passed to ReportProgress, and the percentage is
            // ignored. The worker was started on the UI thread, so this handler runs there and may
            // set the label.
            lblStatus.Text = e.UserState.ToString();
            this.Refresh();
        }

        private void AppMain_Shown(object sender, System.EventArgs e)
        {
            bgw_ = new System.ComponentModel.BackgroundWorker();
            bgw_.DoWork += new System.ComponentModel.DoWorkEventHandler(this.downloadAndApplyUpdate);
            bgw_.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.updateComplete);
            bgw_.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.workerProgress);
            // Must be true before the first ReportProgress call, which otherwise throws
            // InvalidOperationException.
            bgw_.WorkerReportsProgress = true;
            bgw_.RunWorkerAsync();
        }

        /// <summary>
        /// Replaces the designer's placeholder before the window is first shown.
        /// </summary>
        private void AppMain_Load(object sender, System.EventArgs e)
        {
            lblStatus.Text = "Preparing the update...";
        }

        /// <summary>
        /// Runs on the worker thread; errors are not caught here, BackgroundWorker hands them to
        /// updateComplete.
        /// </summary>
        private void downloadAndApplyUpdate(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Polls once a second with no time limit, so the update waits for as long as the
            // program stays open.
            while (isOperationsCenterRunning())
            {
                bgw_.ReportProgress(0, "Waiting for the Operations Center to close...");
                System.Threading.Thread.Sleep(1000);
            }

            bgw_.ReportProgress(30, "Downloading the update...");
            string lExeName = "ELDADEX Operations Center.exe";
            string lExePath = AppEnvironment.master_app_workdir + lExeName;
            // Downloading into a separate file keeps the existing executable in place if the
            // download fails.
            string lTempPath = lExePath + ".download";
            System.IO.Directory.CreateDirectory(AppEnvironment.master_app_workdir);
            using (System.Net.WebClient lClient = new System.Net.WebClient())
            {
                lClient.DownloadFile(AppEnvironment.serverUrl() + "/" + lExeName, lTempPath);
            }

            bgw_.ReportProgress(80, "Applying the update...");
            // Delete does not throw when the file is absent, so a first install works; Move needs
            // the target to be gone.
            System.IO.File.Delete(lExePath);
            System.IO.File.Move(lTempPath, lExePath);
        }

        /// <summary>
        /// On failure the window stays open with the error; on success it closes, so Main returns.
        /// </summary>
        private void updateComplete(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                lblStatus.Text = "Update failed: " + e.Error.Message;
                return;
            }
            this.Close();
        }
    }
}
