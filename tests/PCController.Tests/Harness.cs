using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCController;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCController.Tests;

/// <summary>Paths of the checkout and polling with a generous deadline.</summary>
static class Repo
{
    public static string Root { get; } = FindRoot();
    public static string Bin => AppDomain.CurrentDomain.BaseDirectory;

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "PCController.slnx")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("checkout root not found");
    }

    public static void WaitFor(Func<bool> condition, string what, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Timed out waiting for " + what);
            Thread.Sleep(250);
        }
    }

    /// <summary>Empties the agent's data folder (a tmpfs in the test namespace) before a test.</summary>
    public static void ResetAgentFiles()
    {
        foreach (var entry in new DirectoryInfo(AppPaths.RootDir).GetFileSystemInfos())
        {
            if (entry is DirectoryInfo dir) dir.Delete(true); else entry.Delete();
        }
        Directory.CreateDirectory(AppPaths.LogsDir);
    }

    public static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";
}

/// <summary>The venue server's stand-in (stubs/venue-server) on its own port.</summary>
sealed class VenueServer : IDisposable
{
    public const string ApiKey = "operator-key", EnrollmentToken = "enroll-token", ExitPasscode = "2468";
    private static int _nextPort = 3100;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly Process _process;
    public readonly StringBuilder Output = new();
    public string Url { get; }

    public VenueServer(bool socket = true, bool hibernateAfterLock = false)
    {
        var port = Interlocked.Increment(ref _nextPort);
        Url = "http://127.0.0.1:" + port;
        var psi = new ProcessStartInfo("node", "server.js")
        {
            WorkingDirectory = Path.Combine(Repo.Root, "stubs", "venue-server"),
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.EnvironmentVariables["PORT"] = port.ToString();
        psi.EnvironmentVariables["VENUE_API_KEY"] = ApiKey;
        psi.EnvironmentVariables["VENUE_ENROLLMENT_TOKEN"] = EnrollmentToken;
        psi.EnvironmentVariables["VENUE_EXIT_PASSCODE"] = ExitPasscode;
        if (hibernateAfterLock) psi.EnvironmentVariables["VENUE_HIBERNATE_AFTER_LOCK"] = "1";
        if (!socket) psi.EnvironmentVariables["VENUE_SOCKET"] = "off";
        _process = Capture(psi, Output);
        Repo.WaitFor(() => Output.ToString().Contains("venue server stand-in on"), "the venue server stand-in", 30);
    }

    public static Process Capture(ProcessStartInfo psi, StringBuilder output)
    {
        var process = new Process { StartInfo = psi };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>A staff screen's call, with the operator key.</summary>
    public JObject Call(string method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), Url + path);
        request.Headers.Add("x-api-key", ApiKey);
        if (body != null)
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        using var response = Http.SendAsync(request).GetAwaiter().GetResult();
        return JObject.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
    }

    public JObject? Device(string code) =>
        Call("GET", "/api/pc-devices")["devices"]!.Children<JObject>().FirstOrDefault(d => (string?)d["deviceCode"] == code);

    /// <summary>Registers a device as the dialog would and saves it as the agent does.</summary>
    public Models.DeviceRegistration RegisterAndSave(string name, string? tableId)
    {
        var client = new ApiClient(Url, ApiKey);
        var device = client.RegisterDeviceAsync(name).GetAwaiter().GetResult().Device!;
        if (tableId != null)
            device.TableId = (string?)Call("POST", $"/api/pc-devices/{device.DeviceCode}/table", new { tableId })["device"]!["tableId"];
        new DeviceManager().SaveDeviceRegistration(device);
        File.WriteAllText(AppPaths.ConfigJson, JsonConvert.SerializeObject(new { ApiUrl = Url }));
        return device;
    }

    public void WaitForSocket(string code) =>
        Repo.WaitFor(() => (bool?)Device(code)?["socketConnected"] == true, "the agent's socket");

    public JObject Control(string code, object command) => Call("POST", $"/api/pc-devices/{code}/control", command);

    public void Dispose()
    {
        try { if (!_process.HasExited) _process.Kill(); _process.WaitForExit(5000); } catch { }
        _process.Dispose();
    }
}

/// <summary>A program started as its user starts it: mono, on the test display, stand-ins on PATH.</summary>
sealed class AppProcess : IDisposable
{
    public readonly Process Process;
    public readonly StringBuilder Output = new();

