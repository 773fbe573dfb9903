using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

// The tests start, hold and kill processes and look for them by name; run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Starts the built programs as the README does and reads what they leave behind.
static class Sandbox
{
    public static readonly string Build = FindBuild();
    public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    static string FindBuild()
    {
        for (DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "build", "assist-launcher.exe"))) return Path.Combine(d.FullName, "build");
        throw new InvalidOperationException("build/assist-launcher.exe not found above the test folder");
    }

    public static string NewDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "assist-tests", Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(d);
        return d;
    }

    public static Dictionary<string, object> ReadJson(string file)
    {
        return File.Exists(file) ? Json.DeserializeObject(File.ReadAllText(file)) as Dictionary<string, object> : null;
    }

    public static void WriteJson(string file, object value) { Put(file, Json.Serialize(value)); }

    // Writes a file, making its folder; mode, when given, goes to chmod ("a-w", "+x").
    public static void Put(string path, string text, string mode = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        if (mode != null) Output("chmod", mode, path);
    }

    // What a tool prints, trimmed.
    public static string Output(string tool, params string[] args)
    {
        using (Process p = Start(tool, args)) { string s = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(); return s; }
    }

    public static int DeadPid()
    {
        using (Process p = Process.Start("true")) { p.WaitForExit(); return p.Id; }
    }

    // Mono splits the arguments by shell rules: a \ escapes, so paths go with /.
    public static Process Start(string file, IEnumerable<string> args, string cwd = null, IDictionary<string, string> env = null)
    {
        StringBuilder line = new StringBuilder();
        foreach (string a in args) line.Append(line.Length > 0 ? " " : "").Append(a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a);
        ProcessStartInfo si = new ProcessStartInfo(file, line.ToString()) { UseShellExecute = false, RedirectStandardOutput = true };
        if (cwd != null) si.WorkingDirectory = cwd;
        if (env != null) foreach (KeyValuePair<string, string> kv in env) si.EnvironmentVariables[kv.Key] = kv.Value;
        return Process.Start(si);
    }

    // The launcher prints its result as one line; a background copy it starts may keep stdout open,
    // so only that line is read.
    static Process StartLauncher(IDictionary<string, string> env, string[] args)
    {
        List<string> all = new List<string> { Path.Combine(Build, "assist-launcher.exe") };
        all.AddRange(args);
        return Start("mono", all, null, env);
    }

    public static Dictionary<string, object> Launcher(IDictionary<string, string> env, params string[] args)
    {
        using (Process p = StartLauncher(env, args))
        {
            string first = p.StandardOutput.ReadLine();
            p.WaitForExit();
            return first == null ? null : Json.DeserializeObject(first) as Dictionary<string, object>;
        }
    }

    public static int LauncherExitCode(params string[] args)
    {
        using (Process p = StartLauncher(null, args)) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); return p.ExitCode; }
    }

    // A process holding something: "sleep 60" from cwd, or with file open on descriptor 3.
    public static Process Holder(string cwd, string file = null)
    {
        return Start("sh", new[] { "-c", "exec sleep 60" + (file != null ? " 3<" + file : "") }, cwd);
    }

    public static bool WaitFor(Func<bool> done, int seconds)
    {
        for (DateTime stop = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < stop; System.Threading.Thread.Sleep(100))
            if (done()) return true;
        return done();
    }

    public static void Kill(Process p)
    {
        try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
        p.Dispose();
    }
}
