/*
 * Runs a single file transfer described entirely by command-line arguments and then ends the
 * process. The constructor reads the arguments, the Load handler shows the window and calls the
 * transfer handler straight away, and that handler picks SFTP (through SSH.NET) or FTP (through
 * FtpWebRequest) from the host URI's scheme, then uploads or downloads. Every transfer runs on the
 * UI thread and reports into one progress bar. Whatever the outcome, a message box reports it and
 * the process exits with code 0.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Windows.Forms;

namespace FTP_Transfert
{
    public class MainForm : Form
    {
       
        #region Initialisation

        /// <summary>
        /// Shared by the two FtpWebRequest transfers, which each open and close it within one call.
        /// </summary>
        private Stream ftpStream;
        private readonly int ngFtpNumrPort;
        private readonly int ngFtpTypeOper;
        private readonly bool bgFtpCPassive;
        private readonly bool bgFtpEnablSSL;
        private readonly string sgCodeDossier;
        private readonly string sgFichierTFRT;
        private readonly string sgFtpHostName;
        private readonly string sgFtpHostPath;
        private readonly string sgFtpUserName;
        private readonly string sgFtpPassword;
        private System.ComponentModel.IContainer components;
        private Button cmdTransfert;
        private ProgressBar pbTransfertFTP;
        private FtpWebRequest ftpRequest;
        private FtpWebResponse ftpResponse;
        /// <summary>
        /// Chunk size in bytes for the FtpWebRequest copy loops; the SFTP paths set their own
        /// buffer size on the client instead.
        /// </summary>
        private int bufferSize = 2048;
        /// <summary>
        /// Always true, because the constructor never assigns it, so the transfer starts on Load
        /// without the hidden button being clicked.
        /// </summary>
        private readonly bool bgAutoStarted=true;

        public MainForm()
        {
            try
            {
                // Index 0 is the executable path, so the ten settings sit at indexes 1 to 10.
                // Flags count as on only for the exact text "1". Operation 1 uploads and 2
                // downloads.
                string[] paramArray = Environment.GetCommandLineArgs();
                sgCodeDossier = paramArray[1];
                sgFichierTFRT = paramArray[2];
                sgFtpHostName = paramArray[3];
                sgFtpHostPath = paramArray[4];
                sgFtpUserName = paramArray[5];
                sgFtpPassword = paramArray[6];
                ngFtpNumrPort = Convert.ToInt32(paramArray[7]);
                bgFtpCPassive = (paramArray[8] == "1");
                bgFtpEnablSSL = (paramArray[9] == "1");
                ngFtpTypeOper = Convert.ToInt32(paramArray[10]);
            }
            catch
            {
                // Too few arguments, or a port or operation that is not an integer, ends the
                // process quietly with code 0 before any window exists.
                Environment.Exit(0);
            }
            InitializeComponent();
            Text += ": " + sgCodeDossier;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            pbTransfertFTP.Value = 0;
            // Shown before the transfer because the transfer runs synchronously inside this Load
            // handler; otherwise nothing would appear until it finished.
            Show();
            if (bgAutoStarted) cmdTransfert_Click(null, null);
        }
        
        #endregion
        
        #region Transferts

        /// <summary>
        /// SSH.NET progress callback taking the byte count so far. Invoke marshals to the bar's
        /// thread, and the value is capped at Maximum so an oversize count cannot make the
        /// assignment throw.
        /// </summary>
        private void UpdateProgresBarSFTP(UInt64 udloaded)
        {
            pbTransfertFTP.Invoke((MethodInvoker)delegate
            {
                int val = (int)udloaded;
                if (val > pbTransfertFTP.Maximum)
                    val = pbTransfertFTP.Maximum;
                pbTransfertFTP.Value = val;
            });
        }

        private bool uploadSFTP(string localFile, ref string errormessage)
        {
            bool bResultat = false;
            try
            {
                errormessage = "";
                using (var sFTP_Client = new Renci.SshNet.SftpClient(new UriBuilder(sgFtpHostName).Host, ngFtpNumrPort, sgFtpUserName, sgFtpPassword))
                {
                    sFTP_Client.Connect();
                    if (sFTP_Client.IsConnected)
                    {
                        // The upload lands in this remote directory under the local file's name,
                        // so the remote name comes from localFile.
                        sFTP_Client.ChangeDirectory(sgFtpHostPath);
                        using (var fileStream = new FileStream(localFile, FileMode.Open))
                        {
                            pbTransfertFTP.Invoke((MethodInvoker)delegate
                            {
                                // The bar's scale is the file's byte count, matching the raw byte
                                // counts the callback passes. The cast limits this to sizes that
                                // fit in an int.
                                pbTransfertFTP.Maximum = (int)fileStream.Length;
                            });
                            sFTP_Client.BufferSize = 4 * 1024; // bypass Payload error large files
                            sFTP_Client.UploadFile(fileStream, Path.GetFileName(localFile), UpdateProgresBarSFTP);
                            bResultat = true;
                        }
                        sFTP_Client.Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                errormessage += ex.ToString();
            }
            return bResultat;
        }

        private bool uploadXFTP(string remoteFile, string localFile, ref string errormessage)
        {            
            bool bResultat = false;
            try
            {
                errormessage = "";
                // The FTP paths measure progress in thousandths, so Maximum is fixed at 1000
                // rather than the file size.
                pbTransfertFTP.Value = 0;
                pbTransfertFTP.Maximum = 1000;
                string ftpServer = sgFtpHostName + ":" + ngFtpNumrPort; 

                ftpRequest = (FtpWebRequest)WebRequest.Create(ftpServer + sgFtpHostPath + remoteFile);
                ftpRequest.Credentials = new NetworkCredential(sgFtpUserName, sgFtpPassword);
                ftpRequest.UseBinary = true;
                ftpRequest.KeepAlive = true;
                // Measured in milliseconds, this bounds each read or write on the data stream.
                ftpRequest.ReadWriteTimeout = 500000;
                ftpRequest.EnableSsl = bgFtpEnablSSL;
                ftpRequest.UsePassive = bgFtpCPassive;
                ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                ftpStream = ftpRequest.GetRequestStream();

                FileStream fs = new FileStream(localFile, FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[bufferSize];
                int bytesSent = fs.Read(buffer, 0, bufferSize);
                try
                {
                    // totalsent counts bytes read so far, one chunk ahead of what has been
                    // written. Example with 5000 bytes and 2048-byte chunks: after the first write
                    // it is 4096, giving 819; after the second it is 5000, giving 1000.
                    long totalsent = bytesSent;
                    long flsize = fs.Length;
                    while (bytesSent != 0)
                    {
                        ftpStream.Write(buffer, 0, bytesSent);
                        bytesSent = fs.Read(buffer, 0, bufferSize);
                        // An empty file would divide by zero, so progress is skipped and the bar
                        // is set to 1000 only when the loop ends.
                        if (flsize != 0)
                        {
                            totalsent += bytesSent;
                            int percentSent = (int)((totalsent * 1000) / flsize);
                            if (percentSent > 1000) percentSent = 1000;
                            pbTransfertFTP.Value = percentSent;
                        }
                        // Lets the form repaint the bar, because the loop blocks the UI thread
                        // that would otherwise process paint messages.
                        Application.DoEvents();
                    }
                    bResultat = true;
                    pbTransfertFTP.Value = 1000;
                }
                catch (Exception ex)
                {
                    errormessage += ex.ToString();
                }

                // Reached after the inner catch as well, so the file and request stream are closed
                // even when a write failed partway.
                fs.Close();
                ftpStream.Close();
                ftpRequest = null;
            }
            catch (Exception ex)
            {
                errormessage += ex.ToString();
            }
            return bResultat;
        }
        
        private bool downloadSFTP(string remoteFile, string localFile, ref string errormessage)
        {
            bool bResultat = false;
            try
            {
                errormessage = "";
                using (var sFTP_Client = new Renci.SshNet.SftpClient(new UriBuilder(sgFtpHostName).Host, ngFtpNumrPort, sgFtpUserName, sgFtpPassword))
                {
                    sFTP_Client.Connect();
                    if (sFTP_Client.IsConnected)
                    {
                        using (var fileStream = File.Create(localFile))
                        {
                            pbTransfertFTP.Invoke((MethodInvoker)delegate
                            {
                                pbTransfertFTP.Maximum = (int)fileStream.Length;
                            });
                            sFTP_Client.BufferSize = 4 * 1024;
                            sFTP_Client.DownloadFile(sgFtpHostPath + remoteFile, fileStream, UpdateProgresBarSFTP);
                            bResultat = true;
                        }
                    }
                    sFTP_Client.Disconnect();
                }
            }
            catch (Exception ex)
            {
                errormessage += ex.ToString();
            }
            return bResultat;
        }

        private bool downloadXFTP(string remoteFile, string localFile, ref string errormessage)
        {
            bool bResultat = false;
            try
            {
                errormessage = "";
                pbTransfertFTP.Value = 0;
                pbTransfertFTP.Maximum = 1000;
                string ftpServer = sgFtpHostName + ":" + ngFtpNumrPort;
                ftpRequest = (FtpWebRequest)WebRequest.Create(ftpServer + sgFtpHostPath + remoteFile);
                ftpRequest.Credentials = new NetworkCredential(sgFtpUserName, sgFtpPassword);
                ftpRequest.EnableSsl = bgFtpEnablSSL;
                // A first SIZE request fetches the remote length used to scale progress. A second
                // request is then needed because each FtpWebRequest carries a single command.
                ftpRequest.Method = WebRequestMethods.Ftp.GetFileSize;
                ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                long flSize = ftpResponse.ContentLength;

                ftpRequest = (FtpWebRequest)WebRequest.Create(ftpServer + sgFtpHostPath + remoteFile);
                ftpRequest.Credentials = new NetworkCredential(sgFtpUserName, sgFtpPassword);
                ftpRequest.UseBinary = true;
                ftpRequest.KeepAlive = true;
                ftpRequest.ReadWriteTimeout = 500000;
                ftpRequest.EnableSsl = bgFtpEnablSSL;
                ftpRequest.UsePassive = bgFtpCPassive;
                ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;
                ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                ftpStream = ftpResponse.GetResponseStream();


                FileStream fileStream = new FileStream(localFile, FileMode.Create);
                byte[] dataBuffer = new byte[bufferSize];
                int receivedBytes = ftpStream.Read(dataBuffer, 0, bufferSize);
                try
                {
                    long totalreceived = receivedBytes;
                    while (receivedBytes > 0)
                    {
                        fileStream.Write(dataBuffer, 0, receivedBytes);
                        receivedBytes = ftpStream.Read(dataBuffer, 0, bufferSize);
                        // If the size is unknown or zero, progress is skipped; the bar stays at
                        // its last value and the copy still runs to the end.
                        if (flSize > 0)
                        {
                            totalreceived += receivedBytes;
                            int percentReceived = (int)((totalreceived * 1000) / flSize);
                            if (percentReceived > 1000) percentReceived = 1000;
                            pbTransfertFTP.Value = percentReceived;
                        }
                        Application.DoEvents();
                    }
                    bResultat = true;
                }
                catch (Exception ex)
                {
                    errormessage += ex.ToString();
                }

                // These closes run even after a failure inside the copy loop, because that catch
                // does not leave the method.
                fileStream.Close();
                ftpStream.Close();
                ftpResponse.Close();
                ftpRequest = null;
            }
            catch (Exception ex)
            {
                errormessage += ex.ToString();
            }
            return bResultat;
        }

        #endregion
        
        #region Envoi - Reception

        private void cmdTransfert_Click(object sender, EventArgs e)
        {
            cmdTransfert.Enabled = false;
            try
            {
                string errormessage = "";
                bool bTransfert = false;
                bool bSFTP = false;
                try
                {
                    // A host value that is not an absolute URI, such as a bare host name, throws
                    // here and is treated as SFTP; any scheme other than "sftp" uses
                    // FtpWebRequest.
                    Uri uri = new Uri(sgFtpHostName);
                    bSFTP = (uri.Scheme == "sftp");
                }
                catch
                {
                    bSFTP = true;
                }
                string localFile = sgFichierTFRT;
                // The remote name is always the local file's name, so both directions use the same
                // name on each side.
                string remoteFile = Path.GetFileName(sgFichierTFRT);
                // Any operation code other than 1 or 2 transfers nothing, leaving bTransfert false
                // and showing the failure message with an empty error text.
                switch (ngFtpTypeOper)
                {
                    case 1:
                        if (bSFTP) bTransfert = uploadSFTP(localFile, ref errormessage);
                        else bTransfert = uploadXFTP(remoteFile, localFile, ref errormessage);
                        break;
                    case 2:
                        if (bSFTP) bTransfert = downloadSFTP(remoteFile, localFile, ref errormessage);
                        else bTransfert = downloadXFTP(remoteFile, localFile, ref errormessage);
                        break;
                }

                if (bTransfert)
                {
                    MessageBox.Show(this, "Transfert du dossier terminé.",
                                    "Transfert-FTP", MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(this, "Échec du transfert de dossier." + "\r" + errormessage,
                                    "Transfert-FTP", MessageBoxButtons.OK, 
                                    MessageBoxIcon.Exclamation);
                }
            }
            catch
            {
            }
            // Ends the process after the message box on both success and failure, and after any
            // swallowed exception, with the same exit code 0.
            Environment.Exit(0);
        }

        #endregion
        
        #region Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The button is hidden and the control box removed, so the user cannot start or close
        /// anything; the window lives only as long as the automatic transfer.
        /// </summary>
        private void InitializeComponent()
        {
            this.cmdTransfert = new System.Windows.Forms.Button();
            this.pbTransfertFTP = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // cmdTransfert
            // 
            this.cmdTransfert.Location = new System.Drawing.Point(0, 5);
            this.cmdTransfert.Name = "cmdTransfert";
            this.cmdTransfert.Size = new System.Drawing.Size(15, 25);
            this.cmdTransfert.TabIndex = 2;
            this.cmdTransfert.Text = "Execute";
            this.cmdTransfert.UseVisualStyleBackColor = true;
            this.cmdTransfert.Visible = false;
            this.cmdTransfert.Click += new System.EventHandler(this.cmdTransfert_Click);
            // 
            // pbTransfertFTP
            // 
            this.pbTransfertFTP.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pbTransfertFTP.Location = new System.Drawing.Point(15, 5);
            this.pbTransfertFTP.Name = "pbTransfertFTP";
            this.pbTransfertFTP.Size = new System.Drawing.Size(465, 25);
            this.pbTransfertFTP.TabIndex = 8;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(489, 36);
            this.ControlBox = false;
            this.Controls.Add(this.pbTransfertFTP);
            this.Controls.Add(this.cmdTransfert);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Transfert via FTP";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
