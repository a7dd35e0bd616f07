/*
 * Shows a post-capture report for one captured archive and checks the archive's contents against
 * its metadata. The constructor reads the metadata, records whether the phase reference was
 * connected, and runs CheckDataFileMd5Sums. That method stores PASS, FAIL or N/A strings in
 * fields. ShowReportOnScreen later reads those fields, together with the RunData counters, to fill
 * the text area, so the checks must finish before the window loads. Once the content is rendered,
 * any FAIL leads to an offer to delete the archive and raise RetryCapture. The report can also be
 * saved as a text file next to the archive, and the archive's folder can be opened.
 */
namespace CableDataCollector
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Security.Cryptography;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Input;
    using Ionic.Zip;

    using Forms = System.Windows.Forms;

    /// <summary>
    /// Interaction logic for CaptureReport.xaml
    /// </summary>
    public partial class CaptureReport
    {
        #region Constructor

        /// <summary>
        /// The CaptureResult error message window constructor. 
        /// Processes report, fills grid and enables export functionality. 
        /// </summary>
        /// <param name="rundata">The run data.</param>
        /// <param name="status">The overall capture status.</param>
        /// <param name="fileName">The zip file name.</param>
        public CaptureReport(RunData rundata, string status, string fileName)
        {
            this.InitializeComponent();

            // Once the window has loaded, focus is moved forward from the window to its first
            // focusable element.
            this.Loaded += (sender, e) =>
                {
                    this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                };

            this.Focus();
            this.Topmost = true;
            this.overallStatus = status;
            this.zipFileName = fileName;
            this.runData = rundata;
            var metaData = new MetaData();
            // The metadata object is filled in place from the archive named by fileName; both the
            // phase reference check and the checksum checks below read from it.
            metaData.DeserializeMetaData(fileName, ref metaData);

            // PhaseReferenceConnected is held as text, and Convert.ToBoolean accepts only true or
            // false text, so any other value throws FormatException and the constructor fails.
            if (Convert.ToBoolean(metaData.PhaseReferenceConnected.ToLower()))
            {
                this.phaseReferenceConnected = "PASS";
            }
            else
            {
                this.phaseReferenceConnected = "FAIL";
            }

            // Runs in the constructor so the checksum fields hold their final values before
            // Window_Loaded builds the report and Window_ContentRendered decides whether to offer
            // a retry.
            this.CheckDataFileMd5Sums(fileName, metaData);
        }

        #endregion

        /// <summary>Occurs when the user asks to retry the capture.</summary>
        public event RetryEventHandler RetryCapture;

        /// <summary>The retry capture delegate.</summary>
        public delegate void RetryEventHandler(object sender, EventArgs e);

        #region Member Variables

        /// <summary>The runData instance variable.</summary>
        private RunData runData;

        /// <summary>The overall capture status instance variable.</summary>
        private string overallStatus = string.Empty;

        /// <summary>The zip file name instance variable.</summary>
        private string zipFileName = string.Empty;

        /// <summary>The  md 5 check string instance variable.</summary>
        private string md5ValidCh1 = "N/A";

        /// <summary>The  md 5 check string instance variable.</summary>
        private string md5ValidCh2 = "N/A";

        /// <summary>The  md 5 check string instance variable.</summary>
        private string md5ValidCh3 = "N/A";

        /// <summary>The  md 5 check string instance variable.</summary>
        private string xmlFileValid = string.Empty;

        /// <summary> The phase reference connected check string instance variable.</summary>
        private string phaseReferenceConnected = string.Empty;
        #endregion

        #region Window Controls

        /// <summary>
        /// Loads data into window and displays. 
        /// </summary>
        /// <param name="sender">The object calling this method.</param>
        /// <param name="e">The arguments sent with this method call.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // overallStatus is inserted as given; for example, a status of completed reads
            // "Capture completed." followed by a new line.
            this.txtblDescription.Text =
                string.Format(CultureInfo.CurrentCulture, "Capture {0}. \nPlease find Capture Report below.", this.overallStatus);
            this.ShowReportOnScreen();
        }

        /// <summary>
        /// Offers a retry when any post capture check has failed. 
        /// </summary>
        /// <param name="sender">The object calling this method.</param>
        /// <param name="e">The arguments sent with this method call.</param>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Only the literal string FAIL triggers the offer; N/A for an unchecked channel and an
            // empty xmlFileValid for unchecked metadata do not.
            if (this.phaseReferenceConnected == "FAIL" || this.xmlFileValid == "FAIL" || this.md5ValidCh1 == "FAIL" || this.md5ValidCh2 == "FAIL" || this.md5ValidCh3 == "FAIL")
            {
                if (Utils.ShowError(
                    "One or more post data capture checks have failed which means\nthat analsysis of this data may not be possible.\n\nIt is strongly recommend that the capture is attempted again\nin order to collect data which can be analysed.\n\nWould you like to delete this invalid capture file and start another data capture on the same cable?",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // The archive is deleted before the window closes, and subscribers are told to
                    // retry only after both steps, so a new capture does not start while this
                    // report is open or while the failed file still exists.
                    File.Delete(this.zipFileName);
                    this.Close();
                    this.RetryCapture?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The save report to file method.
        /// </summary>
        /// <param name="sender">The object calling this method.</param>
        /// <param name="e">The arguments sent with this method call.</param>
        private void btnSaveToFile_Click(object sender, RoutedEventArgs e)
        {
            this.SaveReportToFile();
        }

        /// <summary>
        /// The close button clicked event. 
        /// </summary>
        /// <param name="sender">The object calling this method.</param>
        /// <param name="e">The arguments sent with this method call.</param>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        #endregion

        #region Private_Methods

        /// <summary>
        /// The show items on screen method.
        /// </summary>
        private void ShowReportOnScreen()
        {
            // Elapsed capture time as a TimeSpan, formatted further down as hours, minutes and
            // seconds.
            var captureDuration = this.runData.CaptureEndDate - this.runData.CaptureDate;

            short xmlFileCount = 0;
            short zipFileCount = 0;

            this.txtReportArea.AppendText("Captured Data Location: " + this.zipFileName + "\r");

            var fInfo = new FileInfo(this.zipFileName);
            // Sizes above 1000 bytes use integer division by 1000, so 2500 bytes shows as 2KBytes
            // while exactly 1000 bytes still shows as 1000Bytes.
            if (fInfo.Length > 1000)
            {
                this.txtReportArea.AppendText("Captured Data Archive size: " + (fInfo.Length / 1000) + "KBytes\r");
            }
            else
            {
                this.txtReportArea.AppendText("Captured Data Archive size: " + fInfo.Length + "Bytes\r");
            }

            using (ZipFile zip = new ZipFile(this.zipFileName))
            {
                // Entries are counted by substring, not by extension: a name containing .zip
                // anywhere counts as zip, a name containing both .zip and .xml is counted only
                // once as zip, and all other entries are ignored.
                foreach (var entry in zip)
                {
                    if (entry.FileName.Contains(".zip"))
                    {
                        zipFileCount++;
                    }
                    else if (entry.FileName.Contains(".xml"))
                    {
                        xmlFileCount++;
                    }
                }
            }

            this.txtReportArea.AppendText(
                "Captured Data Archive contains: " + zipFileCount + " .zip file(s) and " + xmlFileCount + " .xml file(s)\r");

            this.txtReportArea.AppendText("\rData Statistics\r");
            // Hours come from TotalHours so captures longer than a day keep counting up, while
            // minutes and seconds come from the TimeSpan itself; 1 day 3 h 5 min 9 s prints as
            // 27:05:09.
            this.txtReportArea.AppendText(
                "Data Capture Duration (hh:mm:ss): "
                + string.Format(CultureInfo.CurrentCulture, "{0:00}:{1:mm\\:ss}", (int)captureDuration.TotalHours, captureDuration) + "\r");
            this.txtReportArea.AppendText("Number of Events Captured: " + this.runData.EventsCounter + "\r");
            // WaveformCounter indices 0 to 2 correspond to channels 1 to 3, so the array must hold
            // at least three entries.
            this.txtReportArea.AppendText("Number of Waveforms Captured on Channel 1: " + this.runData.WaveformCounter[0] + "\r");
            this.txtReportArea.AppendText("Number of Waveforms Captured on Channel 2: " + this.runData.WaveformCounter[1] + "\r");
            this.txtReportArea.AppendText("Number of Waveforms Captured on Channel 3: " + this.runData.WaveformCounter[2] + "\r");
            // Extended capture details are listed only when the intelligent capture switch is
            // enabled in the run's configuration.
            if (this.runData.CurrentConfiguration.IntelligentCaptureSwitch.Enabled)
            {
                if (this.runData.CaptureResult.ExtendedCaptureRequired)
                {
                    this.txtReportArea.AppendText($"Extended capture required.\r");
                    this.txtReportArea.AppendText($"PD detected: {this.runData.CaptureResult.PdDetected}. Noise Level: {this.runData.CaptureResult.NoiseLevel}. On channel {this.runData.CaptureResult.Channel} using trigger channel {this.runData.CaptureResult.TriggerChannel} for {this.runData.CaptureResult.Filter}\r");
                }
                else
                {
                    this.txtReportArea.AppendText("Extended capture not required.\r");
                }
            }

            this.txtReportArea.AppendText("Number of Phase Reference Lost Errors: " + this.runData.CurrentConfiguration.TotalPhaseLostCounter + "\r");

            this.txtReportArea.AppendText("\rData File Checks\r");
            // These lines show the strings set by the constructor and CheckDataFileMd5Sums; a
            // channel whose data file was never matched still reads N/A.
            this.txtReportArea.AppendText("Phase Reference Connected: " + this.phaseReferenceConnected + "\r");
            this.txtReportArea.AppendText("Metadata File Checksum: " + this.xmlFileValid + "\r");
            this.txtReportArea.AppendText("Channel 1 Data File Checksum: " + this.md5ValidCh1 + "\r");
            this.txtReportArea.AppendText("Channel 2 Data File Checksum: " + this.md5ValidCh2 + "\r");
            this.txtReportArea.AppendText("Channel 3 Data File Checksum: " + this.md5ValidCh3 + "\r");
        }

        /// <summary>
        /// The save report to file method. 
        /// </summary>
        private void SaveReportToFile()
        {
            // call file save dialog
            var sfd = new Forms.SaveFileDialog();
            sfd.DefaultExt = ".txt";
            sfd.Filter = "Text Files|*.txt";
            // The dialog opens in the archive's folder with a suggested name derived from the
            // archive, for example run1.zip becomes run1-CaptureReport.txt; Replace changes every
            // .zip in the name, not just the ending.
            sfd.InitialDirectory = new FileInfo(this.zipFileName).Directory.ToString();
            sfd.FileName = new FileInfo(this.zipFileName).Name.Replace(".zip", "-CaptureReport.txt");

            var userClickedOk = sfd.ShowDialog();

            if (Forms.DialogResult.OK == userClickedOk)
            {
                if (!string.IsNullOrEmpty(sfd.FileName))
                {
                    // The whole flow document is read as plain text and written out one line at a
                    // time, so each line ends with the writer's newline rather than with the
                    // text's own separators.
                    var range = new TextRange(this.txtReportArea.Document.ContentStart, this.txtReportArea.Document.ContentEnd);

                    var reader = new StringReader(range.Text);
                    // OpenFile creates or overwrites the chosen file; closing the writer below
                    // flushes it and releases the file.
                    TextWriter tw = new StreamWriter(sfd.OpenFile());

                    string strReader;
                    while ((strReader = reader.ReadLine()) != null)
                    {
                        tw.WriteLine(strReader);
                    }

                    tw.Close();
                }

                // The message is shown after any OK result, even when the file name was empty and
                // nothing was written.
                MessageBox.Show("File Saved successfully to " + sfd.FileName);
            }
        }

        /// <summary>
        /// The show files in capture directory method.
        /// </summary>
        /// <param name="sender">The object calling this method.</param>
        /// <param name="e">The arguments sent with this method call.</param>
        private void btnOpenDirectory_Click(object sender, RoutedEventArgs e)
        {
            // Opens the archive's folder with the shell's default handler for directories.
            System.Diagnostics.Process.Start(new FileInfo(this.zipFileName).Directory.ToString());
        }

        /// <summary>
        /// MD5 Hash checks for the captured files.
        /// </summary>
        /// <param name="circuitZipFileName">The circuit zip file name.</param>
        /// <param name="metaData">The metaData.</param>
        /// <returns>
        /// True or False Status <see cref="bool"/>.
        /// </returns>
        public bool CheckDataFileMd5Sums(string circuitZipFileName, MetaData metaData)
        {
            // Becomes false only when a metadata XML entry has no FileMD5 node; checksum
            // mismatches are reported through the fields, not through the return value.
            var status = true;

            var metaDataVersion = new Version(metaData.SoftwareVersion);
            var requiredCheckVersion = new Version("2.2.4");

            // Archives written by software older than 2.2.4 are not checked at all, which leaves
            // xmlFileValid empty and every channel at N/A; new Version throws if SoftwareVersion
            // is not a dotted number string.
            if (metaDataVersion >= requiredCheckVersion)
            {
                using (var zip = new ZipFile(circuitZipFileName))
                {
                    foreach (var e in zip)
                    {
                        var extension = Path.GetExtension(e.FileName);
                        if (extension != null && extension.Equals(".xml"))
                        {
                            using (var stream = new MemoryStream())
                            {
                                // The entry is unpacked into memory and rewound so that
                                // XmlDocument reads it from the start.
                                e.Extract(stream);
                                stream.Seek(0, SeekOrigin.Begin);

                                var xmlDocument = new System.Xml.XmlDocument { PreserveWhitespace = false };
                                xmlDocument.Load(stream);

                                // Finds FileMD5 elements at any depth under any Metadata element;
                                // only the first match is used.
                                var md5Nodes = xmlDocument.SelectNodes("//Metadata//FileMD5");
                                if (md5Nodes.Count > 0)
                                {
                                    var md5String = md5Nodes[0].InnerText;
                                    // The checksum element is removed and the document is saved
                                    // again before hashing, so the hash covers the document
                                    // without its own checksum. A match therefore needs the
                                    // re-saved bytes, with whitespace not preserved, to equal the
                                    // bytes the stored value was computed from.
                                    md5Nodes[0].ParentNode.RemoveChild(md5Nodes[0]);
                                    using (var tempStream = new MemoryStream())
                                    {
                                        xmlDocument.Save(tempStream);
                                        var hash = Convert.ToBase64String(GenerateMd5Sum(tempStream));
                                        if (md5String == hash)
                                        {
                                            this.xmlFileValid = "PASS";
                                        }
                                        else
                                        {
                                           this.xmlFileValid = "FAIL";
                                           // continue skips the zip test below, which could not
                                           // match an .xml entry; a later .xml entry in the
                                           // archive can still overwrite xmlFileValid.
                                           continue;
                                        }
                                    }
                                }
                                else
                                {
                                    status = false;
                                }
                            }
                        }

                        extension = Path.GetExtension(e.FileName);
                        if (extension != null && extension.Equals(".zip"))
                        {
                            using (var stream = new MemoryStream())
                            {
                                e.Extract(stream);
                                // The inner archive's extracted bytes are hashed and then compared
                                // in Base64 with the checksum recorded for its channel.
                                var hash = GenerateMd5Sum(stream);

                                // The phase token from the entry name decides the channel.
                                // Channels are tried in order 1, 2, 3, so if two channel phases
                                // are equal only the first is checked, and a name matching none of
                                // them is skipped.
                                if (this.GetDataFilePhase(e.FileName).Equals(metaData.Channel1Phase))
                                {
                                    if (Convert.ToBase64String(hash).Equals(metaData.Channel1DataMd5))
                                    {
                                        this.md5ValidCh1 = "PASS";
                                    }
                                    else
                                    {
                                        this.md5ValidCh1 = "FAIL";
                                        // A mismatch ends the whole scan, so entries after this
                                        // one, including other channels' files and any later .xml,
                                        // stay unchecked and keep their current values.
                                        break;
                                    }
                                }
                                else if (this.GetDataFilePhase(e.FileName).Equals(metaData.Channel2Phase))
                                {
                                    if (Convert.ToBase64String(hash).Equals(metaData.Channel2DataMd5))
                                    {
                                        this.md5ValidCh2 = "PASS";
                                    }
                                    else
                                    {
                                        this.md5ValidCh2 = "FAIL";
                                        break;
                                    }
                                }
                                else if (this.GetDataFilePhase(e.FileName).Equals(metaData.Channel3Phase))
                                {
                                    if (Convert.ToBase64String(hash).Equals(metaData.Channel3DataMd5))
                                    {
                                        this.md5ValidCh3 = "PASS";
                                    }
                                    else
                                    {
                                        this.md5ValidCh3 = "FAIL";
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return status;
        }

        /// <summary>
        /// Rewinds first because both callers pass a stream positioned at its end after writing;
        /// without the seek the hash would cover no bytes. The caller keeps ownership of the
        /// stream.
        /// </summary>
        private static byte[] GenerateMd5Sum(MemoryStream memoryStream)
        {
            using (var md5 = MD5.Create())
            {
                memoryStream.Seek(0, SeekOrigin.Begin);
                return md5.ComputeHash(memoryStream);
            }
        }

        /// <summary>
        /// Returns the third underscore-separated part of the entry name, for example a_b_P_c.zip
        /// gives P; a name with fewer than two underscores throws IndexOutOfRangeException.
        /// </summary>
        private string GetDataFilePhase(string dataFileName)
        {
            return dataFileName.Split('_')[2];
        }
        #endregion
    }
}
