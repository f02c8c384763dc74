/*
 * Shows a modeless, always-on-top dialog that reports one download's URI, target file, description
 * and byte count. ShowForm clears the abort flag, disables the owner control and shows the form.
 * SetProgress(DownloadProgressEventArgs) is then called for each chunk: it updates the bar and
 * passes the Abort button's flag back through e.Cancel. HideForm re-enables the owner and hides
 * the form. Application.DoEvents keeps the dialog responsive while the download runs on the
 * calling thread.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace SmartAssembly
{
	internal class DownloadProgressForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox localFileName;
		private System.Windows.Forms.TextBox uri;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.TextBox bytes;
		private System.Windows.Forms.Button btAbort;
		private System.Windows.Forms.TextBox description;
		private System.Windows.Forms.Label label3;
		
		private static DownloadProgressForm _defForm = null;
		public static DownloadProgressForm DefaultForm {get {return _defForm;}}
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Set by the Abort button and read only in SetProgress(e), so a click takes effect at the
		/// next progress report; ShowForm clears it for each new download.
		/// </summary>
		private bool _abort = false;
		private Control _owner =null;
		public Control OwnerControl {get {return this._owner;}set {this._owner = value;}}
		
		public DownloadProgressForm()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.localFileName = new System.Windows.Forms.TextBox();
			this.uri = new System.Windows.Forms.TextBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.label4 = new System.Windows.Forms.Label();
			this.bytes = new System.Windows.Forms.TextBox();
			this.btAbort = new System.Windows.Forms.Button();
			this.description = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(0, 36);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(72, 16);
			this.label1.TabIndex = 0;
			this.label1.Text = "Origin URI:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(0, 60);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(72, 16);
			this.label2.TabIndex = 0;
			this.label2.Text = "Dest File:";
			// 
			// localFileName
			// 
			this.localFileName.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.localFileName.Location = new System.Drawing.Point(80, 56);
			this.localFileName.Name = "localFileName";
			this.localFileName.ReadOnly = true;
			this.localFileName.Size = new System.Drawing.Size(544, 20);
			this.localFileName.TabIndex = 3;
			this.localFileName.Text = "";
			// 
			// uri
			// 
			this.uri.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.uri.Location = new System.Drawing.Point(80, 32);
			this.uri.Name = "uri";
			this.uri.ReadOnly = true;
			this.uri.Size = new System.Drawing.Size(544, 20);
			this.uri.TabIndex = 2;
			this.uri.Text = "";
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.groupBox1.Controls.Add(this.progressBar1);
			this.groupBox1.Controls.Add(this.label4);
			this.groupBox1.Controls.Add(this.bytes);
			this.groupBox1.Location = new System.Drawing.Point(0, 88);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(624, 64);
			this.groupBox1.TabIndex = 4;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Download progress...";
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.progressBar1.Location = new System.Drawing.Point(8, 40);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(608, 16);
			this.progressBar1.TabIndex = 0;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 16);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(144, 16);
			this.label4.TabIndex = 0;
			this.label4.Text = "Downloaded/Total (bytes):";
			// 
			// bytes
			// 
			this.bytes.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.bytes.Location = new System.Drawing.Point(160, 12);
			this.bytes.Name = "bytes";
			this.bytes.ReadOnly = true;
			this.bytes.Size = new System.Drawing.Size(456, 20);
			this.bytes.TabIndex = 1;
			this.bytes.Text = "";
			this.bytes.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			// 
			// btAbort
			// 
			this.btAbort.Anchor = System.Windows.Forms.AnchorStyles.Top;
			this.btAbort.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btAbort.Location = new System.Drawing.Point(264, 160);
			this.btAbort.Name = "btAbort";
			this.btAbort.Size = new System.Drawing.Size(104, 24);
			this.btAbort.TabIndex = 5;
			this.btAbort.Text = "&Abort";
			this.btAbort.Click += new System.EventHandler(this.btAbort_Click);
			// 
			// description
			// 
			this.description.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.description.Location = new System.Drawing.Point(80, 8);
			this.description.Name = "description";
			this.description.ReadOnly = true;
			this.description.Size = new System.Drawing.Size(544, 20);
			this.description.TabIndex = 1;
			this.description.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(0, 12);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(72, 16);
			this.label3.TabIndex = 0;
			this.label3.Text = "Description:";
			// 
			// DownloadProgressForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(626, 186);
			this.ControlBox = false;
			this.Controls.Add(this.description);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.btAbort);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.localFileName);
			this.Controls.Add(this.uri);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.label2);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "DownloadProgressForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		public void SetProgress(DownloadProgressEventArgs e)
		{
			SetProgress(e.Current, e.UpperBound);
			e.Cancel =this._abort;
			Application.DoEvents();
		}

		public void ShowForm(SmartAssemblyEventArgs sa)
		{
			this._abort =false;
			if(this._owner!=null) 
				_owner.Enabled = false;

			this.SetSmartAssembly(sa);
			this.SetProgress(0,0);
			
			this.btAbort.Focus();

			this.Show();
		}

		public void HideForm()
		{
			if(this._owner!=null) 
				this._owner.Enabled = true;
			this.Hide();
		}

		private void SetProgress(int current, int total)
		{
			this.bytes.Text =string.Format("{0}/{1}",current.ToString("#,##0"),total.ToString("#,##0"));

			// A total of -1 updates only the text, for example current 1234 shows "1,234/-1"; any
			// other total becomes the bar's Maximum, and current must lie between 0 and it.
			if(total != -1) 
			{
				this.progressBar1.Minimum=0;
				this.progressBar1.Maximum=total;
				this.progressBar1.Value=current;
			}
			
			Application.DoEvents();
		}

		private void SetSmartAssembly(SmartAssemblyEventArgs e)
		{
			this.uri.Text = e==null?string.Empty:e.URI.ToString();
			this.localFileName.Text = e==null?string.Empty:e.LocalFilePath;
			this.description.Text = e==null||null == e.AssemblyIdentity?string.Empty: e.AssemblyIdentity.ToString();
		}

		private void btAbort_Click(object sender, System.EventArgs e)
		{
			this._abort = true;
		}
	}
}
