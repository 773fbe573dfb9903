/*
 * Exercises two process lookups. The who-holds job runs through the built launcher against a small
 * tree held by two sleeping processes. Instances.OtherInstance is called directly to find a
 * process running an exe under a root's versions folder.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class StandInJobTests
{
    [Fact]
    public void WhoHoldsNamesTheProcessesInATree()
    {
        string d = Sandbox.NewDir(), tree = Path.Combine(d, "tree"), deeper = Path.Combine(tree, "sub", "deeper");
        Directory.CreateDirectory(deeper);
        File.WriteAllText(Path.Combine(tree, "sub", "f.txt"), "x");
        File.WriteAllText(Path.Combine(tree, "top.txt"), "y");
        // One holder uses the deepest directory as its working directory and the other keeps
        // top.txt open on descriptor 3, so both ways of holding must be found.
        Process byCwd = Sandbox.Holder(deeper), byFile = Sandbox.Holder(d, Path.Combine(tree, "top.txt"));
        try
        {
            Thread.Sleep(500);   // the holders open their files and directories
            string resultFile = Path.Combine(d, "who.json");
            Dictionary<string, object> r = Sandbox.Launcher(null, "--sxs-who-holds", tree, "--tree", "--result", resultFile);
            Assert.Equal(true, r["ok"]);
            List<int> pids = ((IEnumerable)r["holders"]).Cast<Dictionary<string, object>>().Select(h => (int)h["pid"]).ToList();
            Assert.Contains(byCwd.Id, pids);
            Assert.Contains(byFile.Id, pids);
            // total and scanned both count five paths, matching the tree directory, sub, deeper,
            // f.txt and top.txt.
            Assert.Equal(5, r["total"]);
            Assert.Equal(r["total"], r["scanned"]);
            Assert.Equal(Sandbox.Json.Serialize(r), Sandbox.Json.Serialize(Sandbox.ReadJson(resultFile)));
            // The parent fields probe the parent, which exists.
            Dictionary<string, object> missing = Sandbox.Launcher(null, "--sxs-who-holds", Path.Combine(d, "missing"));
            Assert.Equal(new object[] { false, 0, 0 }, new[] { missing["exists"], missing["parentAdd"], missing["parentDeleteChild"] });
        }
        finally { Sandbox.Kill(byCwd); Sandbox.Kill(byFile); }
    }

    [Fact]
    public void OtherInstanceFindsAVersionExeButNotItsHelpers()
    {
        string root = Sandbox.NewDir(), dir = Path.Combine(root, "versions", "1.0");
        Directory.CreateDirectory(dir);
        File.Copy("/bin/sh", Path.Combine(dir, "App.exe"));
        // The root goes through NormalizeRoot, and the expected exe path is joined onto that same
        // form.
        string rootArg = Common.NormalizeRoot(root);
        Process app = Sandbox.Start(Path.Combine(dir, "App.exe"), new[] { "-c", "sleep 30; :" });
        try
        {
            // Mono's GetProcessesByName throws while any process exits, so the lookup is retried.
            string found = null;
            Sandbox.WaitFor(() => (found = Instances.OtherInstance(rootArg, "App.exe", "assist-launcher.exe")) != null, 5);
            // The answer names the pid and the full exe path under versions\1.0.
            Assert.Equal("pid=" + app.Id + " exe=" + FileOps.Join(rootArg, @"versions\1.0\App.exe"), found);
        }
        finally { Sandbox.Kill(app); }
        // The same exe with --type=renderer among its arguments counts as a helper, so no other
        // instance is reported.
        Process helper = Sandbox.Start(Path.Combine(dir, "App.exe"), new[] { "-c", "sleep 30; :", "--type=renderer" });
        try
        {
            Thread.Sleep(500);   // the helper is running App.exe
            Assert.Null(Instances.OtherInstance(rootArg, "App.exe", "assist-launcher.exe"));
        }
        finally { Sandbox.Kill(helper); }
    }
}
