/*
 * Declares plain data classes with public get/set properties and no behavior; Plan gathers OpItem
 * entries, a CommitItem, a ShellPlan and a FaultSpec, while UndoResult and VerifyResult hold
 * counts and failure records. Nothing is initialized, so references and lists stay null until
 * assigned.
 */
using System.Collections.Generic;

public class OpItem {
    public string src { get; set; }
    public string dst { get; set; }
    public string backup { get; set; }
    /// <summary>
    /// Nullable, so an unset size is null and distinct from a size of zero.
    /// </summary>
    public long? size { get; set; }
    public string group { get; set; }
    /// <summary>
    /// Null here means never set, separate from false.
    /// </summary>
    public bool? hadOld { get; set; }
}

public class RecoverItem {
    public string command { get; set; }
    public List<string> args { get; set; }
}

public class ShellPlan {
    public string targetFp { get; set; }
    public string fromFp { get; set; }
    public string electronVersion { get; set; }
    public string installRoot { get; set; }
    public string journalPath { get; set; }
    public string bootOkPath { get; set; }
    public string recoverExe { get; set; }
    public string runOnceName { get; set; }
    public int bootWatchSeconds { get; set; }
    public int processWaitSeconds { get; set; }
    public bool allowElevation { get; set; }
}

public class FaultSpec {
    public string point { get; set; }
    public string arg { get; set; }
    public string action { get; set; }
    /// <summary>
    /// Held as a string, not a number; nothing here parses it.
    /// </summary>
    public string seconds { get; set; }
    public string spec { get; set; }
}

public class CommitItem {
    public string from { get; set; }
    public string to { get; set; }
}

public class Plan {
    public int pid { get; set; }
    public string exePath { get; set; }
    public List<string> relaunchArgs { get; set; }
    public int watchSeconds { get; set; }
    public CommitItem commitManifest { get; set; }
    public string receiptPath { get; set; }
    public string lockPath { get; set; }
    public string applyId { get; set; }
    public List<OpItem> ops { get; set; }
    public List<string> cleanup { get; set; }
    public ShellPlan shell { get; set; }
    public FaultSpec faultInjection { get; set; }
}

public class UndoResult {
    public int restored { get; set; }
    public int failureCount { get; set; }
    /// <summary>
    /// Each failure is a loose string-keyed map with no fixed shape.
    /// </summary>
    public List<Dictionary<string, object>> failures { get; set; }
}

public class VerifyResult {
    public bool ok { get; set; }
    public int total { get; set; }
    public int verified { get; set; }
    public int failureCount { get; set; }
    /// <summary>
    /// failureCount is stored separately, not computed from failures, so the two can disagree.
    /// </summary>
    public List<Dictionary<string, object>> failures { get; set; }
}
