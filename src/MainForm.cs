/*
 * A Windows Forms window that takes a start URL, a download folder, a connection count, a depth
 * and a delay, passes them to a new UrlManager when Start is pressed, and shows the crawl's
 * progress. Each Start builds a new manager, subscribes three handlers to it, clears the previous
 * results and starts the crawl. Stop asks the current manager to stop. The handlers add one list
 * row per finished task, append log text, and re-enable Start when the manager reports that
 * crawling has stopped.
 */
using System;
using System.Windows.Forms;

namespace Free_Website_Downloader
{
    public class MainForm : Form
    {
        /// <summary>
        /// Null until the first Start, and replaced on every Start. Stop can only reach it after a
        /// Start, because the designer creates stopButton disabled.
        /// </summary>
        UrlManager Manager;

        public MainForm()
        {
            InitializeComponent();
        }

        private void startButton_Click(object sender, EventArgs e)
        {
            Manager = new UrlManager();
            Manager.Info = new WebsiteDownloaderInfo();
            Manager.Info.URL = urlTextBox.Text;
            Manager.Info.BasePath = folderTextBox.Text;
            // NumericUpDown.Value is a decimal, so each cast truncates it. The designer limits
            // connections to at least 1 and the delay to 0 through 60000.
            Manager.Info.MaxConnection = (int)connectionsUpDown.Value;
            Manager.Info.Level = (int)levelUpDown.Value;
            Manager.Info.SleepAfterEachVisit = (int)delayUpDown.Value;
            // The handlers are attached before Start, so events raised as soon as the crawl begins
            // still reach the form.
            Manager.OnCrawlTaskFinished += new UrlManager.CrawlTaskFinished(OnCrawlTaskFinished);
            Manager.OnLog += new UrlManager.LogEvent(OnLog);
            Manager.OnStoppedCrawling += new UrlManager.StoppedCrawling(OnStoppedCrawling);

            // Clearing here makes the list and the count cover only the run that is about to
            // start.
            tasksListView.Items.Clear();
            countLabel.Text = "0 files";
            Manager.Start();
            // Start stays disabled until OnStoppedCrawling turns it back on, so two managers never
            // run from this form at once.
            startButton.Enabled = false;
            stopButton.Enabled = true;
        }

        private void stopButton_Click(object sender, EventArgs e)
        {
            Manager.Stop();
        }

        // The three handlers below run on worker threads and hand their work to the GUI thread.
        void OnCrawlTaskFinished(CrawlTask task)
        {
            // BeginInvoke queues the update without waiting, so the crawler's thread is not
            // blocked by the GUI.
            BeginInvoke(new MethodInvoker(delegate
            {
                tasksListView.Items.Add(new ListViewItem(new String[] { task.Url.ToString(), task.FilePath, task.Level.ToString(), task.Source.ToString(), task.ThreadID.ToString() }));
                // The count is read from the list rather than kept separately; after a third row
                // is added, the label shows "3 files".
                countLabel.Text = String.Format("{0} files", tasksListView.Items.Count);
            }));
        }

