/*
 * Updates the application in place. It downloads a remote XML manifest, compares each listed
 * file's SHA-1 with the local copy, and downloads the files that differ one at a time. Each
 * download is verified before it is written, and when the queue is empty it starts Calvatia.exe
 * and exits. Started with "-create <dir>", it instead scans that directory and writes the manifest
 * to Common\VersionInfo.xml. RequiredFiles is consumed from the front, and CurrentDownloadNode
 * ties each request to its completion handler, so only one download may be in flight.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Linq;
using System.ComponentModel;

using HRUpdater.Format;

namespace HRUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private Document OnlineDocument { get; set; }
        /// <summary>
        /// The entry being downloaded; the completion handler reads its Url, Sha1 and RelativePath,
        /// so it must stay set until that handler runs.
        /// </summary>
        private Node CurrentDownloadNode { get; set; }
        private string m_strStatus;
        private List<Node> RequiredFiles;

        public MainWindow()
        {
            //Create members
            OnlineDocument = null;
            RequiredFiles = new List<Node>();
            CurrentDownloadNode = null;

            InitializeComponent();
            //Use this as data context
            this.DataContext = this;
            CurrentStatus = "Updating Calvatia. This may take a while.";

            string[] args = Environment.GetCommandLineArgs();
            // Index 0 holds the executable path, so "HRUpdater -create C:\Release" gives three
            // entries and selects manifest creation instead of updating.
            if (args.Length == 3 && args[1] == "-create")
            {
                CreateVersionInfo(args[2]);
                Environment.Exit(0);
            }

            //Dowloader the VersionInfo.xml
            WebClient versionDownloadClient = new WebClient();
            versionDownloadClient.DownloadDataCompleted += 
                new DownloadDataCompletedEventHandler(versionDownload_DownloadDataCompleted);
            // WebClient raises the completed event on the captured UI synchronization context, so
            // handlers can set CurrentStatus and show message boxes directly.
            versionDownloadClient.DownloadDataAsync(new Uri("http://www.update-server.example/update/latest/Common/VersionInfo.xml"));
        }

        public string CurrentStatus
        {
            get
            {
                return m_strStatus;
            }
            private set
            {
                m_strStatus = value;
                OnPropertyChanged("CurrentStatus");
            }
        }

        void versionDownload_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            // On a failed or empty download the status is set and nothing further is scheduled,
            // leaving the window open.
            if (e.Error != null)
            {
                CurrentStatus = "Could not retreive current version.";
                return;
            }

            Byte[] downloadedData = e.Result;
            if (downloadedData == null || downloadedData.Length == 0)
            {
                CurrentStatus = "Could not retreive current version.";
                return;
            }

            if (ParseDocument(e.Result))
            {
                //Analyze loop!
                CurrentStatus = "Prepare...";
                foreach (Node currentNode in OnlineDocument.Files)
                {
                    CurrentStatus = string.Format("Analyze... {0}", currentNode.RelativePath); 
                    if (File.Exists(currentNode.RelativePath))
                    {
                        //Compare Sha1!
                        using (SHA1CryptoServiceProvider hashProvider = new SHA1CryptoServiceProvider())
                        {
                            byte[] currentData = File.ReadAllBytes(currentNode.RelativePath);
                            string hash = BitConverter.ToString(hashProvider.ComputeHash(currentData));
                            // Both sides use BitConverter's dash-separated form, the same form
                            // CreateVersionInfo writes into the manifest.
                            if (hash == currentNode.Sha1)
                            {
                                //It's okay, skip!
                                continue;
                            }
                        }
                    }

                    // A path containing "Updater" is queued under a ".new" name, so HRUpdater.exe
                    // is downloaded to HRUpdater.exe.new and the existing file stays in place.
                    if (!currentNode.RelativePath.Contains("Updater"))
                    {
                        RequiredFiles.Add(currentNode);
                    }
                    else
                    {
                        currentNode.RelativePath += ".new";
                        RequiredFiles.Add(currentNode);
                    }
                }
                CurrentStatus = "Analyze finished...";
                DownloadNextPendingFile();
            }
        }

        private void DownloadNextPendingFile()
        {
            // An empty queue, including when every file already matched, ends the update.
            if (RequiredFiles.Count == 0)
            {
                //Update is done
                Process.Start("Calvatia.exe");
                Environment.Exit(0);
                return;
            }

            CurrentDownloadNode = RequiredFiles.ElementAt(0);
            // The entry is removed before its request starts, so each entry is attempted once
            // whether or not it succeeds.
            RequiredFiles.RemoveAt(0);

            CurrentStatus = string.Format("Download {0}", CurrentDownloadNode.RelativePath);
            WebClient webDownloadClient = new WebClient();
            webDownloadClient.DownloadDataCompleted += new DownloadDataCompletedEventHandler(webDownloadNode_DataDownloaded);
            webDownloadClient.DownloadDataAsync(new Uri(CurrentDownloadNode.Url));
        }

        void webDownloadNode_DataDownloaded(object sender, DownloadDataCompletedEventArgs e)
        {
            //Only a download whose Sha1 matches the version info replaces the file
            if (e.Error == null && BitConverter.ToString(new SHA1CryptoServiceProvider().ComputeHash(e.Result)) == CurrentDownloadNode.Sha1)
            {
                //Delete the file if it exists!
                if (File.Exists(CurrentDownloadNode.RelativePath))
                {
                    File.Delete(CurrentDownloadNode.RelativePath);
                }

                //Create all required directories
                FileInfo targetFile = new FileInfo(CurrentDownloadNode.RelativePath);
                if (!targetFile.Directory.Exists)
                {
                    targetFile.Directory.Create();
                }

                //Write the buffer to the file system
                try
                {
                    File.WriteAllBytes(CurrentDownloadNode.RelativePath, e.Result);
                }
                catch (Exception)
                {
                    MessageBox.Show(string.Format("Could not update file: {0}!", CurrentDownloadNode.RelativePath));
                }
            }
            else
            {
                // A transport error or a hash mismatch leaves the local file untouched and is only
                // reported; the remaining downloads continue.
                MessageBox.Show(string.Format("Could not update file: {0}!", CurrentDownloadNode.RelativePath));
            }

            //Reset current node and start a new download!
            CurrentDownloadNode = null;
            // Chaining the next request only from this handler keeps at most one download active.
            DownloadNextPendingFile();
        }

        private Boolean ParseDocument(Byte[] DataBuffer)
        {
            //Parse and deserialize the versioninfo.xml
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Document));
                OnlineDocument = (Document)serializer.Deserialize(new MemoryStream(DataBuffer));
                return true;
            }
            catch (Exception)
            {
                OnlineDocument = null;
                return false;
            }
        }

        private void CreateVersionInfo(String Directory)
        {
            try
            {
                Document newDocument = new Document();
                this.RecursiveFileLoop(Directory, Directory, newDocument);

                XmlSerializer serializer = new XmlSerializer(typeof(Document));
                // The path is relative to the working directory; if Common does not exist, the
                // catch shows the message and exits with code 1.
                StreamWriter writer = new StreamWriter("Common\\VersionInfo.xml");
                serializer.Serialize(writer, newDocument);
                writer.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Could not create version info: {0}", ex.Message));
                Environment.Exit(1);
            }     
        }


        private void RecursiveFileLoop(String RootPath, String DirectoryPath, Document Document)
        {
            //Loop all files in directory
            string[] files = Directory.GetFiles(DirectoryPath); 
            foreach(string file in files)
            {
                Node newNode = new Node();
                // With a root given without a trailing separator, the relative URI starts with the
                // root folder's name: C:\Release and C:\Release\Common\a.dll give
                // Release/Common/a.dll, and cutting through the first slash leaves Common/a.dll.
                var relativeUri = (new Uri(RootPath)).MakeRelativeUri(new Uri(file)).ToString();
                newNode.RelativePath = Uri.UnescapeDataString(relativeUri.Substring(relativeUri.IndexOf("/") + 1));
                // The URL keeps the escaped form (a space stays %20), while RelativePath is
                // unescaped for the file system.
                newNode.Url = string.Format("http://www.update-server.example/update/latest/{0}", relativeUri.Substring(relativeUri.IndexOf("/") + 1));

                using (SHA1CryptoServiceProvider hashProvider = new SHA1CryptoServiceProvider())
                {
                    byte[] currentData = File.ReadAllBytes(file);
                    newNode.Sha1 = BitConverter.ToString(hashProvider.ComputeHash(currentData));
                }

                //Add node!
                Document.Files.Add(newNode);
            }

            //Loop all directories
            string[] directories = Directory.GetDirectories(DirectoryPath);
            // A directory's files are listed before its subdirectories, so the manifest order, and
            // therefore the download order, is depth-first.
            foreach (string directory in directories)
            {
                RecursiveFileLoop(RootPath, directory, Document);
            }
        }

        protected void OnPropertyChanged(String name)
        {
            // Copying the delegate to a local means the null check and the call use the same
            // handler list.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
