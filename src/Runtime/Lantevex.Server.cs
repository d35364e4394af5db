/*
 * Runs a Windows tray application that starts, stops and watches a local Node-based server for one
 * install folder, and offers menu shortcuts to its web pages, logs, startup setting and update
 * check. Main resolves the root folder and derives a per-root name that keys both a
 * single-instance mutex and the startup registry value. The constructor builds the menu and then,
 * through a hidden dispatch control, queues an initial start on the UI loop. Change runs the
 * bootstrap script through node.exe, while a 4-second timer calls RefreshHealth to probe the local
 * HTTP health endpoint. The shared busy flag keeps these two paths from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// As an ApplicationContext, this class keeps the message loop alive with no visible form, and
/// ExitThread ends Application.Run.
/// </summary>
internal class LantevexServerTray : System.Windows.Forms.ApplicationContext {
  /// <summary>
  /// Process-wide settings, filled once in Main before the tray instance is constructed.
  /// </summary>
  static string Root;
  static string Node;
  static string RunName;
  static string RootId;
  static string TestReport;
  static string Releases;
  static bool Preview;
  static System.Threading.Mutex Instance;
  static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();
  [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "DestroyIcon")] static extern bool DestroyIcon(System.IntPtr handle);
  /// <summary>
  /// Returns the text after the prefix in the first argument that starts with it, or null when none
  /// does. "--preview=" alone yields "", which is still non-null.
  /// </summary>
  static string Option(string[] args, string prefix) { foreach (var a in args) if (a.StartsWith(prefix)) return a.Substring(prefix.Length); return null; }
  /// <summary>
  /// Wraps a value in double quotes and backslash-escapes any inner quotes, for command lines and
  /// the Run registry value.
  /// </summary>
  static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }

  [System.STAThread]
  static void Main(string[] args) {
    System.Windows.Forms.Application.EnableVisualStyles();
    System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    // Forces TLS 1.2 for the HTTPS release check in Updates.
    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
    try {
      // TrimEnd strips the trailing backslash that BaseDirectory carries, so the same folder
      // hashes the same whether it came from --root or the default.
      Root = System.IO.Path.GetFullPath(Option(args, "--root=") ?? System.AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
      Node = Option(args, "--node=") ?? System.IO.Path.Combine(Root, "runtime", "node.exe");
      // The hash input is lower-cased and uses forward slashes, so "C:\Apps\Lantevex" and
      // "c:/apps/lantevex" give one name. The first 16 hex characters (8 bytes) of the SHA-256 are
      // appended to "LANTEVEX.Server.".
      using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) { RunName = "LANTEVEX.Server." + System.BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Root.Replace('\\', '/').ToLowerInvariant()))).Replace("-", "").Substring(0, 16); }
      // RootId is that 16-character suffix in lower case, which RefreshHealth compares with the
      // server's reported instance.
      RootId = RunName.Substring("LANTEVEX.Server.".Length).ToLowerInvariant(); TestReport = Option(args, "--test-report="); Preview = Option(args, "--preview=") != null;
      Releases = Option(args, "--releases=") ?? "https://www.releases.example";
      // Startup switches are handled before the mutex, so they work while a tray is already
      // running. If both are given, enable wins.
      if (System.Array.IndexOf(args, "--startup-enable") >= 0 || System.Array.IndexOf(args, "--startup-disable") >= 0) { SetStartup(System.Array.IndexOf(args, "--startup-enable") >= 0); return; }
      // The Local\ mutex is per session. A second tray for the same root finds it already owned
      // and exits silently.
      bool created; Instance = new System.Threading.Mutex(true, @"Local\" + RunName, out created); if (!created) return;
      // Preview mode shows the menu and pumps messages once so it lays out. It then renders the
      // menu to the image path given by --preview= and returns without entering the message loop.
      using (var tray = new LantevexServerTray()) { string preview = Option(args, "--preview="); if (preview != null) { tray.menu.Show(new System.Drawing.Point(0, 0)); System.Windows.Forms.Application.DoEvents(); using (var image = new System.Drawing.Bitmap(tray.menu.Width, tray.menu.Height)) { tray.menu.DrawToBitmap(image, new System.Drawing.Rectangle(System.Drawing.Point.Empty, image.Size)); image.Save(preview); } tray.menu.Close(); return; } else System.Windows.Forms.Application.Run(tray); } Instance.ReleaseMutex();
    } catch (System.Exception error) { System.Windows.Forms.MessageBox.Show(error.Message, "LANTEVEX Server", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
  }

  /// <summary>
  /// The Run value repeats --root and --node, so the instance launched at logon derives the same
  /// RunName. DeleteValue with false ignores a missing value.
  /// </summary>
  static void SetStartup(bool enabled) { using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) if (enabled) key.SetValue(RunName, Quote(System.Reflection.Assembly.GetExecutingAssembly().Location) + " --root=" + Quote(Root) + " --node=" + Quote(Node)); else key.DeleteValue(RunName, false); }

  readonly System.Windows.Forms.NotifyIcon icon = new System.Windows.Forms.NotifyIcon();
  readonly System.Windows.Forms.ContextMenuStrip menu = new System.Windows.Forms.ContextMenuStrip();
  readonly System.Windows.Forms.ToolStripMenuItem state = new System.Windows.Forms.ToolStripMenuItem();
  readonly System.Windows.Forms.ToolStripMenuItem start = new System.Windows.Forms.ToolStripMenuItem();
  readonly System.Windows.Forms.ToolStripMenuItem stop = new System.Windows.Forms.ToolStripMenuItem();
  readonly System.Windows.Forms.ToolStripMenuItem restart = new System.Windows.Forms.ToolStripMenuItem();
  readonly System.Windows.Forms.ToolStripMenuItem startup = new System.Windows.Forms.ToolStripMenuItem();
  readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
  /// <summary>
  /// Hidden control whose handle lets BeginInvoke queue work onto the UI thread once
  /// Application.Run is pumping.
  /// </summary>
  readonly System.Windows.Forms.Control dispatch = new System.Windows.Forms.Control();
  /// <summary>
  /// 3210 is only the initial port. It is replaced from the status output and from
  /// data/network.json. busy blocks overlapping actions.
  /// </summary>
  int port = 3210; string version = "0.14.2"; string lastError = ""; bool busy;
  bool online;
  System.IntPtr nativeIcon;

  LantevexServerTray() {
    dispatch.CreateControl();
    menu.Font = new System.Drawing.Font("Segoe UI", 10F); state.Text = "LANTEVEX Server · Démarrage…"; state.Enabled = false; menu.Items.Add(state); menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
    Add("Ouvrir ma bibliothèque", () => Open("/")); Add("Gestion de mon serveur", () => Open("/?manage=server")); Add("Activité et lectures en cours", () => Open("/?manage=server"));
    menu.Items.Add(new System.Windows.Forms.ToolStripSeparator()); start.Text = "Démarrer le serveur"; start.Click += async delegate { await Change("start"); }; stop.Text = "Arrêter le serveur"; stop.Click += async delegate { await Change("stop"); }; restart.Text = "Redémarrer le serveur"; restart.Click += async delegate { await Change("restart"); }; menu.Items.Add(start); menu.Items.Add(stop); menu.Items.Add(restart);
    menu.Items.Add(new System.Windows.Forms.ToolStripSeparator()); Add("Rechercher les mises à jour…", async delegate { await Updates(); }); startup.Text = "Démarrer avec Windows"; startup.Click += delegate { SetStartup(!startup.Checked); RefreshStartup(); }; menu.Items.Add(startup);
    // The quit confirmation appears only while online. The app exits only if the stop succeeded,
    // so a failed stop leaves the tray running.
    Add("Ouvrir les journaux", () => Process.Start(new ProcessStartInfo("explorer.exe", Quote(Path.Combine(Root, "data"))) { UseShellExecute = true })); Add("État et emplacement du serveur", () => System.Windows.Forms.MessageBox.Show((online ? "Serveur démarré" : "Serveur arrêté") + "\nPort local : " + port + "\nVersion : " + version + "\nDossier : " + Root + (string.IsNullOrEmpty(lastError) ? "" : "\n\n" + lastError), "LANTEVEX Server")); menu.Items.Add(new System.Windows.Forms.ToolStripSeparator()); Add("Arrêter et quitter LANTEVEX Server", async delegate { if (online && System.Windows.Forms.MessageBox.Show("Arrêter le serveur et ses lectures en cours ?", "LANTEVEX Server", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return; await Change("stop"); if (!online) ExitThread(); });
    icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); icon.Text = "LANTEVEX Server · Démarrage"; icon.ContextMenuStrip = menu; icon.Visible = true; icon.DoubleClick += delegate { Open("/"); }; RefreshStartup();
    // Timer ticks are skipped while busy. With --test-report=, the app runs start, stop, start,
    // records whether each reached the expected state, writes the JSON report, stops again and
    // exits.
    timer.Interval = 4000; timer.Tick += async delegate { if (!busy) await RefreshHealth(); }; timer.Start(); if (!Preview) dispatch.BeginInvoke(new System.Action(async delegate { await Change("start"); if (TestReport != null) { bool start = online; await Change("stop"); bool stop = !online; await Change("start"); bool restart = online; System.IO.File.WriteAllText(TestReport, Json.Serialize(new { start, stop, restart, icon = icon.Visible, items = menu.Items.Count, error = lastError })); await Change("stop"); ExitThread(); } }));
  }

  void Add(string text, System.Action action) { var item = new System.Windows.Forms.ToolStripMenuItem(text); item.Click += delegate { action(); }; menu.Items.Add(item); }
  void RefreshStartup() { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) startup.Checked = key != null && key.GetValue(RunName) != null; }
  /// <summary>
  /// Prefers bootstrap.mjs in the root and otherwise uses distribution\bootstrap.mjs.
  /// </summary>
  string Bootstrap { get { var local = Path.Combine(Root, "bootstrap.mjs"); return File.Exists(local) ? local : Path.Combine(Root, "distribution", "bootstrap.mjs"); } }

  async System.Threading.Tasks.Task<string> Run(string command) {
    if (!System.IO.File.Exists(Node) || !System.IO.File.Exists(Bootstrap)) throw new System.Exception("Le moteur du serveur est absent. Réinstallez LANTEVEX Server.");
    // "start" maps to --background and any other command to --command. For example, Run("status")
    // executes node "<bootstrap>" --root="<root>" --status.
    var info = new System.Diagnostics.ProcessStartInfo(Node, Quote(Bootstrap) + " --root=" + Quote(Root) + (command == "start" ? " --background" : " --" + command)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Root, RedirectStandardOutput = true, RedirectStandardError = true };
    using (var process = System.Diagnostics.Process.Start(info)) {
      // Both streams are read before waiting, so a full pipe buffer cannot block the child.
      // WaitForExit runs on the thread pool to keep the UI responsive.
      var output = process.StandardOutput.ReadToEndAsync(); var error = process.StandardError.ReadToEndAsync(); await System.Threading.Tasks.Task.Run(process.WaitForExit); string text = await output; string details = await error;
      // A non-zero exit becomes an exception carrying trimmed stderr, or a generic message when
      // stderr is blank.
      if (process.ExitCode != 0) throw new System.Exception(string.IsNullOrWhiteSpace(details) ? "Le serveur n’a pas pu exécuter cette action." : details.Trim());
      return text.Trim();
    }
  }
  async System.Threading.Tasks.Task Change(string command) {
    // A click that arrives while another action runs is dropped, not queued. Buttons stay disabled
    // until RefreshHealth re-enables them.
    if (busy) return; busy = true; state.Text = "LANTEVEX Server · " + (command == "stop" ? "Arrêt en cours…" : "Préparation…"); start.Enabled = stop.Enabled = restart.Enabled = false; lastError = "";
    // restart is stop followed by start. The status output must be a JSON object with port and
    // ready, and a null version keeps the previous one.
    try { if (command == "restart") await Run("stop"); await Run(command == "restart" ? "start" : command); var status = Json.DeserializeObject(await Run("status")) as System.Collections.Generic.Dictionary<string, object>; if (status != null) { port = System.Convert.ToInt32(status["port"]); online = System.Convert.ToBoolean(status["ready"]); if (status["version"] != null) version = System.Convert.ToString(status["version"]); } }
    catch (System.Exception error) { lastError = error.Message; icon.ShowBalloonTip(6000, "LANTEVEX Server", lastError, System.Windows.Forms.ToolTipIcon.Warning); } finally { busy = false; }
    // Runs after busy is cleared, so the button states reflect the outcome.
    await RefreshHealth();
  }
  async System.Threading.Tasks.Task RefreshHealth() {
    // A port in data/network.json overrides the stored one before probing.
    try { string file = System.IO.Path.Combine(Root, "data", "network.json"); if (System.IO.File.Exists(file)) { var network = Json.DeserializeObject(System.IO.File.ReadAllText(file)) as System.Collections.Generic.Dictionary<string, object>; if (network != null && network.ContainsKey("port")) port = System.Convert.ToInt32(network["port"]); }
      // The server counts as online only if the product and the instance matching RootId agree. A
      // server from another root on the same port therefore reads as stopped. Timeouts, refusals
      // and bad JSON also mean offline.
      var response = await Get("http://127.0.0.1:" + port + "/api/health", 2000); var health = Json.DeserializeObject(response) as System.Collections.Generic.Dictionary<string, object>; online = health != null && System.Convert.ToString(health["product"]) == "Maison Server" && health.ContainsKey("instance") && System.Convert.ToString(health["instance"]) == RootId; if (health != null && health.ContainsKey("version")) version = System.Convert.ToString(health["version"]); } catch { online = false; }
    // When offline, the menu shows the error wording if the last action failed, and "Arrêté"
    // otherwise.
    state.Text = "LANTEVEX Server · " + (online ? "Démarré · port " + port : string.IsNullOrEmpty(lastError) ? "Arrêté" : "Erreur — voir les journaux"); icon.Text = "LANTEVEX Server · " + (online ? "Démarré" : "Arrêté"); start.Enabled = !busy && !online; stop.Enabled = restart.Enabled = !busy && online;
  }
  /// <summary>
  /// The timeout in milliseconds applies to both connect and read, and redirects are not followed.
  /// Non-success HTTP statuses throw from GetResponseAsync.
  /// </summary>
  static async Task<string> Get(string address, int timeout) { var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(address); request.Timeout = timeout; request.ReadWriteTimeout = timeout; request.AllowAutoRedirect = false; using (var response = await request.GetResponseAsync()) using (var reader = new System.IO.StreamReader(response.GetResponseStream())) return await reader.ReadToEndAsync(); }
  /// <summary>
  /// Opens the default browser on the current local port, so it follows port changes.
  /// </summary>
  void Open(string path) { Process.Start(new ProcessStartInfo("http://127.0.0.1:" + port + path) { UseShellExecute = true }); }
  async System.Threading.Tasks.Task Updates() {
    // Both versions must parse as System.Version. For example, published "0.15.0" is greater than
    // installed "0.14.2", which triggers the prompt.
    try { string response = await Get(Releases + "/api/releases/server", 15000); var release = Json.DeserializeObject(response) as System.Collections.Generic.Dictionary<string, object>; Version latest, installed; if (release == null || !Version.TryParse(System.Convert.ToString(release["version"]), out latest) || !Version.TryParse(version, out installed)) throw new System.Exception("La version publiée n’est pas disponible.");
      if (latest > installed) { if (System.Windows.Forms.MessageBox.Show("LANTEVEX Server " + latest + " est disponible.\nVotre version : " + version + ".\n\nOuvrir le téléchargement de la mise à jour ? Votre compte et vos bibliothèques seront conservés.", "Mise à jour LANTEVEX", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes) Process.Start(Releases + "/downloads/server-setup"); }
      else System.Windows.Forms.MessageBox.Show("Votre serveur est à jour (" + version + ").", "Mise à jour LANTEVEX", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
    } catch (System.Exception error) { System.Windows.Forms.MessageBox.Show("Impossible de vérifier les mises à jour.\n" + error.Message, "Mise à jour LANTEVEX", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); }
  }
  /// <summary>
  /// Hiding the icon before disposal stops a stale icon from lingering in the notification area.
  /// </summary>
  protected override void Dispose(bool disposing) { timer.Stop(); icon.Visible = false; icon.Dispose(); menu.Dispose(); dispatch.Dispose(); if (nativeIcon != System.IntPtr.Zero) DestroyIcon(nativeIcon); base.Dispose(disposing); }
}