        void OnLog(String log)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                // A multiline TextBox only breaks lines on Environment.NewLine, so on Windows
                // "a\nb" becomes "a\r\nb" before it is appended.
                logTextBox.AppendText(log.Replace("\n", Environment.NewLine));
            }));
        }

        void OnStoppedCrawling()
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                startButton.Enabled = true;
                stopButton.Enabled = false;
                MessageBox.Show(this, "The download has finished.", Text);
            }));
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.urlLabel = new System.Windows.Forms.Label();
            this.urlTextBox = new System.Windows.Forms.TextBox();
            this.folderLabel = new System.Windows.Forms.Label();
            this.folderTextBox = new System.Windows.Forms.TextBox();
            this.connectionsLabel = new System.Windows.Forms.Label();
            this.connectionsUpDown = new System.Windows.Forms.NumericUpDown();
            this.levelLabel = new System.Windows.Forms.Label();
            this.levelUpDown = new System.Windows.Forms.NumericUpDown();
            this.delayLabel = new System.Windows.Forms.Label();
            this.delayUpDown = new System.Windows.Forms.NumericUpDown();
            this.startButton = new System.Windows.Forms.Button();
            this.stopButton = new System.Windows.Forms.Button();
            this.countLabel = new System.Windows.Forms.Label();
            this.tasksListView = new System.Windows.Forms.ListView();
            this.urlColumn = new System.Windows.Forms.ColumnHeader();
            this.fileColumn = new System.Windows.Forms.ColumnHeader();
            this.levelColumn = new System.Windows.Forms.ColumnHeader();
            this.sourceColumn = new System.Windows.Forms.ColumnHeader();
            this.threadColumn = new System.Windows.Forms.ColumnHeader();
            this.logTextBox = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.connectionsUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.levelUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.delayUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // urlLabel
            // 
            this.urlLabel.AutoSize = true;
            this.urlLabel.Location = new System.Drawing.Point(12, 15);
            this.urlLabel.Name = "urlLabel";
            this.urlLabel.Text = "Start URL:";
            // 
            // urlTextBox
            // 
            this.urlTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.urlTextBox.Location = new System.Drawing.Point(120, 12);
            this.urlTextBox.Name = "urlTextBox";
            this.urlTextBox.Size = new System.Drawing.Size(508, 20);
            this.urlTextBox.TabIndex = 0;
            // 
            // folderLabel
            // 
            this.folderLabel.AutoSize = true;
            this.folderLabel.Location = new System.Drawing.Point(12, 41);
            this.folderLabel.Name = "folderLabel";
            this.folderLabel.Text = "Download folder:";
            // 
            // folderTextBox
            // 
            this.folderTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.folderTextBox.Location = new System.Drawing.Point(120, 38);
            this.folderTextBox.Name = "folderTextBox";
            this.folderTextBox.Size = new System.Drawing.Size(508, 20);
            this.folderTextBox.TabIndex = 1;
            // 
            // connectionsLabel
            // 
            this.connectionsLabel.AutoSize = true;
            this.connectionsLabel.Location = new System.Drawing.Point(12, 67);
            this.connectionsLabel.Name = "connectionsLabel";
            this.connectionsLabel.Text = "Connections:";
            // 
            // connectionsUpDown
            // 
            this.connectionsUpDown.Location = new System.Drawing.Point(120, 64);
            this.connectionsUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.connectionsUpDown.Name = "connectionsUpDown";
            this.connectionsUpDown.Size = new System.Drawing.Size(60, 20);
            this.connectionsUpDown.TabIndex = 2;
            this.connectionsUpDown.Value = new decimal(new int[] { 2, 0, 0, 0 });
            // 
            // levelLabel
            // 
            this.levelLabel.AutoSize = true;
            this.levelLabel.Location = new System.Drawing.Point(200, 67);
            this.levelLabel.Name = "levelLabel";
            this.levelLabel.Text = "Depth:";
            // 
            // levelUpDown
            // 
            this.levelUpDown.Location = new System.Drawing.Point(250, 64);
            this.levelUpDown.Name = "levelUpDown";
            this.levelUpDown.Size = new System.Drawing.Size(60, 20);
            this.levelUpDown.TabIndex = 3;
            this.levelUpDown.Value = new decimal(new int[] { 2, 0, 0, 0 });
            // 
            // delayLabel
            // 
            this.delayLabel.AutoSize = true;
            this.delayLabel.Location = new System.Drawing.Point(330, 67);
            this.delayLabel.Name = "delayLabel";
            this.delayLabel.Text = "Delay (ms):";
            // 
            // delayUpDown
            // 
            this.delayUpDown.Location = new System.Drawing.Point(410, 64);
            this.delayUpDown.Maximum = new decimal(new int[] { 60000, 0, 0, 0 });
            this.delayUpDown.Name = "delayUpDown";
            this.delayUpDown.Size = new System.Drawing.Size(80, 20);
            this.delayUpDown.TabIndex = 4;
            this.delayUpDown.Value = new decimal(new int[] { 100, 0, 0, 0 });
            // 
            // startButton
            // 
            this.startButton.Location = new System.Drawing.Point(12, 92);
            this.startButton.Name = "startButton";
            this.startButton.Size = new System.Drawing.Size(75, 23);
            this.startButton.TabIndex = 5;
            this.startButton.Text = "Start";
            this.startButton.Click += new System.EventHandler(this.startButton_Click);
            // 
            // stopButton
            // 
            this.stopButton.Enabled = false;
            this.stopButton.Location = new System.Drawing.Point(93, 92);
            this.stopButton.Name = "stopButton";
            this.stopButton.Size = new System.Drawing.Size(75, 23);
            this.stopButton.TabIndex = 6;
            this.stopButton.Text = "Stop";
            this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
            // 
            // countLabel
            // 
            this.countLabel.AutoSize = true;
            this.countLabel.Location = new System.Drawing.Point(180, 97);
            this.countLabel.Name = "countLabel";
            this.countLabel.Text = "0 files";
            // 
            // tasksListView
            // 
            this.tasksListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tasksListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.urlColumn,
            this.fileColumn,
            this.levelColumn,
            this.sourceColumn,
            this.threadColumn});
            this.tasksListView.Location = new System.Drawing.Point(12, 121);
            this.tasksListView.Name = "tasksListView";
            this.tasksListView.Size = new System.Drawing.Size(616, 200);
            this.tasksListView.TabIndex = 7;
            this.tasksListView.View = System.Windows.Forms.View.Details;
            // 
            // urlColumn
            // 
            this.urlColumn.Text = "URL";
            this.urlColumn.Width = 200;
            // 
            // fileColumn
            // 
            this.fileColumn.Text = "File";
            this.fileColumn.Width = 240;
            // 
            // levelColumn
            // 
            this.levelColumn.Text = "Level";
            this.levelColumn.Width = 45;
            // 
            // sourceColumn
            // 
            this.sourceColumn.Text = "Source";
            this.sourceColumn.Width = 55;
            // 
            // threadColumn
            // 
            this.threadColumn.Text = "Thread";
            this.threadColumn.Width = 55;
            // 
            // logTextBox
            // 
            this.logTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.logTextBox.Location = new System.Drawing.Point(12, 327);
            this.logTextBox.Multiline = true;
            this.logTextBox.Name = "logTextBox";
            this.logTextBox.ReadOnly = true;
            this.logTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logTextBox.Size = new System.Drawing.Size(616, 141);
            this.logTextBox.TabIndex = 8;
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(640, 480);
            this.Controls.Add(this.urlLabel);
            this.Controls.Add(this.urlTextBox);
            this.Controls.Add(this.folderLabel);
            this.Controls.Add(this.folderTextBox);
            this.Controls.Add(this.connectionsLabel);
            this.Controls.Add(this.connectionsUpDown);
            this.Controls.Add(this.levelLabel);
            this.Controls.Add(this.levelUpDown);
            this.Controls.Add(this.delayLabel);
            this.Controls.Add(this.delayUpDown);
            this.Controls.Add(this.startButton);
            this.Controls.Add(this.stopButton);
            this.Controls.Add(this.countLabel);
            this.Controls.Add(this.tasksListView);
            this.Controls.Add(this.logTextBox);
            this.Name = "MainForm";
            this.Text = "Free Website Downloader";
            ((System.ComponentModel.ISupportInitialize)(this.connectionsUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.levelUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.delayUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label urlLabel;
        private System.Windows.Forms.TextBox urlTextBox;
        private System.Windows.Forms.Label folderLabel;
        private System.Windows.Forms.TextBox folderTextBox;
        private System.Windows.Forms.Label connectionsLabel;
        private System.Windows.Forms.NumericUpDown connectionsUpDown;
        private System.Windows.Forms.Label levelLabel;
        private System.Windows.Forms.NumericUpDown levelUpDown;
        private System.Windows.Forms.Label delayLabel;
        private System.Windows.Forms.NumericUpDown delayUpDown;
        private System.Windows.Forms.Button startButton;
        private System.Windows.Forms.Button stopButton;
        private System.Windows.Forms.Label countLabel;
        private System.Windows.Forms.ListView tasksListView;
        private System.Windows.Forms.ColumnHeader urlColumn;
        private System.Windows.Forms.ColumnHeader fileColumn;
        private System.Windows.Forms.ColumnHeader levelColumn;
        private System.Windows.Forms.ColumnHeader sourceColumn;
        private System.Windows.Forms.ColumnHeader threadColumn;
        private System.Windows.Forms.TextBox logTextBox;
    }
}
