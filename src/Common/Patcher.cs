/*
 * Patches the game folder against a server's file list, then starts the game. StartPatch compares
 * the online version with the patcher's own version; if they differ it downloads a new executable
 * and swaps itself in through a batch file. If they match, Check loads lines of the form "path
 * crc32 size" and a background worker gathers every file that is missing or differs into NewFiles.
 * Those files are then downloaded one after another, each completion starting the next, while a
 * one-second timer reports the speed. Separately, LoadNews loads the news images and cycles them
 * on a dispatcher timer.
 */
using System;
using System.IO;
using System.Windows;
using System.Net;
using System.Diagnostics;
using System.Threading;
using Force.Crc32;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Timers;
using System.Linq;
using System.Windows.Data;
using System.Globalization;

namespace BasePatcher.Common
{
    /// <summary>
    /// Binding converter that scales a numeric value by the factor given as the converter
    /// parameter, for example 800 with parameter "0.5" gives the string "400".
    /// </summary>
    public class WindowSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter is parsed with the invariant culture so a "." decimal separator works
            // on any locale, while the bound value is converted with the current culture.
            return (System.Convert.ToDouble(value) * System.Convert.ToDouble(parameter, CultureInfo.InvariantCulture)).ToString("G0", CultureInfo.InvariantCulture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only: returning UnsetValue means no value is written back to the source.
            return DependencyProperty.UnsetValue;
        }
    }
}

namespace BasePatcher.Components
{
    public abstract class Network
    {
        /// <summary>
        /// Server file list shared between Check, the worker and its progress handler; each line is
        /// split on single spaces into path, hash and size.
        /// </summary>
        static string[] list;
        /// <summary>
        /// Filled on the worker thread and only read after RunWorkerCompleted, so the download
        /// chain sees a finished list.
        /// </summary>
        static readonly List<Newfile> NewFiles = new List<Newfile>();
        static readonly BackgroundWorker CheckWorker = new BackgroundWorker();
        static System.Timers.Timer timer;

        public static void StartPatch()
        {
            // The first non-empty line of the version page holds the version; a null result means
            // LoadHTML has already shown the error and is shutting down.
            string[] version = LoadHTML(Interface.onlineversion);

            if (version == null)
            {
                return;
            }

            // Exact string match: any difference, including whitespace or case, triggers a
            // self-update.
            if (version[0] == Interface.selfversion)
            {
                Check();
            }
            else
            {
                MessageBox.Show("A patcher frissíti önmagát...");
                WebClient myClient = new WebClient();
                myClient.DownloadFileCompleted += Newversion_DownloadCompleted;
                // Saved as new.exe in the current directory, where the batch script expects to
                // find it.
                myClient.DownloadFileAsync(new Uri(Interface.newexe), "new.exe");
            }
        }
        ///<summary>Az exe a kész letöltés után kicseréli önmagát.</summary>
        static void Newversion_DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // IsFailed has already shown the error and requested shutdown, so nothing more is done
            // here.
            if (IsFailed(e))
            {
                return;
            }

            StreamWriter writer = new StreamWriter("update.bat");
            // Four pings to the loopback address pause about three seconds, giving the running exe
            // time to exit so its file can be deleted and replaced.
            writer.WriteLine("ping -n 4 127.0.0.1 > nul");
            writer.WriteLine("del \"" + AppDomain.CurrentDomain.FriendlyName + "\"");
            writer.WriteLine("ren new.exe \"" + AppDomain.CurrentDomain.FriendlyName + "\"");
            writer.WriteLine("start \"\" \"" + AppDomain.CurrentDomain.FriendlyName + "\"");
            writer.Close();
            Process.Start("update.bat");
            // The batch runs on after this process exits, then renames new.exe and restarts it
            // under the old name.
            Application.Current.Shutdown();
        }

