/*
 * Dispatches the launcher's command line: the first argument picks a job, the second is passed
 * through as given, and options found after those two become flags or values for the job. Any
 * other shape returns 2.
 */
using System;

// 入口：把命令行分给已有的几个入口，返回它们的退出码；认不出的命令行返回 2。
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2) return 2;
        string cmd = args[0];
        if (cmd == "--sxs-stage" || cmd == "--sxs-migrate")
            return Tools.RunPlan(cmd.Substring(6), args[1], Has(args, "--sxs-elevated"), Opt(args, "--sxs-parent"));
        if (cmd == "--sxs-gc" || cmd == "--sxs-migrate-swap" || cmd == "--sxs-migrate-cleanup")
            return Tools.RunRootTool(cmd.Substring(6), args[1], args, Opt(args, "--result"), Opt(args, "--log"), Opt(args, "--fault"),
                Has(args, "--allow-elevation"), Has(args, "--sxs-elevated"), Opt(args, "--sxs-parent"));
        if (cmd == "--sxs-brain-fixed-wait" && args.Length >= 3) return BrainFixed.RunWait(args[1], args[2]);
        if (cmd == "--sxs-who-holds") return Holders.RunWhoHolds(args[1], Has(args, "--tree"), Opt(args, "--result"));
        return 2;
    }

    // 选项从第三个参数起找。
    static bool Has(string[] args, string name) { return Array.IndexOf(args, name, 2) >= 0; }
    static string Opt(string[] args, string name)
    {
        int i = Array.IndexOf(args, name, 2);
        // A name given as the last argument has no value after it, so it reads as null, the same
        // as an absent name.
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
