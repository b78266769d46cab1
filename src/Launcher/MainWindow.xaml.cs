/*
 * Picks a client type from the launch argument, fetches a JSON version manifest, and brings the
 * updater, the launcher and the chosen game up to date before starting the game with a token.
 * CheckForUpdates compares local version files with the manifest in a fixed order: updater, then
 * launcher, then game. Each pass starts at most one download. The updateLauncher and updateUpdater
 * flags in launchData decide which completion handler startDownload attaches, so they are set
 * before it is called. The updater handler calls CheckForUpdates again, while the launcher and
 * game handlers end the process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SimpleJSON;

namespace Launcher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created fresh in LauncherWindow_Loaded and read by every later step, so no other method
        /// may run before the window has loaded.
        /// </summary>
        public LaunchData launchData;
        /// <summary>
        /// Filled by CheckForUpdates before any download starts; the completion handlers read file
        /// URLs and versions from it.
        /// </summary>
        public VersionData versionData;

        /// <summary>
        /// The folder of the running executable; the version files, the temp folder and Updater.exe
        /// all sit under it.
        /// </summary>
        public static string basePath
        {
            get
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Shared download target for game archives, used by both UpdateGame and
        /// client_DownloadFileCompleted; the launcher and updater downloads use local paths of
        /// their own.
        /// </summary>
        public static string tempFile
        {
            get
            {
                return basePath + @"/temp/temp-file";
            }
        }
        public static string installPath
        {
            get
            {
                return basePath + @"/Current";
            }
        }

        /// <summary>
        /// Returns the JSON manifest holding a file URL and a version for each component.
        /// </summary>
        string versionBundleUrl
        {
            get
            {
                return "https://game-api.ixvoro.example/client/getClientVersion.php";
            }
        }

        /// <summary>
        /// Set in LauncherWindow_Loaded before CheckForUpdates runs; UpdateGame deletes this folder
        /// and the archive is extracted back into it.
        /// </summary>
        private static string installPathCurrent
        {
            get; set;
        }
        /// <summary>
        /// Joined to installPathCurrent to form the executable path that LaunchGame starts.
        /// </summary>
        private static string currentFile
        {
            get; set;
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// With no argument the plain client is chosen and no token is set, so an up-to-date
        /// install reaches RedirectToGames through LaunchGame. With an argument, its prefix and
        /// slashes are removed and the rest is split on '_': for example "Workshop_abc123" gives
        /// type "Workshop" and token "abc123".
        /// </summary>
        public void LauncherWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Cursor = Cursors.Wait;

            launchData = new LaunchData();
            launchData.updateLauncher = false;
            launchData.updateUpdater = false;

            // Index 0 of GetCommandLineArgs is the executable itself, so fewer than two entries
            // means no launch argument was passed.
            if (Environment.GetCommandLineArgs().Length < 2)
            {
                // Unparsed is later passed to Updater.exe, so the default has the same Type_Token
                // shape with an empty token.
                launchData.Unparsed = "Client_";
                launchData.Client = ClientType.Client;

                installPathCurrent = installPath + "/Client/";
                currentFile = "/ixvoro.exe";
                CheckForUpdates();
            } else
            {
                launchData.Unparsed = Environment.GetCommandLineArgs()[1].Replace("ixvoro:", "").Replace("/", "");
                // An empty argument splits into one empty element, which matches no type and falls
                // to the final else branch.
                launchData.Data = launchData.Unparsed.Split('_').ToArray();

                if (launchData.Data == null || launchData.Data.Length < 1)
                {
                    RedirectToGames();
                    return;
                }

                // Shows the part count only until CheckForUpdates replaces the text.
                updateText.Text = launchData.Data.Length.ToString();

                // The match is exact and case-sensitive; any other first part opens the games page
                // instead of updating.
                if ( launchData.Data[0] == "Client")
                {
                    launchData.Client = ClientType.Client;

                    installPathCurrent = installPath + "/Client/";
                    currentFile = "/ixvoro.exe";
                } else if (launchData.Data[0] == "Workshop")
                {
                    launchData.Client = ClientType.Workshop;

                    installPathCurrent = installPath + "/Workshop/";
                    currentFile = "/ixvoro_workshop.exe";
                } else if (launchData.Data[0] == "AdminClient")
                {
                    launchData.Client = ClientType.AdminClient;

                    installPathCurrent = installPath + "/AdminClient/";
                    currentFile = "/ixvoro.exe";
                } else
                {
                    RedirectToGames();
                    return;
                }

                // The token is optional at this point; LaunchGame checks it only after every
                // update has finished.
                if (launchData.Data.Length >= 2)
                    launchData.Token = launchData.Data[1];

                CheckForUpdates();
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread. Each missing or differing version file starts its
        /// own download and ends this pass; only when all three match does the game launch.
        /// </summary>
        public void CheckForUpdates()
        {
            updateText.Text = "Checking for updates...";
            
            string result = "";

            try
            {
                // Any WebException, including HTTP error statuses, ends with the same message and
                // a delayed exit.
                result = HttpGet(versionBundleUrl);
            } catch (WebException)
            {
                updateText.Text = "Unable to verify game version";
                DelayedExit();
                return;
            }

            JSONNode json = JSON.Parse(result);

            // Maintenance is "no" only when the field is present and false; a missing field counts
            // as "yes". The value is passed to the game after the token.
            if (json["maintenance"] != null && json["maintenance"] == false)
                launchData.Maintenance = "no";
            else
                launchData.Maintenance = "yes";

            // This also sets launchData.gameType for the chosen client, which the game version
            // comparison below depends on.
            versionData = buildVersionData(json);

            if (versionData.isNull)
            {
                updateText.Text = "Unable to verify game version";
                DelayedExit();
                return;
            }

            // Compares the whole file text without trimming, so "1.0\n" against a manifest value
            // of "1.0" counts as a mismatch and triggers a download.
            if (!File.Exists(basePath + "version-updater") || File.ReadAllText(basePath + "version-updater") != versionData.Updater.Version)
            {
                UpdateUpdater();
                return;
            }

            if (!File.Exists(basePath + "version") || File.ReadAllText(basePath + "version") != versionData.Launcher.Version)
            {
                UpdateLauncher();
                return;
            }

            if (!File.Exists(installPathCurrent + "/version"))
            {
                UpdateGame();
                return;
            }

            string localVersion = File.ReadAllText(installPathCurrent + "/version");

            // An empty version file is treated like a missing one, which forces a reinstall.
            if (localVersion.Length < 1)
            {
                UpdateGame();
                return;
            }

            // Only an exact string match with gameType.Version launches the game. Any other value
            // reinstalls, so "1.2" against "1.2.0" downloads the game again.
            switch (localVersion)
            {
                default:
                    UpdateGame();
                    break;

                case String version when version == launchData.gameType.Version:
                    LaunchGame();
                    break;
            }
        }

        /// <summary>
        /// Each entry reads "file" and "version" under its manifest key, and a missing key leaves
        /// those fields null for isNull to report. The client type chosen at load time decides
        /// which entry becomes gameType.
        /// </summary>
        public VersionData buildVersionData(JSONNode node)
        {
            VersionData versionData = new VersionData();

            versionData.Client = new VersionType(node["client"], "client");
            versionData.Workshop = new VersionType(node["workshop"], "workshop");
            versionData.Launcher = new VersionType(node["launcher"], "launcher");
            versionData.Updater = new VersionType(node["updater"], "updater");
            versionData.AdminClient = new VersionType(node["admin-client"], "admin-client");

            if (launchData.Client == ClientType.Client)
                launchData.gameType = versionData.Client;
            else if (launchData.Client == ClientType.Workshop)
                launchData.gameType = versionData.Workshop;
            else if (launchData.Client == ClientType.Launcher)
                launchData.gameType = versionData.Launcher;
            else if (launchData.Client == ClientType.Updater)
                launchData.gameType = versionData.Updater;
            else if (launchData.Client == ClientType.AdminClient)
                launchData.gameType = versionData.AdminClient;

            return versionData;
        }

        /// <summary>
        /// A missing token opens the games page, but a token of one to four characters is rejected
        /// with an error. The game gets a single argument of the form token_maintenance, for
        /// example "abc123_no". If the start succeeds, the process exits at once; if it fails, the
        /// message stays for six seconds.
        /// </summary>
        public void LaunchGame()
        {
            if (launchData.Token == null || launchData.Token.Length < 1)
            {
                RedirectToGames();
                return;
            }

            updateText.Text = "Launching game...";

            if (launchData.Token == null || launchData.Token.Length < 5)
            {
                updateText.Text = "Error: Invalid token.";
                DelayedExit();
                return;
            }

            if (launchData.Maintenance == null || launchData.Maintenance.Length < 1)
            {
                updateText.Text = "Error: Invalid launch arguments.";
                DelayedExit();
                return;
            }

            if (!File.Exists(installPathCurrent + currentFile))
            {
                updateText.Text = "Error: Could not find file for '" + installPathCurrent + currentFile + "' ";
                DelayedExit();
                return;
            }

            var startInfo = new ProcessStartInfo(installPathCurrent + currentFile, launchData.Token + "_" + launchData.Maintenance);
            startInfo.WindowStyle = ProcessWindowStyle.Normal;

            try
            {
                Process.Start(startInfo);
                Environment.Exit(0);
            }
            catch (InvalidOperationException e)
            {
                updateText.Text = "Launch game (1): " + e.Message;
            }
            catch (ArgumentNullException e)
            {
                updateText.Text = "Launch game (2): " + e.Message;
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                updateText.Text = "Launch game (3): " + e.Message;
            } catch (FileNotFoundException e)
            {
                updateText.Text = "Launch game (4): " + e.Message;
            }

            DelayedExit(6000);
        }

        /// <summary>
        /// Setting updateLauncher before startDownload is what sends completion to
        /// launcher_DownloadFileCompleted. Any earlier temp/Launcher.exe is removed first.
        /// </summary>
        public void UpdateLauncher()
        {
            if (!Directory.Exists(basePath + "/temp"))
                Directory.CreateDirectory(basePath + "/temp");

            launchData.updateLauncher = true;

            updateText.Text = "Downloading launcher...";

            string tempFile = basePath + "/temp/Launcher.exe";

            if (File.Exists(tempFile))
                File.Delete(tempFile);

            startDownload(tempFile);
        }

        /// <summary>
        /// Setting updateUpdater routes completion to updater_DownloadFileCompleted, which clears
        /// the flag again.
        /// </summary>
        public void UpdateUpdater()
        {
            if (!Directory.Exists(basePath + "/temp"))
                Directory.CreateDirectory(basePath + "/temp");

            launchData.updateUpdater = true;

            updateText.Text = "Downloading updater...";

            string tempFile = basePath + "/temp/Updater.exe";

            if (File.Exists(tempFile))
                File.Delete(tempFile);

            startDownload(tempFile);
        }

        /// <summary>
        /// Removes the whole install folder so that extraction starts from an empty folder, because
        /// ZipFile.ExtractToDirectory throws if a target file already exists. If the delete fails
        /// with an IOException, for example while the game is running, the error text is shown and
        /// nothing is downloaded.
        /// </summary>
        public void UpdateGame()
        {
            if (Directory.Exists(installPathCurrent))
            {
                try
                {
                    Directory.Delete(installPathCurrent, true);
                }
                catch (IOException e)
                {
                    updateText.Text = e.Message;
                    return;
                }
            }

            if (!Directory.Exists(basePath + "/temp"))
                Directory.CreateDirectory(basePath + "/temp");

            updateText.Text = "Downloading " + launchData.gameType.Name + "...";

            if (File.Exists(tempFile))
                File.Delete(tempFile);

            startDownload(tempFile);
        }

        /// <summary>
        /// The launcher flag is checked before the updater flag, so the launcher download wins if
        /// both are set. WebClient started from the UI thread raises its events back on that
        /// thread, which lets the handlers update controls directly.
        /// </summary>
        public void startDownload(string destination)
        {
            // Create a download instance
            var client = new WebClient();

            // Setup events
            client.DownloadProgressChanged += client_DownloadProgressChanged;

            if (launchData.updateLauncher)
            {
                client.DownloadFileCompleted += launcher_DownloadFileCompleted;
                client.DownloadFileAsync(new Uri(versionData.Launcher.File), destination);
            } else
            {
                if (launchData.updateUpdater)
                {
                    client.DownloadFileCompleted += updater_DownloadFileCompleted;
                    client.DownloadFileAsync(new Uri(versionData.Updater.File), destination);
                } else
                {
                    // Setup events specific to the client
                    client.DownloadFileCompleted += client_DownloadFileCompleted;

                    // Begin downloading
                    client.DownloadFileAsync(new Uri(launchData.gameType.File), destination);
                }
            }
        }

        /// <summary>
        /// The displayed fraction is received bytes over total bytes: 512 of 2048 gives 0.25.
        /// </summary>
        public void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            var bytesLoaded = double.Parse(e.BytesReceived.ToString());
            var bytesTotal = double.Parse(e.TotalBytesToReceive.ToString());
                
            // Update progress bar on launcher
            downloadProgress.Offset = bytesLoaded / bytesTotal;
        }

        /// <summary>
        /// Extracts the archive into the install folder, deletes the archive, and writes the
        /// manifest version into the folder so the next CheckForUpdates launches directly. The Exit
        /// call after LaunchGame ends the process even when LaunchGame returns.
        /// </summary>
        public void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                updateText.Text = "Error downloading file. Try again";
                DelayedExit();
                return;
            }

            updateText.Text = "Extracting...";
            ZipFile.ExtractToDirectory(tempFile, installPathCurrent);

            if (File.Exists(tempFile))
                File.Delete(tempFile);

            updateText.Text = "Verifying version...";

            if (File.Exists(installPathCurrent + "/version"))
                File.Delete(installPathCurrent + "/version");

            File.WriteAllText(installPathCurrent + "/version", launchData.gameType.Version);

            updateText.Text = "Launching game...";
            LaunchGame();
            Environment.Exit(0);
        }

        /// <summary>
        /// Stores the new version as temp/version beside the downloaded temp/Launcher.exe, then
        /// starts the existing Updater.exe with the original unparsed argument and exits.
        /// Updater.exe is present here because CheckForUpdates handles the updater before the
        /// launcher.
        /// </summary>
        public void launcher_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                updateText.Text = "Error downloading file. Try again";
                DelayedExit();
                return;
            }

            updateText.Text = "Verifying version...";

            if (File.Exists(basePath + "/version"))
                File.Delete(basePath + "/version");

            File.WriteAllText(basePath + "/temp/version", versionData.Launcher.Version);

            updateText.Text = "Finishing updating launcher...";

            if (!File.Exists(basePath + "/Updater.exe"))
            {
                updateText.Text = "An error has occured.";
                DelayedExit();
                return;
            }

            try
            {
                Process.Start(basePath + "/Updater.exe", launchData.Unparsed);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show("1: " + ex.Message);
            } catch (System.ComponentModel.Win32Exception ex)
            {
                MessageBox.Show("2: " + ex.Message);
            } catch (FileNotFoundException ex)
            {
                MessageBox.Show("3: " + ex.Message);
            } catch (ArgumentNullException ex)
            {
                MessageBox.Show("4: " + ex.Message);
            }

            try
            {
                Environment.Exit(0);
            } catch (SystemException ex)
            {
                MessageBox.Show("5: " + ex.Message);
            }
        }

        public void updater_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                updateText.Text = "Error downloading file. Try again";
                DelayedExit();
                return;
            }

            // The old executable and its version file are removed first so the move below has a
            // free target.
            if (File.Exists(basePath + "/Updater.exe"))
                File.Delete(basePath + "/Updater.exe");

            if (File.Exists(basePath + "/version-updater"))
                File.Delete(basePath + "/version-updater");

            try
            {
                File.Move(basePath + "/temp/Updater.exe", basePath + "/Updater.exe");
            } catch (IOException) { } finally
            {
                // Sits in finally, so the version is recorded even when the move throws an
                // IOException.
                File.WriteAllText(basePath + "/version-updater", versionData.Updater.Version);

                updateText.Text = "Verifying updater...";
                Thread.Sleep(500);

                // Cleared before the new pass so that a later download is not routed back to this
                // handler.
                launchData.updateUpdater = false;
                CheckForUpdates();
            }
        }

        /// <summary>
        /// Blocks until the whole body has been read, then trims surrounding whitespace before the
        /// JSON parse.
        /// </summary>
        public static string HttpGet(string url)
        {
            var request = WebRequest.Create(url);
            var response = request.GetResponse();

            var stream = new StreamReader(response.GetResponseStream());

            return stream.ReadToEnd().Trim();
        }

        /// <summary>
        /// Returns at once and exits from a thread-pool continuation after the delay, so the status
        /// text stays visible until then. The default delay is three seconds.
        /// </summary>
        public void DelayedExit(int milliseconds = 3000)
        {
            Task.Delay(milliseconds).ContinueWith(_ => Environment.Exit(0));
        }

        /// <summary>
        /// Opens the games page in the default browser and ends the launcher.
        /// </summary>
        public void RedirectToGames()
        {
            Process.Start("http://ixvoro.example/games");
            Environment.Exit(0);
        }
    }
}