        ///<summary>Ha a letöltés vagy az ellenőrzés hibával ért véget, kiírja a hibát és leállítja a patchert.</summary>
        static bool IsFailed(AsyncCompletedEventArgs e)
        {
            // RunWorkerCompletedEventArgs derives from AsyncCompletedEventArgs, so both download
            // completions and the check worker use this test; callers must return when it yields
            // true.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
                Application.Current.Shutdown();
            }
            return e.Error != null;
        }

        public static string GetFileHash(string filePath)
        {
            byte[] fileBytes = File.ReadAllBytes(filePath);
            // CRC32 as eight lowercase hex digits, for example 0x1A2B becomes "00001a2b"; the
            // list's hash must be written the same way to match.
            string fileHash = Crc32Algorithm.Compute(fileBytes).ToString("x8");
            return fileHash;
        }

        public static string[] LoadHTML(string url)
        {
            WebClient client = new WebClient
            {
                Proxy = null // Jelenleg lustaság, mivel máshol nincs definiálva a proxy. Ha valahol nincs szükség a proxyra, akkor legyen Proxy = null.
            };

            try
            {
                var response = client.DownloadString(url);
                // The non-greedy pattern removes each tag on its own, keeping the text between
                // tags.
                var html = Regex.Replace(response, "<.*?>", string.Empty); // Csak a .html-ben legyenek a sorok
                // Blank lines and carriage returns are dropped before splitting, for example
                // "<p>a</p>\n\n<p>b</p>\n" yields the two lines "a" and "b".
                var text = Regex.Replace(html, @"^\s*$\n|\r", string.Empty, RegexOptions.Multiline).TrimEnd().Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                return text;
            }
            catch (Exception ex)
            {
                // Any download error ends the patcher; callers receive null and must stop.
                MessageBox.Show(ex.Message);
                Application.Current.Shutdown();
            }
            return null;
        }

        public static void Check()
        {
            // Clears the previous run's log so the new log covers only this check.
            if (Interface.enablelog && File.Exists(Interface.logname))
            {
                File.Delete(Interface.logname);
            }

            list = LoadHTML(Interface.List);

            if (list == null)
            {
                return;
            }

            Interface.Window.CompleteMax = list.Length;

            CheckWorker.WorkerReportsProgress = true;
            CheckWorker.DoWork += CheckWorker_DoWork;
            CheckWorker.ProgressChanged += CheckWorker_ProgressChanged;
            CheckWorker.RunWorkerCompleted += CheckWorker_RunWorkerCompleted;

            foreach (string part in list)
            {
                // Every line must have a third field holding an integer byte count, or indexing or
                // conversion throws here.
                Interface.totalsize += Convert.ToInt64(part.Split(' ')[2]);
            }

            Interface.Window.completeProgress.Visibility = Visibility.Visible;
            Interface.Window.completeProgressGrid.Visibility = Visibility.Visible;

            // The comparison runs off the UI thread; its results come back through ProgressChanged
            // and RunWorkerCompleted.
            CheckWorker.RunWorkerAsync();
        }

        public static void CheckWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            foreach (string line in list)
            {
                string[] data = line.Split(' ');
                // Entries whose path resolves outside the base folder are skipped, so they are
                // neither counted as done nor downloaded.
                if (!IsInsideBaseFolder(data[0]))
                {
                    continue;
                }
                var fileInfo = new FileInfo(data[0]);

                if (File.Exists(data[0]))
                {
                    // Size is compared first, so a file of the wrong length is queued without
                    // reading it for a hash.
                    if (fileInfo.Length == Convert.ToInt64(data[2]))
                    {
                        if (data[1] == GetFileHash(data[0]))
                        {
                            // An up-to-date file reports its data array so the UI thread can add
                            // its size to the overall progress.
                            CheckWorker.ReportProgress(1, data);
                        }
                        else
                        {
                            Newfile newadd = new Newfile
                            {
                                Name = data[0],
                                Size = Convert.ToInt64(data[2])
                            };
                            NewFiles.Add(newadd);
                        }
                    }
                    else
                    {
                        Newfile newadd = new Newfile
                        {
                            Name = data[0],
                            Size = Convert.ToInt64(data[2])
                        };
                        NewFiles.Add(newadd);
                    }
                }
                else
                {
                    Newfile newadd = new Newfile
                    {
                        Name = data[0],
                        Size = Convert.ToInt64(data[2])
                    };
                    NewFiles.Add(newadd);
                }
            }
        }

        private static bool IsInsideBaseFolder(string relativePath)
        {
            try
            {
                // The trailing separator is normalised so a sibling folder such as "C:\GameX"
                // cannot pass as being inside "C:\Game".
                string baseFolder = Path.GetFullPath(Directory.GetCurrentDirectory()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(Path.Combine(baseFolder, relativePath));
                // For example with base "C:\Game\", "../x.dat" resolves to "C:\x.dat" and is
                // rejected; the comparison ignores case.
                return fullPath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Paths that GetFullPath cannot resolve, such as ones with invalid characters,
                // count as outside.
                return false;
            }
        }

        ///<summary>Jelentés az első fájlok ellenőrzésének százalékáról.</summary>
        public static void CheckWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState is string[] data)
            {
                Interface.ChangeCompleteProgress(Convert.ToInt64(data[2]));
                Interface.lastBytes = 0; // Erre igazából nem lenne szükség, mivel ilyen nem fordulhat elő.
            }
        }

        public static void CheckWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsFailed(e))
            {
                return;
            }

            if (NewFiles.Count != 0)
            {
                Interface.Window.actualFileStackPanel.Visibility = Visibility.Visible;
                timer = new System.Timers.Timer
                {
                    Interval = 1000 // Milliszekundumban adjuk meg! Normál: 1000
                };
                timer.Elapsed += Timer_Elapsed;
                // Speed is measured from this moment, just before the first download begins.
                lastNotificationTime = DateTime.Now;

                DownloadFiles(0);
            }
            else
            {
                // Nothing to download: progress is marked full and the game starts directly.
                Interface.Window.CompleteProgress = 100;
                Game.StartGame();
            }
        }

        /// <summary>
        /// Position of the current download in NewFiles, shared with the completion handler that
        /// advances it.
        /// </summary>
        static int index;

        public static void DownloadFiles(int i)
        {
            index = i;

            // The same check as in the worker, repeated right before writing to disk; a rejected
            // name stops the chain with an exception.
            if (!IsInsideBaseFolder(NewFiles[i].Name))
            {
                throw new InvalidOperationException(NewFiles[i].Name);
            }

            // Only names containing a forward slash get their parent folder created before the
            // download.
            if (NewFiles[i].Name.Contains("/"))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(NewFiles[i].Name));
            }

            Interface.Window.ActualFile = NewFiles[i].Name;

            var client = new WebClient
            {
                Proxy = null // Jelenleg lustaság, mivel máshol nincs definiálva a proxy. Ha valahol nincs szükség a proxyra, akkor legyen Proxy = null.
            };

            if (index == 0)
            {
                // The speed timer starts once, with the first file, and runs until the last file
                // completes.
                timer.Start();
            }

            client.DownloadProgressChanged += WebClient_DownloadProgressChanged;
            client.DownloadFileCompleted += WebClient_DownloadFileCompleted;
            Interface.Log(NewFiles[index].Name + " letöltése...");
            // The URL is Folder plus the relative name, and the file is written to that same
            // relative path.
            client.DownloadFileAsync(new Uri(Interface.Folder + NewFiles[i].Name), NewFiles[i].Name);
        }

        private static readonly object lockObject = new object();
        static DateTime lastNotificationTime = DateTime.MinValue;

        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            double MBpS;

            lock (lockObject)
            {
                // Timer ticks run on a thread-pool thread, so the counters shared with the
                // download handlers are read and reset under the lock.
                double elapsedSeconds = (DateTime.Now - lastNotificationTime).TotalSeconds;
                // Bytes since the last tick are the finished-file remainder plus current progress
                // minus the last reading, for example (0 + 3,145,728 - 1,048,576) over 1 s is 2
                // MB/s.
                MBpS = (fileSize + downloaded - Interface.lastBytes) / elapsedSeconds / (1024.0 * 1024.0);
                fileSize = 0L;
                Interface.lastBytes = downloaded;
            }

            lastNotificationTime = DateTime.Now;

            Interface.ChangeDownloadSpeed(MBpS);
        }

        private static long TotalBytesToReceive;
        private static long fileSize = 0L;
        private static long downloaded = 0L;

        private static void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Interface.ChangeCurrentProgress(e.ProgressPercentage);

            lock (lockObject)
            {
                // Lusta megoldás, de jelenleg ez is jó. Bug: csak első fájl ellenőrzésének végénél volt hiba, ekkor 0 volt ez az érték.
                if (TotalBytesToReceive == 0L)
                {
                    // Captured once per file and reset to zero on completion, so it holds the
                    // current file's total.
                    TotalBytesToReceive = e.TotalBytesToReceive;
                }
                downloaded = e.BytesReceived;
            }
        }
        private static void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (IsFailed(e))
            {
                return;
            }

            lock (lockObject)
            {
                // Adds the part of the finished file that no tick has counted yet, so the next
                // speed reading includes it even though lastBytes restarts at zero.
                fileSize += TotalBytesToReceive - Interface.lastBytes;
                TotalBytesToReceive = 0L;
                downloaded = 0;
                Interface.lastBytes = 0;
            }

            Interface.ChangeCompleteProgress(NewFiles[index].Size);

            // Each completion starts the next download, so the files are fetched strictly one at a
            // time in list order.
            if (index != NewFiles.Count - 1)
            {
                Interface.Log(NewFiles[index].Name);
                DownloadFiles(index + 1);
            }
            else
            {
                timer.Stop();
                Interface.Window.CompleteProgress = 100;
                Thread.Sleep(100); // Ez jelenleg nem kell, de csak mert az nincs definiálva, hogy deninte frissüljön fel a %-ban a telt állapot.
                Game.StartGame();
            }
        }

        #region News

        public static void LoadNews()
        {
            string[] paths = LoadHTML(Interface.News);

            if (paths != null)
            {
                List<NewsImage> images = new List<NewsImage>();

                for (int i = 0; i < paths.Length; i++)
                {
                    // Each line of the news page is a path relative to PatcherFolder, and the
                    // joined result must form an absolute URI.
                    paths[i] = Interface.PatcherFolder + paths[i];

                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    img.UriSource = new Uri(paths[i], UriKind.Absolute);
                    img.EndInit();

                    images.Add(new NewsImage
                    {
                        IsSelected = i == 0,
                        Index = i,
                        Source = img
                    });

                    // The first image is both marked selected and shown, so the rotation starts
                    // from index 0.
                    if (i == 0)
                    {
                        Interface.Window.SelectedImage = images[0];
                    }
                }
                Interface.Window.ImageSources = images.ToArray();

                // A single image needs no rotation, so the timer is only created for two or more.
                if (images.Count > 1)
                {
                    Interface.Window.newsTimer = new DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(Interface.NewsChangeTime)
                    };
                    Interface.Window.newsTimer.Tick += NewsTimer_Tick;
                    Interface.Window.newsTimer.Start();
                }
            }
        }

        private static void NewsTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // If no image is marked selected, the rotation restarts at index 0.
                NewsImage selectedImage = Interface.Window.ImageSources.FirstOrDefault(x => x.IsSelected);
                int index = 0;
                if (selectedImage != null)
                {
                    index = selectedImage.Index + 1;
                    selectedImage.IsSelected = false;
                    // Wraps around, for example with three images the selection moves from index 2
                    // back to 0.
                    if (index >= Interface.Window.ImageSources.Length)
                    {
                        index = 0;
                    }
                }

                var image = Interface.Window.ImageSources[index];
                image.IsSelected = true;
                Interface.Window.SelectedImage = image;
            }
            catch
            {
            }
        }

        #endregion
    }
}
