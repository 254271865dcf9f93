using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace ZipConsole.Tests;

/// <summary>
/// One run of the built ZipConsole.exe as a user starts it: under Mono, through a pseudo-terminal
/// (script), with stubs/ on PATH, HOME in a temp folder (the Desktop's ZipFiles lands there) and
/// the three folder settings of its config pointed at temp folders.
/// </summary>
sealed class ZipRun : IDisposable
{
    public const string KeyPrompt = "Backspace ：Copy到指定位置";

    static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    static readonly string BuiltExe = Path.Combine(Repo, "src", "bin", "Debug", "net48", "ZipConsole.exe");

    // No "CN" in it: the program takes any path holding "CN" for a CN project.
    public readonly string Root = Path.Combine(Path.GetTempPath(), "zipconsole-" + Guid.NewGuid().ToString("N"));
    public readonly XDocument Config = XDocument.Load(BuiltExe + ".config");
    readonly StringBuilder output = new();
    Process? process;
    int seen;

    public ZipRun()
    {
        Directory.CreateDirectory(Cn);
        Directory.CreateDirectory(Kr);
        Directory.CreateDirectory(Copy);
        Set("ShortDirPathCN", Cn);
        Set("ShortDirPathKR", Kr);
        Set("CopyDir", Copy);
    }

    public string Cn => Path.Combine(Root, "CN");
    public string Kr => Path.Combine(Root, "KR");
    public string Copy => Path.Combine(Root, "copy");
    public string Home => Path.Combine(Root, "home");
    public string Exe => Path.Combine(Root, "app", "ZipConsole.exe");
    public string Output { get { lock (output) return output.ToString(); } }

    void Set(string key, string value) =>
        Config.Descendants("add").Single(e => (string?)e.Attribute("key") == key).SetAttributeValue("value", value);

    /// <summary>A project folder with a file in a subfolder and one with a Chinese name.</summary>
    public string Project(string key, string? under = null)
    {
        var dir = Path.Combine(under ?? (key.StartsWith("CN") ? Cn : Kr), key);
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), key);
        File.WriteAllText(Path.Combine(dir, "sub", "b.txt"), "b");
        File.WriteAllText(Path.Combine(dir, "说明.txt"), "c");
        return dir;
    }

    public void Start()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Exe)!);
        File.Copy(BuiltExe, Exe);
        Config.Save(Exe + ".config");
        var start = new ProcessStartInfo("script", ["-qec", $"mono '{Exe}'", "/dev/null"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.Environment["HOME"] = Home;
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["PATH"] = Path.Combine(Repo, "stubs") + ":" + start.Environment["PATH"];
        start.Environment["TERM"] = "xterm";
        start.Environment.Remove("XDG_DATA_HOME");
        start.Environment.Remove("XDG_CONFIG_HOME");
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>Waits for text printed after what was waited for last; returns all printed up to it.</summary>
    public string WaitFor(string text)
    {
        for (var until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(50))
        {
            lock (output)
            {
                var at = output.ToString().IndexOf(text, seen, StringComparison.Ordinal);
                if (at >= 0)
                {
                    var shown = output.ToString(seen, at + text.Length - seen);
                    seen = at + text.Length;
                    return shown;
                }
            }
            if (DateTime.Now > until) throw new TimeoutException($"\"{text}\" was not printed:\n{Output}");
        }
    }

    public void Type(string keys)
    {
        process!.StandardInput.Write(keys);
        process.StandardInput.Flush();
    }

    public void Answer(string prompt, string line)
    {
        WaitFor(prompt);
        Type(line + "\r");
    }

    /// <summary>Picks a menu entry (number or path), answers the version and waits for the key prompt.</summary>
    public void Zip(string pick, string version)
    {
        Answer("0: All", pick);
        Answer("N 自定义", version);
        WaitFor(KeyPrompt);
    }

    public void Quit()
    {
        Type("\x1b");
        WaitFor("退出！");
        Assert.True(process!.WaitForExit(30_000), "the program did not end after Esc");
    }

    public string Archive(string underZipFiles) => Path.Combine(Home, "Desktop", "ZipFiles", underZipFiles);

    public static string[] Entries(string zip)
    {
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Read, Encoding.UTF8);
        return archive.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal).ToArray();
    }

    public void Dispose()
    {
        if (process is { HasExited: false }) process.Kill(entireProcessTree: true);
        process?.Dispose();
        Directory.Delete(Root, true);
    }

    static string FindRepo(string dir) =>
        File.Exists(Path.Combine(dir, "src", "ZipConsole.csproj")) ? dir : FindRepo(Path.GetDirectoryName(dir)!);
}
