/*
 * Applies an update plan by moving staged files into an install directory after the app that
 * launched it has exited, then checks the result, writes a receipt and starts the app again. Main
 * first starts a detached copy of itself so the work outlives the exiting app, then runs either
 * DoUpdate or DoRecover. DoUpdate waits for the old process, checks that every staged source
 * exists, backs up and places each op, verifies, and then either commits the pending manifest or
 * undoes the finished ops in reverse order. A plan with a shell section also writes a journal file
 * and a RunOnce value before any move, so an interrupted run can be reversed by a later --recover.
 * In that case the new version must write a boot marker within a time limit, or the whole apply is
 * rolled back. The static fields hold the log path, the elevation flag and a fault spec that is
 * resolved once and used by every step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

// 更新替换执行器（独立 exe）。主进程退出后拉起，把下载好的更新包逐文件
// 替换进安装目录：备份→落地→复校→收据→启动。
//
//   - 主进程活着就什么都不做（等 pid 退出）
//   - 在 Job 里时先起一个 breakaway 的第二份自己（--stage2），被拒则用计划任务兜底，
//     计划任务副本结束时把任务自删；不在 Job 里也以不继承句柄的方式重启自己
//   - 正向替换失败 → 回滚旧文件 → 重启旧版；收据 ok:false
//   - 含壳层事务时：写日志 + RunOnce 恢复入口→替换→落地复校→重启→等启动看护标记→
//     (通过)提交清单 / (超时或失败)结束新版进程+整笔回滚+重启旧版
//   - 恢复入口：把当前副本复制成 recoverExe，注册 HKCU\Software\Microsoft\Windows\CurrentVersion\RunOnce
//     指向 --recover
//   - 安装目录不可写且 allowElevation 时，以 runas 提权重启更新器；提权副本经 explorer
//     以普通权限拉起新版

public static class Updater {
    /// <summary>
    /// Set in Main to relauncher.log beside the plan; Log swallows every exception, so any call
    /// made before this is set writes nothing and does no harm.
    /// </summary>
    static string logFile;
    static bool elevated;   // 提权副本为 true，经 explorer 以普通权限拉起新版
    /// <summary>
    /// Makes ActiveFault read the plan and the environment only once per process; later calls
    /// return the cached activeFault, including a cached null.
    /// </summary>
    static bool faultChecked;
    static FaultSpec activeFault;   // 无故障注入时为 null
    /// <summary>
    /// Keeps the "match" point to the first op whose dst contains the arg, even when later ops
    /// match too.
    /// </summary>
    static bool faultMatchFired;
    /// <summary>
    /// The serializer's default length limit is lifted so that plans, receipts and journals with
    /// many ops still round-trip.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    /// <summary>
    /// With a 150*attempt ms sleep before each retry, eight attempts wait at most 150*(1+2+…+7) =
    /// 4200 ms before the move is given up.
    /// </summary>
    const int MOVE_MAX_ATTEMPTS = 8;
    /// <summary>
    /// The fault spec in the plan takes effect only when this variable, trimmed, equals the spec
    /// string exactly.
    /// </summary>
    const string FaultEnv = "ASSIST_SHELL_FAULT_INJECTION";

    /// <summary>
    /// Appends a local-time stamped line as UTF-8 without a BOM; a write failure is ignored so that
    /// logging can never stop an update or a rollback.
    /// </summary>
    static void Log(string m) {
        try {
            File.AppendAllText(logFile,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + m + "\r\n",
                new UTF8Encoding(false));
        } catch { }
    }

    /// <summary>
    /// Returns 0 for the spawn probe, 2 for missing arguments and 0 on every other path, success or
    /// not; the outcome is reported only through the receipt and the log.
    /// </summary>
    public static int Main(string[] rawArgs) {
        // This lets a caller test that the exe can be started at all, without reading a plan or
        // doing any work.
        if (rawArgs.Length == 1 && rawArgs[0] == "--assist-spawn-probe") return 0;
        if (rawArgs.Length < 1) return 2;
        bool recover = rawArgs[0] == "--recover";
        // In recover mode the plan path is the second argument, so "--recover" alone is rejected.
        if (recover && rawArgs.Length < 2) return 2;
        string planPath = recover ? rawArgs[1] : rawArgs[0];
        bool stage2 = false;
        string taskName = null;
        // Flags are read after the plan path and unknown ones are ignored. Example: `"plan.json"
        // --stage2 --task=T1` gives stage2 true and taskName "T1".
        for (int i = recover ? 2 : 1; i < rawArgs.Length; i++) {
            if (rawArgs[i] == "--stage2") stage2 = true;
            else if (rawArgs[i] == "--elevated") elevated = true;
            else if (rawArgs[i].StartsWith("--task=")) taskName = rawArgs[i].Substring(7);
        }
        // Only the plan path and the elevated flag are carried over here; --stage2 and --task are
        // appended per branch so the relaunched copy does not get them twice.
        string passArgs = (recover ? "--recover \"" + planPath + "\"" : "\"" + planPath + "\"") +
                          (elevated ? " --elevated" : "");
        // The log sits beside the plan, so stage 1, stage 2, an elevated copy and a later recover
        // run all append to one file.
        logFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(planPath)), "relauncher.log");
        Log("==== assist-updater 启动 stage2=" + stage2 + (recover ? " recover" : "") +
            (elevated ? " elevated" : "") + " ====");
        Log("assist-updater-protocol:3（兼容 assist-updater-protocol:2）");

        // Stage 1 only relaunches itself; the copy carries --stage2 and skips this block, which
        // stops it from relaunching in a loop.
        if (!stage2) {
            bool inJob;
            // If the query fails, queried is false and control takes the plain relaunch branch
            // below.
            bool queried = Native.IsProcessInJob(Native.GetCurrentProcess(), IntPtr.Zero, out inJob);
            Log("IsProcessInJob=" + (queried ? inJob.ToString() : "查询失败"));
            string self = Process.GetCurrentProcess().MainModule.FileName;
            string cmdLine = "\"" + self + "\" " + passArgs + " --stage2";
            Native.STARTUPINFO si = default(Native.STARTUPINFO);
            si.cb = Marshal.SizeOf(typeof(Native.STARTUPINFO));
            Native.PROCESS_INFORMATION pi;
            // Inside a job the copy must break away, or it can be ended together with the job of
            // the exiting parent.
            if (queried && inJob) {
                // CREATE_BREAKAWAY_FROM_JOB | CREATE_NO_WINDOW
                if (Native.CreateProcess(null, cmdLine, IntPtr.Zero, IntPtr.Zero, false,
                                         0x01000000u | 0x08000000u, IntPtr.Zero, null, ref si, out pi)) {
                    Log("breakaway 重启成功 pid=" + pi.dwProcessId + "，stage1 退出");
                    return 0;
                }
                Log("breakaway 被拒(err=" + Marshal.GetLastWin32Error() + ")，尝试 schtasks 兜底");
                // Process id plus ticks keeps the task name unique per run; /F below also replaces
                // any task that already has the same name.
                string task = "AssistUpdater_" + Process.GetCurrentProcess().Id + "_" + DateTime.Now.Ticks;
                // The /TR value is wrapped in quotes on the schtasks command line, so quotes
                // inside it are escaped with backslashes.
                string taskRun = "\\\"" + self + "\\\" " + passArgs.Replace("\"", "\\\"") +
                                 " --stage2 --task=" + task;
                // The once-at-00:00 schedule is only there to satisfy /Create; /Run starts the
                // task at once. Both calls must return 0, and RunQuiet gives -1 on a timeout or a
                // failed start.
                if (RunQuiet("schtasks", "/Create /F /TN " + task + " /TR \"" + taskRun +
                                         "\" /SC ONCE /ST 00:00 /RL LIMITED") == 0 &&
                    RunQuiet("schtasks", "/Run /TN " + task) == 0) {
                    Log("schtasks 兜底拉起成功(" + task + ")，stage1 退出");
                    return 0;
                }
                // Falls through and does the work in this process even though it may be ended with
                // the parent.
                Log("schtasks 兜底也失败，就地继续（可能随主进程退出被杀）");
            } else {
                // CREATE_NO_WINDOW
                if (Native.CreateProcess(null, cmdLine, IntPtr.Zero, IntPtr.Zero, false,
                                         0x08000000u, IntPtr.Zero, null, ref si, out pi)) {
                    Log("不继承句柄重启自己 pid=" + pi.dwProcessId + "，stage1 退出");
                    return 0;
                }
                Log("不继承句柄重启失败(err=" + Marshal.GetLastWin32Error() + ")，就地继续");
            }
        }

        // An exception from either path is only logged, so the scheduled task below is still
        // removed.
        try {
            if (recover) DoRecover(planPath);
            else DoUpdate(planPath);
        } catch (Exception e) {
            Log("未捕获异常：" + e.Message);
        }
        // Only a copy started through the scheduled task fallback has a task name; it deletes its
        // own task so the task does not remain.
        if (taskName != null) {
            Log("自删计划任务 " + taskName);
            RunQuiet("schtasks", "/Delete /F /TN " + taskName);
        }
        return 0;
    }

    /// <summary>
    /// Waits up to 30 s and returns the exit code, or -1 if the child is still running or could not
    /// start; a child that is still running is not ended.
    /// </summary>
    static int RunQuiet(string file, string args) {
        try {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true };
            using (Process p = Process.Start(psi)) {
                p.WaitForExit(30000);
                return p.HasExited ? p.ExitCode : -1;
            }
        } catch (Exception e) {
            Log(file + " 启动失败：" + e.Message);
            return -1;
        }
    }

    /// <summary>
    /// Steps in order: read the plan, wait for the old process, run the shell gates, write the
    /// lock, precheck the sources, apply and verify, then finish either through FinishShell or
    /// inline for plans without a shell section.
    /// </summary>
    static void DoUpdate(string planPath) {
        Plan plan = Json.Deserialize<Plan>(File.ReadAllText(planPath, Encoding.UTF8));
        Log("已读 plan：pid=" + plan.pid + " ops=" + plan.ops.Count);
        try {
            // GetProcessById throws when the pid no longer exists; the catch lets an already
            // exited app go straight on to the replacement.
            Process.GetProcessById(plan.pid).WaitForExit();
        } catch { }
        Log("主进程已退出，开始替换");
        // A short pause after the process exits and before the first file is touched.
        Thread.Sleep(250);

        // These gates run before WriteLock, so each AbortShell here passes lockWritten false.
        if (plan.shell != null) {
            Log("壳层事务：" + (plan.shell.fromFp ?? "") + " → " + (plan.shell.targetFp ?? "") +
                " electron=" + (plan.shell.electronVersion ?? "") + " 安装根目录=" + plan.shell.installRoot);
            // Falls back to 15 seconds when processWaitSeconds is zero or negative.
            List<string> busy = WaitInstallRootIdle(plan.shell.installRoot,
                plan.shell.processWaitSeconds > 0 ? plan.shell.processWaitSeconds : 15);
            if (busy.Count > 0) {
                AbortShell(plan, "install-root-busy", "安装目录仍有进程在运行：" + string.Join("、", busy.ToArray()), false);
                return;
            }
            // An elevated copy that still cannot write aborts with its own reason instead of
            // asking for elevation again, so it cannot loop through runas.
            if (!CanWrite(plan.shell.installRoot)) {
                if (!elevated && plan.shell.allowElevation) {
                    string elevationFailure = RelaunchElevated(planPath);
                    // Null means the elevated copy was started; this copy stops here and the
                    // elevated copy repeats the whole DoUpdate.
                    if (elevationFailure == null) return;
                    AbortShell(plan, elevationFailure, "安装目录不可写且提权未成功", false);
                    return;
                }
                AbortShell(plan, elevated ? "install-root-not-writable-elevated" : "install-root-not-writable",
                           "安装目录不可写：" + plan.shell.installRoot, false);
                return;
            }
        }

        // The lock is written before the precheck, and every later exit path deletes it.
        WriteLock(plan);
        PrecheckResult pre = PrecheckSources(plan);
        // No file has been moved yet, so the receipt reports rolledBack true with zero verified,
        // and the old version is started again.
        if (!pre.ok) {
            Log("替换前预检未通过：" + pre.missingCount + " 个暂存文件缺失，首个=" + pre.firstMissing);
            VerifyResult preRes = new VerifyResult { ok = false, total = plan.ops.Count, verified = 0,
                                                     failureCount = pre.missingCount, failures = pre.failures };
            WriteReceipt(plan, preRes, true, null, ShellInfo(plan, "precheck-failed", false, null, false), 0);
            DeleteLock(plan);
            Log("走预检失败分支：丢弃 pending，重启旧版");
            DiscardPending(plan);
            StartApp(plan);
            return;
        }

        // Holds the ops to undo in reverse if anything fails; an op is added after its backup and
        // before its place.
        List<OpItem> done = new List<OpItem>();
        bool rolledBack = false;
        UndoResult undo = null;
        VerifyResult verify = null;
        Stopwatch sw = Stopwatch.StartNew();
        int opIndex = 0;
        // Index of the last op in the "coupled" group; it stays -1 when there is none, and opIndex
        // - 1 is never -1 at the check below, so no coupled check runs.
        int lastCoupled = -1;
        if (plan.shell != null) {
            for (int i = 0; i < plan.ops.Count; i++) {
                if (plan.ops[i].group == "coupled") lastCoupled = i;
            }
            // The journal and the RunOnce entry exist before the first move, so a run that is
            // killed part way can still be reversed by --recover.
            if (!BeginShellJournal(plan, planPath)) {
                AbortShell(plan, "journal-write-failed", "替换期日志写不进去", true);
                return;
            }
            // An injected journal fault removes the journal that was just written before aborting,
            // so no recovery entry is left behind.
            if (FaultAt(plan, "journal")) {
                EndShellJournal(plan);
                AbortShell(plan, "journal-write-failed", "替换期日志写不进去（故障注入）", true);
                return;
            }
        }

        MoveStats stats = new MoveStats();
        try {
            foreach (OpItem op in plan.ops) {
                // The dst directory is created for every op, including delete ops.
                Directory.CreateDirectory(Path.GetDirectoryName(op.dst));
                // Moving the current dst to backup is also how a delete op (empty src) takes
                // effect; a dst that does not exist needs no backup.
                if (File.Exists(op.dst)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(op.backup));
                    MoveWithRetry(op, "backup", opIndex, plan.ops.Count, stats);
                }
                // Added before the place step, so a failed place still has its backup restored.
                done.Add(op);
                // opIndex + 1 is passed because the op and rest fault points count from 1.
                bool faultHere = FaultOpMatches(plan, op, opIndex + 1, lastCoupled);
                // A "fail" fault fires before the place step, leaving this op backed up but not
                // yet replaced, then rolls back.
                if (faultHere && activeFault.action == "fail") {
                    FaultAct(activeFault);
                    throw new IOException("故障注入：模拟写失败 " + op.dst);
                }
                // An empty src marks a delete op, which the backup move above has already done.
                if (!string.IsNullOrEmpty(op.src)) MoveWithRetry(op, "place", opIndex, plan.ops.Count, stats);
                opIndex++;
                if (opIndex % 500 == 0)
                    Log("替换进度 " + opIndex + "/" + plan.ops.Count + " 目录=" + Path.GetDirectoryName(op.dst));
                // Actions other than "fail" (pause, hang, kill) run only after this op has landed.
                if (faultHere) {
                    Log("故障注入点位：第 " + opIndex + " 个 op 已落完 " + op.dst);
                    FaultAct(activeFault);
                }
                // Runs once, right after the last coupled op lands. Example: coupled ops at
                // indexes 0–2 give lastCoupled 2, and the check runs when opIndex becomes 3.
                if (opIndex - 1 == lastCoupled) {
                    bool coupledFault = FaultAt(plan, "coupled-verify");
                    // Checks only ops 0..lastCoupled; GetRange takes a count, hence lastCoupled +
                    // 1.
                    VerifyResult coupled = VerifyOps(plan.ops.GetRange(0, lastCoupled + 1));
                    if (coupledFault) ForceVerifyFailure(coupled);
                    Log("耦合组复校：total=" + coupled.total + " verified=" + coupled.verified +
                        " failed=" + coupled.failureCount);
                    if (!coupled.ok) throw new Exception("耦合组复校未通过，" + coupled.failureCount + " 个文件未到位");
                    UpdateJournalPhase(plan, "coupled-done");
                    FaultAt(plan, "coupled-done");
                }
            }
            Log("替换耗时 " + sw.ElapsedMilliseconds + " ms 重试成功=" + stats.retryCount);
            // The fault hook runs before the check, so a pause delays the verification; a "fail"
            // result is applied to the outcome afterwards.
            bool verifyFault = FaultAt(plan, "verify");
            verify = VerifyApplied(plan);
            if (verifyFault) ForceVerifyFailure(verify);
            Log("落地复校：total=" + verify.total + " verified=" + verify.verified + " failed=" + verify.failureCount);
            // A failed verification throws into the catch, so files that did land are also rolled
            // back.
            if (!verify.ok) throw new Exception("落地复校未通过，" + verify.failureCount + " 个文件未到位");
            if (plan.shell != null) {
                UpdateJournalPhase(plan, "applied");
                FaultAt(plan, "applied");
            }
        } catch (Exception e) {
            rolledBack = true;
            Log("替换异常，回滚：" + e.Message);
            // Any exception in the loop or the verification (a move, an injected fault or a failed
            // check) ends up here and undoes done in reverse.
            undo = UndoOps(done);
        }

        // verify is still null when the run failed before the full check, so a failure result is
        // built that counts every op. Example: a move fails at op 3 of 10 → total 10, verified 0,
        // failureCount 10 and one failure entry if a move failed.
        if (verify == null) {
            List<Dictionary<string, object>> failures = new List<Dictionary<string, object>>();
            if (stats.failure != null) failures.Add(stats.failure);
            verify = new VerifyResult { ok = false, total = plan.ops.Count, verified = 0,
                                        failureCount = plan.ops.Count, failures = failures };
        }
        // Shell plans end in FinishShell with the boot watch; plans without a shell section finish
        // below.
        if (plan.shell != null) {
            FinishShell(plan, verify, rolledBack, undo, done, stats.retryCount);
            return;
        }
        // The receipt is written before the lock is removed.
        WriteReceipt(plan, verify, rolledBack, undo, null, stats.retryCount);
        DeleteLock(plan);
        if (rolledBack) {
            Log("走回滚分支：丢弃 pending，重启旧版");
            DiscardPending(plan);
            StartApp(plan);
            return;
        }
        Log("替换完成（" + done.Count + " ops），提交清单并启动新版");
        // The commit renames the pending manifest to its final name, replacing any old one; a
        // failure is only logged and the new version still starts.
        if (plan.commitManifest != null) {
            Directory.CreateDirectory(Path.GetDirectoryName(plan.commitManifest.to));
            try {
                if (File.Exists(plan.commitManifest.to)) File.Delete(plan.commitManifest.to);
                if (File.Exists(plan.commitManifest.from)) File.Move(plan.commitManifest.from, plan.commitManifest.to);
            } catch (Exception e) {
                Log("提交清单失败：" + e.Message);
            }
        }
        StartApp(plan);
        Log("已启动新版，relauncher 结束");
    }

    // NTFS 瞬时锁重试（不看 IOException.HResult）。OneDrive / AV 扫描的短暂占用会通过。
    static bool IsRetryableIo(Exception e) {
        // Missing files or folders are not retried, because waiting will not make them appear.
        // This check must come before the IOException test, since both types derive from
        // IOException.
        if (e is FileNotFoundException || e is DirectoryNotFoundException) return false;
        return e is IOException || e is UnauthorizedAccessException;
    }

    class MoveStats {
        public int retryCount;
        /// <summary>
        /// Set only when a move gives up, and the throw that follows ends the apply loop, so it
        /// holds the one hard failure of the run.
        /// </summary>
        public Dictionary<string, object> failure;   // 首个彻底失败（含异常 + stage）
    }

    /// <summary>
    /// The "backup" stage moves dst to backup and the "place" stage moves src to dst; every
    /// retryable error sleeps 150*attempt ms and tries again, up to MOVE_MAX_ATTEMPTS.
    /// </summary>
    static void MoveWithRetry(OpItem op, string stage, int opIndex, int opTotal, MoveStats stats) {
        string mvSrc = stage == "backup" ? op.dst : op.src;
        string mvDst = stage == "backup" ? op.backup : op.dst;
        int attempt = 0;
        Exception last = null;
        while (attempt < MOVE_MAX_ATTEMPTS) {
            if (attempt > 0) Thread.Sleep(150 * attempt);
            attempt++;
            try {
                // File.Move fails when the target exists, so a backup left by an earlier run is
                // removed first; the place stage needs no such step because its dst was already
                // moved to backup.
                if (stage == "backup" && File.Exists(mvDst)) File.Delete(mvDst);
                File.Move(mvSrc, mvDst);
                // Counts moves that needed more than one attempt, not the total number of retries.
                if (attempt > 1) {
                    stats.retryCount++;
                    Log("替换重试成功：stage=" + stage + " attempts=" + attempt + " dst=" + op.dst);
                }
                return;
            } catch (Exception e) {
                last = e;
                // A non-retryable error stops at once, so attempt holds the number of tries
                // actually made.
                if (!IsRetryableIo(e)) break;
            }
        }
        string exName = last.GetType().Name;
        stats.failure = new Dictionary<string, object> {
            { "dst", op.dst }, { "src", op.src }, { "reason", "move-failed" },
            { "stage", stage }, { "attempts", attempt }, { "exception", exName },
            { "message", last.Message }
        };
        Log("⚠ 正向替换失败：stage=" + stage + " attempts=" + attempt +
            " dst=" + op.dst + " 异常=" + exName + "：" + last.Message);
        // The message gives the op number counted from 1, and the last exception is kept as the
        // inner exception.
        throw new IOException("正向替换失败（第 " + (opIndex + 1) + "/" + opTotal +
                              " 个 op，stage=" + stage + "）", last);
    }

    class PrecheckResult {
        public bool ok;
        public int missingCount;
        public string firstMissing = "";
        public List<Dictionary<string, object>> failures = new List<Dictionary<string, object>>();
    }

    /// <summary>
    /// Checks only ops that have a src; every missing file is counted, but only the first 20 are
    /// kept in failures.
    /// </summary>
    static PrecheckResult PrecheckSources(Plan plan) {
        PrecheckResult pre = new PrecheckResult();
        foreach (OpItem op in plan.ops) {
            if (string.IsNullOrEmpty(op.src)) continue;
            if (File.Exists(op.src)) continue;
            pre.missingCount++;
            if (pre.firstMissing.Length == 0) pre.firstMissing = op.src;
            if (pre.failures.Count < 20)
                pre.failures.Add(new Dictionary<string, object> { { "dst", op.dst }, { "src", op.src }, { "reason", "src-missing" } });
        }
        pre.ok = pre.missingCount == 0;
        return pre;
    }

    /// <summary>
    /// The lock records applyId and this pid, which DoRecover uses to tell whether an updater is
    /// still running; a failure to write it does not stop the update.
    /// </summary>
    static void WriteLock(Plan plan) {
        if (plan.lockPath == null || plan.lockPath.Length == 0) return;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(plan.lockPath));
            Dictionary<string, object> lockInfo = new Dictionary<string, object> {
                { "schema", 1 },
                { "applyId", plan.applyId ?? "" },
                { "pid", Process.GetCurrentProcess().Id },
                { "opCount", plan.ops.Count },
                { "startedAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") }
            };
            string body = Json.Serialize(lockInfo);
            File.WriteAllText(plan.lockPath, body, new UTF8Encoding(false));
            Log("已写运行锁 pid=" + Process.GetCurrentProcess().Id);
        } catch (Exception e) {
            Log("写运行锁失败（不影响替换）：" + e.Message);
        }
    }

    static void DeleteLock(Plan plan) {
        if (plan.lockPath == null || plan.lockPath.Length == 0) return;
        try {
            if (File.Exists(plan.lockPath)) File.Delete(plan.lockPath);
        } catch (Exception e) {
            Log("删除运行锁失败：" + e.Message);
        }
    }

    static VerifyResult VerifyApplied(Plan plan) { return VerifyOps(plan.ops); }

    /// <summary>
    /// A delete op passes when dst is gone. A place op passes when src is gone, dst exists and, if
    /// a size is given, the size matches. Because src is checked first, a src that is still present
    /// reports "not-moved" even if dst exists.
    /// </summary>
    static VerifyResult VerifyOps(List<OpItem> ops) {
        int verified = 0;
        int failureCount = 0;
        List<Dictionary<string, object>> failures = new List<Dictionary<string, object>>();
        // Counts every failure but keeps only the first 20 details; expected and actual sizes are
        // stored only for size mismatches.
        Action<string, string, long, long> addFailure = delegate(string dst, string reason, long expected, long actual) {
            failureCount++;
            if (failures.Count < 20) {
                Dictionary<string, object> f = new Dictionary<string, object> { { "dst", dst }, { "reason", reason } };
                if (reason == "size-mismatch") { f["expected"] = expected; f["actual"] = actual; }
                failures.Add(f);
            }
        };
        foreach (OpItem op in ops) {
            bool dstExists = File.Exists(op.dst);
            if (string.IsNullOrEmpty(op.src)) {
                // 删除项
                if (dstExists) addFailure(op.dst, "not-removed", 0, 0);
                else verified++;
                continue;
            }
            if (File.Exists(op.src)) { addFailure(op.dst, "not-moved", 0, 0); continue; }
            if (!dstExists) { addFailure(op.dst, "missing", 0, 0); continue; }
            if (op.size != null) {
                long actualSize = new FileInfo(op.dst).Length;
                // Example: size 1024 with an actual size of 1000 gives a "size-mismatch" entry
                // with expected 1024 and actual 1000.
                if (actualSize != op.size.Value) { addFailure(op.dst, "size-mismatch", op.size.Value, actualSize); continue; }
            }
            verified++;
        }
        return new VerifyResult { ok = failureCount == 0, total = ops.Count,
                                  verified = verified, failureCount = failureCount, failures = failures };
    }

    // 故障注入：补一条失败记录，让复校整组失败、触发回滚。
    static void ForceVerifyFailure(VerifyResult res) {
        res.ok = false;
        res.failureCount += 1;
        // verified is lowered only when it is positive, so it cannot go below zero.
        if (res.verified > 0) res.verified -= 1;
        if (res.failures.Count < 20) {
            res.failures.Add(new Dictionary<string, object> {
                { "dst", "" }, { "reason", "fault-injected" }
            });
        }
    }

    /// <summary>
    /// Does nothing without a receiptPath. "ok" is true only when the check passed and nothing was
    /// rolled back; the undo fields default to 0 and an empty list, and a write error is only
    /// logged.
    /// </summary>
    static void WriteReceipt(Plan plan, VerifyResult res, bool rolledBack, UndoResult undo,
                             Dictionary<string, object> shell = null, int moveRetryCount = 0) {
        if (plan.receiptPath == null || plan.receiptPath.Length == 0) return;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(plan.receiptPath));
            Dictionary<string, object> r = new Dictionary<string, object> {
                { "schema", 1 },
                { "applyId", plan.applyId ?? "" },
                { "ok", res.ok && !rolledBack },
                { "rolledBack", rolledBack },
                { "total", res.total },
                { "verified", res.verified },
                { "failureCount", res.failureCount },
                { "failures", res.failures },
                { "undoFailureCount", undo == null ? 0 : undo.failureCount },
                { "undoFailures", undo == null ? (object)new List<Dictionary<string, object>>() : undo.failures },
                { "moveRetryCount", moveRetryCount },
                { "at", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") }
            };
            if (shell != null) r["shell"] = shell;
            string body = Json.Serialize(r);
            File.WriteAllText(plan.receiptPath, body, new UTF8Encoding(false));
            Log("已写落地收据 ok=" + (res.ok && !rolledBack) +
                " verified=" + res.verified + "/" + res.total);
        } catch (Exception e) {
            Log("写收据失败：" + e.Message);
        }
    }

    /// <summary>
    /// Undoes in reverse order. Each op gets up to 3 tries with sleeps of 150 and 300 ms: the
    /// placed dst is removed, then the backup is moved back. restored also counts ops that needed
    /// no change.
    /// </summary>
    static UndoResult UndoOps(List<OpItem> done) {
        UndoResult ur = new UndoResult();
        ur.failures = new List<Dictionary<string, object>>();
        for (int i = done.Count - 1; i >= 0; i--) {
            OpItem op = done[i];
            string lastErr = null;
            bool undone = false;
            for (int tries = 0; tries < 3 && !undone; tries++) {
                if (tries > 0) Thread.Sleep(150 * tries);
                try {
                    // For a place op the dst is the new file; removing it is what undoes an op
                    // that had no old file, since there is no backup to move back.
                    if (!string.IsNullOrEmpty(op.src) && File.Exists(op.dst)) File.Delete(op.dst);
                    if (File.Exists(op.backup)) {
                        if (File.Exists(op.dst)) File.Delete(op.dst);
                        File.Move(op.backup, op.dst);
                    }
                    undone = true;
                } catch (Exception e) { lastErr = e.Message; }
            }
            if (undone) ur.restored++;
            else {
                ur.failureCount++;
                if (ur.failures.Count < 20)
                    ur.failures.Add(new Dictionary<string, object> {
                        { "dst", op.dst }, { "backup", op.backup }, { "reason", "undo-failed" },
                        { "message", lastErr ?? "" }
                    });
            }
        }
        if (ur.failureCount > 0) {
            // Only the first failed dst is logged; the rest are in the receipt.
            string firstDst = ur.failures.Count > 0 ? Convert.ToString(ur.failures[0]["dst"]) : "";
            Log("⚠ 回滚未完成：ops=" + done.Count + " restored=" + ur.restored + " failed=" + ur.failureCount + " 首个=" + firstDst);
        } else Log("回滚完成：ops=" + done.Count + " restored=" + ur.restored);
        return ur;
    }

    // 回滚或放弃后丢弃 pending 清单，免得它被当成已交付的新版；收据仍记失败。
    static void DiscardPending(Plan plan) {
        try {
            if (plan.commitManifest != null && File.Exists(plan.commitManifest.from))
                File.Delete(plan.commitManifest.from);
        } catch (Exception e) {
            Log("丢弃 pending 清单失败（收据仍会拦住它）：" + e.Message);
        }
    }

    /// <summary>
    /// Returns the started process only on the non-elevated path. The elevated path returns null
    /// and does not pass relaunchArgs, so WaitBootOk cannot notice an early exit there.
    /// </summary>
    static Process StartApp(Plan plan) {
        if (elevated) {
            try {
                string explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                Process.Start(new ProcessStartInfo { FileName = explorerPath, Arguments = "\"" + plan.exePath + "\"", UseShellExecute = false });
                Log("已经 explorer 以普通权限拉起 " + plan.exePath);
            } catch (Exception e) { Log("经 explorer 拉起失败：" + e.Message); }
            return null;
        }
        try {
            ProcessStartInfo psi = new ProcessStartInfo {
                FileName = plan.exePath,
                WorkingDirectory = Path.GetDirectoryName(plan.exePath),
                UseShellExecute = true
            };
            if (plan.relaunchArgs != null && plan.relaunchArgs.Count > 0) {
                StringBuilder sb = new StringBuilder();
                foreach (string a in plan.relaunchArgs) {
                    if (sb.Length > 0) sb.Append(' ');
                    // Arguments are joined with spaces and quoted only when they contain a space.
                    // Example: ["--a", "b c"] → `--a "b c"`.
                    sb.Append(a.Contains(" ") ? "\"" + a + "\"" : a);
                }
                psi.Arguments = sb.ToString();
            }
            Process started = Process.Start(psi);
            Log("已拉起 " + plan.exePath + " pid=" + (started != null ? started.Id.ToString() : "?"));
            return started;
        } catch (Exception e) {
            Log("拉起新版失败：" + e.Message);
            return null;
        }
    }

    // ===== 替换内确定性故障注入 =====
    // 仅自动化演练使用。只有计划里带故障注入描述、且环境变量取值与描述完全一致时才生效；
    // 命中时在日志里留痕（「⚠ 故障注入命中」）。
    // 故障点（点 / 时机）：
    //   journal         写完替换期日志与 RunOnce 之后；fail = 按日志写不进去放弃
    //   op              第 arg 个 op 落地（从 1 起）
    //   rest            耦合组之后的第 arg 个 op
    //   match           第一个 dst 含 arg 的 op（只触发一次）
    //   coupled-verify  耦合组复校；fail = 复校失败、回滚
    //   coupled-done    耦合组复校通过之后
    //   verify          落地复校；fail = 复校失败、回滚
    //   applied         落地复校通过之后
    //   boot-watch      启动看护；fail:N = 忽略标记、N 秒后判失败，其余动作先等 N 秒再执行
    //   recover-op      --recover 逆序处理完第 arg 个 op 之后
    static FaultSpec ActiveFault(Plan plan) {
        // faultChecked is set before the checks, so a missing, partial or mismatched spec is also
        // cached as null.
        if (faultChecked) return activeFault;
        faultChecked = true;
        FaultSpec f = plan.faultInjection;
        // Fault injection applies only to shell plans.
        if (f == null || plan.shell == null) return null;
        if (string.IsNullOrEmpty(f.point) || string.IsNullOrEmpty(f.action)) return null;
        string env = Environment.GetEnvironmentVariable(FaultEnv) ?? "";
        if (env.Trim() != (f.spec ?? "")) {
            Log("计划里带故障注入描述，但本进程环境变量 " + FaultEnv + " 与之不符，忽略");
            return null;
        }
        Log("⚠ 故障注入已启用（仅自动化演练）：" + f.spec);
        activeFault = f;
        return activeFault;
    }

    // 命中则执行动作；返回 fail = 调用方按「某一步失败」处理
    static bool FaultAt(Plan plan, string point, string arg = null) {
        // The arg is compared only when a caller passes one; otherwise the point name alone
        // decides.
        FaultSpec f = ActiveFault(plan);
        if (f == null || f.point != point) return false;
        if (arg != null && (f.arg ?? "") != arg) return false;
        return FaultAct(f);
    }

    /// <summary>
    /// "fail" returns true; "pause" sleeps for seconds (30 when missing or not positive) and
    /// returns false; "hang" and "kill" never return; any other action returns false.
    /// </summary>
    static bool FaultAct(FaultSpec f) {
        if (f.action == "fail") {
            Log("⚠ 故障注入命中 " + f.spec + "：按该步失败处理");
            return true;
        }
        if (f.action == "pause") {
            int sec;
            if (!int.TryParse(f.seconds, out sec) || sec <= 0) sec = 30;
            Log("⚠ 故障注入命中 " + f.spec + "：暂停 " + sec + "s 后继续");
            Thread.Sleep(sec * 1000);
            Log("故障注入暂停结束，继续");
            return false;
        }
        if (f.action == "hang") {
            Log("⚠ 故障注入命中 " + f.spec + "：挂起，等外部结束");
            Thread.Sleep(Timeout.Infinite);
        }
        if (f.action == "kill") {
            Log("⚠ 故障注入命中 " + f.spec + "：结束自身（模拟被杀 / 断电）");
            Native.TerminateProcess(Native.GetCurrentProcess(), 9);
            Thread.Sleep(Timeout.Infinite);
        }
        return false;
    }

    /// <summary>
    /// opIndex is counted from 1. For "rest", with lastCoupled 4 and arg 2, the match is at opIndex
    /// 7, the second op after the coupled group; with no coupled group, rest behaves like op.
    /// </summary>
    static bool FaultOpMatches(Plan plan, OpItem op, int opIndex, int lastCoupled) {
        FaultSpec f = ActiveFault(plan);
        if (f == null) return false;
        int n;
        if (f.point == "op") return int.TryParse(f.arg, out n) && opIndex == n;
        if (f.point == "rest") return int.TryParse(f.arg, out n) && opIndex - (lastCoupled + 1) == n;
        if (f.point == "match" && !faultMatchFired && !string.IsNullOrEmpty(f.arg) &&
            (op.dst ?? "").IndexOf(f.arg, StringComparison.OrdinalIgnoreCase) >= 0) {
            faultMatchFired = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null for plans without a shell section, so WriteReceipt leaves out the "shell" key;
    /// bootVerified is null when the boot watch was never reached.
    /// </summary>
    static Dictionary<string, object> ShellInfo(Plan plan, string reason, bool applied,
                                                bool? bootVerified, bool recovered) {
        if (plan.shell == null) return null;
        return new Dictionary<string, object> {
            { "targetFp", plan.shell.targetFp ?? "" },
            { "fromFp", plan.shell.fromFp ?? "" },
            { "applied", applied },
            { "bootVerified", bootVerified },
            { "recovered", recovered },
            { "reason", reason ?? "" },
            { "elevated", elevated }
        };
    }

    // 还没动过任何文件就放弃（安装目录被占、不可写、日志写不进去）：写放弃收据、丢弃 pending 清单，
    // 重启旧版。lockWritten = 本轮已写过运行锁，退出前删掉。
    static void AbortShell(Plan plan, string reason, string detail, bool lockWritten) {
        Log("放弃壳层更新（" + reason + "）：" + detail);
        WriteReceipt(plan,
            new VerifyResult { ok = false, total = plan.ops.Count, verified = 0, failureCount = 0,
                               failures = new List<Dictionary<string, object>> {
                                   new Dictionary<string, object> { { "reason", reason } }
                               } },
            true, null, ShellInfo(plan, reason, false, null, false), 0);
        if (lockWritten) DeleteLock(plan);
        DiscardPending(plan);
        StartApp(plan);
    }

    // 看 installRoot 下有没有进程还在跑，最多等 seconds 秒。
    // 主进程 pid 退出只表示旧版让位，不表示它的子进程都退了。
    static List<string> WaitInstallRootIdle(string installRoot, int seconds) {
        // Checks at least once even when seconds is 0, then polls every 250 ms until the root is
        // idle or the deadline passes.
        DateTime stopAt = DateTime.UtcNow.AddSeconds(seconds);
        List<string> busy;
        while (true) {
            busy = ProcessesUnder(installRoot, DateTime.MinValue);
            if (busy.Count == 0 || DateTime.UtcNow >= stopAt) break;
            Thread.Sleep(250);
        }
        if (busy.Count > 0)
            Log("等待安装目录进程退出超时（" + seconds + "s）：" + string.Join("、", busy.ToArray()));
        return busy;
    }

    // ---- 占用检测 ----
    // 进程快照 + 映像路径前缀。startedAfter 非 MinValue 时，只认在它之后启动、路径在 installRoot 下的进程
    // （用于结束新版残留进程）。

    static string NormalizeDir(string dir) { return Path.GetFullPath(dir).Replace('/', '\\').TrimEnd('\\', '/') + "\\"; }

    /// <summary>
    /// Returns "pid:path" entries. Processes whose image path cannot be read are skipped, and so
    /// are processes whose start time cannot be read when a start time filter is set; each Process
    /// object is disposed.
    /// </summary>
    static List<string> ProcessesUnder(string installRoot, DateTime startedAfter) {
        List<string> busy = new List<string>();
        if (string.IsNullOrEmpty(installRoot)) return busy;
        string root = NormalizeDir(installRoot);
        int selfPid = Process.GetCurrentProcess().Id;

        Process[] all = Process.GetProcesses();
        foreach (Process p in all) {
            try {
                if (p.Id == selfPid) continue;
                string ip = ImagePath(p.Id);
                if (ip == null) continue;
                if (!ip.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                if (startedAfter != DateTime.MinValue) {
                    // StartTime is local time, matching the DateTime.Now value that FinishShell
                    // passes in.
                    try { if (p.StartTime < startedAfter) continue; } catch { continue; }
                }
                busy.Add(p.Id + ":" + ip);
            } catch { }
            finally { p.Dispose(); }
        }
        return busy;
    }

    /// <summary>
    /// Opens the process with limited query rights only; size goes in as the buffer capacity and
    /// comes back as the path length used to cut the string.
    /// </summary>
    static string ImagePath(int pid) {
        // PROCESS_QUERY_LIMITED_INFORMATION
        IntPtr handle = Native.OpenProcess(0x1000u, false, pid);
        if (handle == IntPtr.Zero) return null;
        try {
            StringBuilder sb = new StringBuilder(1024);
            int size = sb.Capacity;
            return Native.QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString(0, size) : null;
        } finally {
            Native.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Tests write access by creating and deleting a file named with this pid inside the directory.
    /// </summary>
    static bool CanWrite(string dir) {
        try {
            string probe = Path.Combine(dir, ".assist-write-probe-" + Process.GetCurrentProcess().Id);
            File.WriteAllText(probe, "probe");
            File.Delete(probe);
            return true;
        } catch (Exception e) {
            Log("安装目录写入探测失败：" + e.Message);
            return false;
        }
    }

    // 返回 null = 提权副本已拉起；否则为放弃原因
    static string RelaunchElevated(string planPath) {
        try {
            string self = Process.GetCurrentProcess().MainModule.FileName;
            Process.Start(new ProcessStartInfo {
                FileName = self,
                Arguments = "\"" + planPath + "\" --stage2 --elevated",
                Verb = "runas",
                UseShellExecute = true
            });
            Log("安装目录不可写，已请求提权，由提权副本继续");
            return null;
        } catch (Win32Exception e) {
            Log("提权未成功（" + e.NativeErrorCode + "）：" + e.Message);
            return e.NativeErrorCode == 1223 ? "elevation-declined" : "elevation-failed";
        } catch (Exception e) {
            Log("提权未成功：" + e.Message);
            return "elevation-failed";
        }
    }

    /// <summary>
    /// Strips a leading BOM and returns null for a missing file, a read error, bad JSON or JSON
    /// that is not an object.
    /// </summary>
    static Dictionary<string, object> ReadJsonFile(string file) {
        try {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            string text = File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF');
            return Json.DeserializeObject(text) as Dictionary<string, object>;
        } catch {
            return null;
        }
    }

    // 先写临时文件再替换
    static void WriteJsonFile(string file, object value) {
        // The target is replaced by deleting it and moving the pid-named temp file into its place.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string tmp = file + "." + Process.GetCurrentProcess().Id + ".tmp";
        File.WriteAllText(tmp, Json.Serialize(value), new UTF8Encoding(false));
        if (File.Exists(file)) File.Delete(file);
        File.Move(tmp, file);
    }

    static string RunOnceCommand(string command, string planPath) {
        // The plan path is made absolute, so the RunOnce command does not depend on the working
        // directory at logon.
        return "\"" + command + "\" --recover \"" + Path.GetFullPath(planPath) + "\"";
    }

    static string RunOnceName(Plan plan) {
        if (!string.IsNullOrEmpty(plan.shell.runOnceName)) return plan.shell.runOnceName;
        return "AssistShellRecover";
    }

    /// <summary>
    /// Uses the recoverExe copy as the recovery command when copying succeeds, otherwise the
    /// running exe. It returns false only when the journal cannot be written; a RunOnce failure is
    /// logged and the apply goes on.
    /// </summary>
    static bool BeginShellJournal(Plan plan, string planPath) {
        string self = Process.GetCurrentProcess().MainModule.FileName;
        string recoverCommand = self;
        if (!string.IsNullOrEmpty(plan.shell.recoverExe)) {
            try {
                File.Copy(self, plan.shell.recoverExe, true);
                recoverCommand = plan.shell.recoverExe;
            } catch (Exception e) {
                Log("准备恢复入口副本失败，改用当前副本：" + e.Message);
            }
        }
        Dictionary<string, object> journal = new Dictionary<string, object> {
            { "schema", 1 },
            { "applyId", plan.applyId ?? "" },
            { "planPath", Path.GetFullPath(planPath) },
            { "phase", "started" },
            { "from", new Dictionary<string, object> { { "fp", plan.shell.fromFp ?? "" } } },
            { "to", new Dictionary<string, object> {
                { "fp", plan.shell.targetFp ?? "" },
                { "electronVersion", plan.shell.electronVersion ?? "" }
            } },
            { "startedAt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") },
            { "recover", new Dictionary<string, object> {
                { "command", recoverCommand },
                { "args", new List<string> { "--recover", Path.GetFullPath(planPath) } }
            } }
        };
        try {
            WriteJsonFile(plan.shell.journalPath, journal);
        } catch (Exception e) {
            Log("写替换期日志失败：" + e.Message);
            return false;
        }
        try {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce")) {
                key.SetValue(RunOnceName(plan), RunOnceCommand(recoverCommand, planPath));
            }
            Log("已写替换期日志与 RunOnce 恢复入口");
        } catch (Exception e) {
            Log("写 RunOnce 失败（仍有启动守卫兜底）：" + e.Message);
        }
        return true;
    }

    /// <summary>
    /// Read, change the phase, write back; a journal that is missing or unreadable is skipped
    /// without error.
    /// </summary>
    static void UpdateJournalPhase(Plan plan, string phase) {
        try {
            Dictionary<string, object> journal = ReadJsonFile(plan.shell.journalPath);
            if (journal == null) return;
            journal["phase"] = phase;
            WriteJsonFile(plan.shell.journalPath, journal);
            Log("替换期日志推进到 " + phase);
        } catch (Exception e) {
            Log("更新替换期日志失败：" + e.Message);
        }
    }

    /// <summary>
    /// Removes both the journal and the RunOnce value; each removal fails on its own without
    /// stopping the other.
    /// </summary>
    static void EndShellJournal(Plan plan) {
        try {
            if (File.Exists(plan.shell.journalPath)) File.Delete(plan.shell.journalPath);
        } catch (Exception e) {
            Log("删除替换期日志失败：" + e.Message);
        }
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", true)) {
                if (key != null) key.DeleteValue(RunOnceName(plan), false);
            }
        } catch (Exception e) {
            Log("删除 RunOnce 失败：" + e.Message);
        }
    }

    // 等新版写出本次 applyId 的启动看护标记
    static bool WaitBootOk(Plan plan, Process started) {
        // Defaults to 120 s when bootWatchSeconds is zero or negative.
        int watchSeconds = plan.shell.bootWatchSeconds > 0 ? plan.shell.bootWatchSeconds : 120;
        bool ignoreMarker = false;
        FaultSpec f = ActiveFault(plan);
        if (f != null && f.point == "boot-watch") {
            int n;
            bool hasN = int.TryParse(f.arg, out n);
            // For boot-watch, "fail" ignores the marker and fails after N seconds (20 if N is
            // missing); other actions wait N seconds and then run.
            if (f.action == "fail") {
                ignoreMarker = true;
                watchSeconds = hasN && n > 0 ? n : 20;
                Log("⚠ 故障注入命中 " + f.spec + "：忽略启动看护标记，" + watchSeconds + "s 后判失败");
            } else {
                if (hasN && n > 0) Thread.Sleep(n * 1000);
                FaultAct(f);
            }
        }
        DateTime stopAt = DateTime.UtcNow.AddSeconds(watchSeconds);
        while (DateTime.UtcNow < stopAt) {
            Dictionary<string, object> marker = ignoreMarker ? null : ReadJsonFile(plan.shell.bootOkPath);
            // The marker must carry this plan's applyId, so a marker left from an earlier apply
            // does not count.
            if (marker != null &&
                Convert.ToString(marker.ContainsKey("applyId") ? marker["applyId"] : "") == (plan.applyId ?? "")) {
                Log("启动看护通过：新壳已运行 fp=" + Convert.ToString(marker.ContainsKey("fp") ? marker["fp"] : ""));
                return true;
            }
            try {
                // An early exit of the new process ends the wait at once; an error while reading
                // its state is ignored and polling goes on.
                if (started != null && started.HasExited) {
                    Log("新版在写启动看护标记之前退出 exitCode=" + started.ExitCode);
                    return false;
                }
            } catch { }
            Thread.Sleep(250);
        }
        Log("启动看护超时（" + watchSeconds + "s），没等到 shell-boot-ok.json");
        return false;
    }

    /// <summary>
    /// Ends the started process, then ends any process under the install root that started at or
    /// after startedAt, parsing each pid from a "pid:path" entry.
    /// </summary>
    static void StopStartedApp(Plan plan, Process started, DateTime startedAt) {
        try {
            if (started != null && !started.HasExited) {
                started.Kill();
                started.WaitForExit(5000);
            }
        } catch (Exception e) {
            Log("结束新版进程失败：" + e.Message);
        }
        foreach (string entry in ProcessesUnder(plan.shell.installRoot, startedAt)) {
            try {
                int pid = int.Parse(entry.Substring(0, entry.IndexOf(':')));
                using (Process p = Process.GetProcessById(pid)) {
                    p.Kill();
                    p.WaitForExit(5000);
                }
                Log("已结束新版残留进程 " + entry);
            } catch (Exception e) {
                Log("结束残留进程失败 " + entry + "：" + e.Message);
            }
        }
    }

    /// <summary>
    /// Three outcomes: a rollback that already happened, a boot that passed (commit), or a boot
    /// that failed (stop the new version and undo every op in done).
    /// </summary>
    static void FinishShell(Plan plan, VerifyResult verify, bool rolledBack, UndoResult undo,
                            List<OpItem> done, int moveRetryCount) {
        if (rolledBack) {
            WriteReceipt(plan, verify, true, undo, ShellInfo(plan, "apply-failed", false, null, false), moveRetryCount);
            EndShellJournal(plan);
            DeleteLock(plan);
            Log("走回滚分支：丢弃 pending，重启旧版");
            DiscardPending(plan);
            StartApp(plan);
            return;
        }
        try {
            // The old marker is deleted before launch, so only a marker written by this launch can
            // pass the watch.
            if (File.Exists(plan.shell.bootOkPath)) File.Delete(plan.shell.bootOkPath);
        } catch { }
        // Taken before StartApp, so processes the new version starts are included when it has to
        // be stopped.
        DateTime startedAt = DateTime.Now;
        Process started = StartApp(plan);
        if (WaitBootOk(plan, started)) {
            WriteReceipt(plan, verify, false, null, ShellInfo(plan, "", true, true, false), moveRetryCount);
            if (plan.commitManifest != null) {
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(plan.commitManifest.to));
                    if (File.Exists(plan.commitManifest.to)) File.Delete(plan.commitManifest.to);
                    if (File.Exists(plan.commitManifest.from)) File.Move(plan.commitManifest.from, plan.commitManifest.to);
                } catch (Exception e) {
                    Log("提交清单失败：" + e.Message);
                }
            }
            EndShellJournal(plan);
            DeleteLock(plan);
            Log("壳层更新完成（" + done.Count + " ops），relauncher 结束");
            return;
        }
        Log("启动看护未通过：结束新版并整笔回滚");
        StopStartedApp(plan, started, startedAt);
        // Waits for processes to leave the install root, so their files are not in use when the
        // undo moves them.
        WaitInstallRootIdle(plan.shell.installRoot, 15);
        UndoResult bootUndo = UndoOps(done);
        // Keeps verified from the passed check but sets failureCount 0 with a single reason entry.
        VerifyResult bootFail = new VerifyResult { ok = false, total = verify.total, verified = verify.verified, failureCount = 0,
            failures = new List<Dictionary<string, object>> {
                new Dictionary<string, object> { { "reason", "shell-boot-failed" } } } };
        WriteReceipt(plan, bootFail, true, bootUndo, ShellInfo(plan, "shell-boot-failed", true, false, false), moveRetryCount);
        EndShellJournal(plan);
        DeleteLock(plan);
        DiscardPending(plan);
        StartApp(plan);
        Log("已回滚并拉起旧版，relauncher 结束");
    }

    /// <summary>
    /// ArgumentException means no process has that pid; any other error counts as alive, so
    /// recovery does not take over from an updater that may still be running.
    /// </summary>
    static bool PidAlive(int pid) {
        try {
            using (Process p = Process.GetProcessById(pid)) {
                return !p.HasExited;
            }
        } catch (ArgumentException) {
            return false;
        } catch {
            return true;
        }
    }

    /// <summary>
    /// Recovers only a shell plan whose journal holds the same applyId and whose lock does not
    /// point to another live pid; otherwise it at most clears the RunOnce value.
    /// </summary>
    static void DoRecover(string planPath) {
        Plan plan = Json.Deserialize<Plan>(File.ReadAllText(planPath, Encoding.UTF8));
        Log("恢复模式：已读 plan ops=" + plan.ops.Count);
        if (plan.shell == null) { Log("计划不是壳层事务，无需恢复"); return; }

        Dictionary<string, object> journal = ReadJsonFile(plan.shell.journalPath);
        string jApplyId = (journal != null && journal.ContainsKey("applyId"))
            ? Convert.ToString(journal["applyId"]) : "";
        if (journal == null || jApplyId != (plan.applyId ?? "")) {
            Log("没有本次替换的日志（已正常收尾或不是同一次），无需恢复");
            EndShellJournalRunOnceOnly(plan);
            return;
        }

        // 更新器还在跑就不动它；被杀 / 断电了（锁还在）才接手
        Dictionary<string, object> existing = ReadJsonFile(plan.lockPath);
        if (existing != null) {
            string eId = existing.ContainsKey("applyId") ? Convert.ToString(existing["applyId"]) : "";
            if (eId == (plan.applyId ?? "")) {
                int epid = 0;
                // The pid is parsed from text because the JSON number may come back as int or
                // decimal.
                Int32.TryParse(Convert.ToString(existing.ContainsKey("pid") ? existing["pid"] : "0"), out epid);
                if (epid > 0 && epid != Process.GetCurrentProcess().Id && PidAlive(epid)) {
                    Log("更新器 pid=" + epid + " 仍在运行，交给它收尾");
                    return;
                }
            }
        }

        // Rewrites the lock with this pid, so a second recover run sees a live owner and leaves
        // the work to it.
        WriteLock(plan);
        WaitInstallRootIdle(plan.shell.installRoot,
            plan.shell.processWaitSeconds > 0 ? plan.shell.processWaitSeconds : 15);
        // Works from the whole plan rather than a done list, because the process that applied the
        // ops is gone.
        UndoResult undo = RecoverOps(plan);
        VerifyResult rv = new VerifyResult { ok = false, total = plan.ops.Count, verified = 0, failureCount = 0,
            failures = new List<Dictionary<string, object>> {
                new Dictionary<string, object> { { "reason", "recovered" } } } };
        WriteReceipt(plan, rv, true, undo, ShellInfo(plan, "recovered", true, null, true), 0);
        EndShellJournal(plan);
        DeleteLock(plan);
        DiscardPending(plan);
        StartApp(plan);
        Log("恢复完成，已拉起旧版");
    }

    /// <summary>
    /// Removes only the RunOnce value and leaves any journal where it is.
    /// </summary>
    static void EndShellJournalRunOnceOnly(Plan plan) {
        try {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce", true)) {
                if (key != null) key.DeleteValue(RunOnceName(plan), false);
            }
        } catch { }
    }

    // 逆序把整份计划还原成旧文件
    static UndoResult RecoverOps(Plan plan) {
        UndoResult ur = new UndoResult();
        ur.failures = new List<Dictionary<string, object>>();
        for (int i = plan.ops.Count - 1; i >= 0; i--) {
            OpItem op = plan.ops[i];
            // A non-empty src that no longer exists means the place step for this op already ran.
            bool srcConsumed = !string.IsNullOrEmpty(op.src) && !File.Exists(op.src);
            string lastErr = null;
            bool touched = false;
            bool handled = false;
            for (int tries = 0; tries < 3 && !handled; tries++) {
                if (tries > 0) Thread.Sleep(150 * tries);
                try {
                    if (File.Exists(op.backup)) {
                        touched = true;
                        if (File.Exists(op.dst)) File.Delete(op.dst);
                        File.Move(op.backup, op.dst);
                    } else if (srcConsumed && op.hadOld == false && File.Exists(op.dst)) {
                        touched = true;
                        File.Delete(op.dst);
                    } else if (srcConsumed && op.hadOld == true) {
                        touched = true;
                        // Thrown inside the try, so it is retried 3 times and then recorded as
                        // "recover-failed".
                        throw new Exception("备份与暂存源都不在，旧文件无法还原");
                    }
                    handled = true;
                } catch (Exception e) { lastErr = e.Message; }
            }
            if (handled) {
                if (touched) ur.restored++;
                // Number of ops handled so far from the end. Example: 10 ops with i = 7 gives
                // processed 3.
                int processed = plan.ops.Count - i;
                FaultSpec f = ActiveFault(plan);
                if (f != null && f.point == "recover-op" && f.arg == processed.ToString()) {
                    Log("故障注入点位：--recover 已逆序处理 " + processed + " 个 op");
                    FaultAct(f);
                }
            } else {
                ur.failureCount++;
                if (ur.failures.Count < 20)
                    ur.failures.Add(new Dictionary<string, object> {
                        { "dst", op.dst }, { "backup", op.backup }, { "reason", "recover-failed" },
                        { "message", lastErr ?? "" }
                    });
            }
        }
        if (ur.failureCount > 0)
            Log("⚠ 恢复未完成：ops=" + plan.ops.Count + " restored=" + ur.restored + " failed=" + ur.failureCount);
        else Log("恢复完成：ops=" + plan.ops.Count + " restored=" + ur.restored);
        return ur;
    }
}