    private AppProcess(string exe, string arguments, string? apiUrl)
    {
        var psi = new ProcessStartInfo("mono", $"\"{Path.Combine(Repo.Bin, exe)}\" {arguments}")
        {
            WorkingDirectory = Repo.Bin,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.EnvironmentVariables["PATH"] = Path.Combine(Repo.Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        if (apiUrl != null) psi.EnvironmentVariables["PC_CONTROLLER_API_URL"] = apiUrl;
        Process = VenueServer.Capture(psi, Output);
    }

    public static AppProcess Agent(string? apiUrl = null, string arguments = "") => new("SyteRa.exe", arguments, apiUrl);

    public static AppProcess Gate() => new("GarvoVel.exe", "", null);

    /// <summary>Every log the agent and this test process wrote since the reset.</summary>
    public static string Log =>
        string.Concat(Directory.GetFiles(AppPaths.LogsDir, "*.log").OrderBy(f => f).Select(Repo.Read));

    public void WaitForLog(string text, int seconds = 60) => Repo.WaitFor(() => Log.Contains(text), "log line: " + text, seconds);

    public int WaitForExit(int seconds = 60)
    {
        Repo.WaitFor(() => Process.HasExited, "the process to exit", seconds);
        return Process.ExitCode;
    }

    public void Dispose()
    {
        try { if (!Process.HasExited) Process.Kill(); Process.WaitForExit(5000); } catch { }
        Process.Dispose();
    }
}

/// <summary>Mouse and keyboard on the test display, through xdotool, as a user would.</summary>
static class Ui
{
    private const int TrayX = 1267, TrayY = 788;

    public static string Run(string tool, string arguments)
    {
        var psi = new ProcessStartInfo(tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>A visible window with exactly this title. xdotool's search matches parts of any
    /// window's name, balloon tips included, and ignores case; it also sees Mono's non-ASCII title
    /// characters garbled, so they match anything there and the window's own name is compared.</summary>
    public static string? FindWindow(string title) =>
        Run("xdotool", $"search --onlyvisible --name \"^{Regex.Replace(title, @"[^\x00-\x7F]", ".+")}$\"").Split('\n')
            .Select(l => l.Trim()).FirstOrDefault(id => id.Length > 0 && Run("xdotool", "getwindowname " + id).TrimEnd('\n') == title);

    public static string FocusWindow(string title, int seconds = 60)
    {
        string? id = null;
        Repo.WaitFor(() => (id = FindWindow(title)) != null, "window " + title, seconds);
        // Focusing a Mono form again moves its focus back to the first box, so it happens once here.
        Run("xdotool", $"windowfocus {id}");
        Thread.Sleep(500);
        return id!;
    }

    /// <summary>Types into the focused window, then presses the keys (e.g. "Return").</summary>
    public static void Type(string text, string keys = "")
    {
        if (text.Length > 0) Run("xdotool", $"type --delay 30 \"{text}\"");
        if (keys.Length > 0) Run("xdotool", "key --delay 100 " + keys);
        Thread.Sleep(300);
    }

    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(IntPtr name);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern long XInternAtom(IntPtr display, string name, bool onlyIfExists);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern int XSendEvent(IntPtr display, long window, bool propagate, long mask, long[] xevent);
    [System.Runtime.InteropServices.DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(IntPtr display);

    /// <summary>Asks a window to close as a window manager does on Alt+F4: a WM_DELETE_WINDOW
    /// client message (XClientMessageEvent laid out in 64-bit words).</summary>
    public static void RequestClose(long window)
    {
        var display = XOpenDisplay(IntPtr.Zero);
        var xevent = new long[24];
        xevent[0] = 33; // ClientMessage
        xevent[3] = (long)display;
        xevent[4] = window;
        xevent[5] = XInternAtom(display, "WM_PROTOCOLS", false);
        xevent[6] = 32; // format
        xevent[7] = XInternAtom(display, "WM_DELETE_WINDOW", false);
        XSendEvent(display, window, false, 0, xevent);
        XCloseDisplay(display);
    }

    /// <summary>The colour of one screen pixel, as #RRGGBB.</summary>
    public static string PixelAt(int x, int y) =>
        Regex.Match(Run("import", $"-window root -crop 1x1+{x}+{y} txt:-"), "#[0-9A-F]{6}").Value;

    /// <summary>Right-clicks the tray icon and clicks the menu item at that row (0 = Register, 4 = Exit).</summary>
    public static void TrayMenu(int row)
    {
        Match? menu = null;
        Repo.WaitFor(() =>
        {
            Run("xdotool", $"mousemove {TrayX} {TrayY} sleep 0.3 mousedown 3 sleep 0.2 mouseup 3 sleep 1");
            menu = Regex.Matches(Run("xwininfo", "-root -children"), @"\(has no name\): \(\)\s+(\d+)x(\d+)\+(\d+)\+(\d+)")
                .Cast<Match>().FirstOrDefault(m => int.Parse(m.Groups[1].Value) > 100
                    && int.Parse(m.Groups[3].Value) + int.Parse(m.Groups[1].Value) == TrayX
                    && int.Parse(m.Groups[4].Value) + int.Parse(m.Groups[2].Value) == TrayY);
            return menu != null;
        }, "the tray menu", 60);
        var height = int.Parse(menu!.Groups[2].Value);
        var rowHeight = (height - 4) / 5;
        var x = int.Parse(menu.Groups[3].Value) + 60;
        var y = int.Parse(menu.Groups[4].Value) + 2 + rowHeight * row + rowHeight / 2;
        Run("xdotool", $"mousemove {x} {y} sleep 0.3 click 1");
    }
}
