/*
 * Records where the profile lives in a small text file under the state directory, and falls back
 * to a fixed folder there when no location has been recorded. A move happens in two phases.
 * ScheduleMove checks the chosen parent and writes a pending record with the target, the browser
 * process id and its start time. ApplyPending later waits for that browser to exit, copies the
 * current profile into a staging folder beside the target and renames it into place. It then
 * records the new location and deletes the pending record, leaving the old folder as it was.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

internal sealed class PreviewProfile
{
    private const string ProfileFolder = "试玩资料";
    /// <summary>
    /// Longest allowed full target path, profile folder name included; both scheduling and applying
    /// refuse anything longer.
    /// </summary>
    private const int MaximumProfilePathLength = 166;
    private readonly string stateDirectory;
    private readonly string locationFile;
    private readonly string pendingFile;

    internal PreviewProfile(string stateDirectory)
    {
        this.stateDirectory = Path.GetFullPath(stateDirectory);
        locationFile = Path.Combine(this.stateDirectory, "试玩位置.txt");
        pendingFile = Path.Combine(this.stateDirectory, "试玩位置待迁移.txt");
    }

    internal bool HasPendingMove { get { return File.Exists(pendingFile); } }

    internal string CurrentPath
    {
        get
        {
            // No location file means the profile was never moved, so the default folder is
            // returned without checking that it exists.
            if (!File.Exists(locationFile)) return Path.Combine(stateDirectory, ProfileFolder);
            string path = DrivePath(File.ReadAllText(locationFile));
            // A recorded location that has vanished throws instead of falling back to the default
            // folder.
            if (!Directory.Exists(path)) throw new IOException("所选试玩资料目录暂不可用。请接回原来的储存盘后重试。");
            CheckDirectory(path);
            return path;
        }
    }

    internal string ScheduleMove(string parent, uint browserPid)
    {
        string current = CurrentPath;
        string target = Path.Combine(DrivePath(parent), ProfileFolder);
        CheckDirectory(parent);
        // Returns null when the chosen parent already holds the current profile, so callers can
        // treat null as nothing to do; an earlier pending move is dropped with it.
        if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase)) { File.Delete(pendingFile); return null; }
        if (target.Length > MaximumProfilePathLength)
            throw new IOException("所选目录太深，游戏缓存可能无法打开。请选择更靠近 C 盘或 D 盘根目录的文件夹。");
        // Refusing nesting in either direction keeps the copy out of its own output, and an
        // existing target is never overwritten.
        if (IsUnder(current, target) || IsUnder(target, current) ||
            Directory.Exists(target) || File.Exists(target))
            throw new IOException("该位置已有试玩资料。请选择另一个文件夹。");
        string stamp = "0";
        // The start time is kept as UTC ticks so WaitForBrowser can tell this browser from a later
        // process that reuses the id; a zero pid stores "0" and skips the wait.
        if (browserPid != 0) using (Process browser = Process.GetProcessById((int)browserPid))
            stamp = browser.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
        // The record is three lines (target, pid, stamp), and ApplyPending rejects any other line
        // count.
        WriteAtomically(pendingFile, target + "\n" + browserPid + "\n" + stamp);
        return target;
    }

    internal string ApplyPending()
    {
        if (!File.Exists(pendingFile)) return null;
        // Read outside the try, so an unavailable recorded location reaches the caller as an
        // exception rather than a returned message.
        string current = CurrentPath;
        string staging = null;
        try
        {
            string[] saved = File.ReadAllLines(pendingFile);
            if (saved.Length != 3) throw new IOException();
            string target = DrivePath(saved[0]);
            if (string.Equals(current, target, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(pendingFile);
                return null;
            }
            string targetParent = Path.GetDirectoryName(target);
            CheckDirectory(targetParent);
            // The record is checked again at apply time: the leaf must be the profile folder name,
            // and the target must still be free and unrelated to the current folder.
            if (Path.GetFileName(target) != ProfileFolder || target.Length > MaximumProfilePathLength ||
                File.Exists(target) || Directory.Exists(target) || IsUnder(current, target) ||
                IsUnder(target, current)) throw new IOException();
            WaitForBrowser(saved[1], saved[2]);
            // Staging beside the target keeps it on the same volume, so Directory.Move acts as a
            // rename.
            staging = Path.Combine(targetParent, ".p-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            Directory.CreateDirectory(staging);
            if (Directory.Exists(current)) CopyDirectory(current, staging);
            Directory.Move(staging, target);
            // The location is written before the record is deleted; if the process stops between
            // the two, the next call finds current equal to target and only deletes the record.
            // If the write fails, the copy goes back to staging so the finally removes it and the
            // next call can try again.
            try { WriteAtomically(locationFile, target); }
            catch { Directory.Move(target, staging); throw; }
            // Cleared once the location is recorded so the finally block never deletes the
            // committed profile.
            staging = null;
            File.Delete(pendingFile);
            return "试玩资料已迁移，原目录已保留。可在安装位置查看当前目录。";
        }
        catch (IOException exception)
        {
            // PathTooLongException derives from IOException, so it is tested here to get its own
            // message.
            if (exception is PathTooLongException)
                return "文件路径太长，继续使用原位置。请选择层级更少的目录。";
            return "迁移未完成，继续使用已确认的试玩资料目录。可以重新选择安装位置。";
        }
        catch (UnauthorizedAccessException)
        {
            return "新位置无法写入，继续使用已确认的试玩资料目录。";
        }
        finally { if (staging != null) RemoveUncommittedStaging(staging); }
    }

    private static void RemoveUncommittedStaging(string staging)
    {
        // Cleanup runs only for a full C or D path with the staging prefix that still exists;
        // deletion errors are ignored so the original result stands.
        string full = DrivePath(staging);
        if (!string.Equals(staging, full, StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(full).StartsWith(".p-", StringComparison.Ordinal) || !Directory.Exists(full)) return;
        try
        {
            CheckDirectory(full);
            Directory.Delete(full, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void WaitForBrowser(string pidText, string stampText)
    {
        int pid;
        // A malformed pid or stamp makes the whole record invalid, which ApplyPending reports as
        // an incomplete move.
        if (!int.TryParse(pidText, out pid) || pid < 0) throw new IOException();
        if (pid == 0) return;
        long stamp;
        if (!long.TryParse(stampText, out stamp)) throw new IOException();
        try
        {
            using (Process browser = Process.GetProcessById(pid))
            {
                // A different name or start time means the recorded browser is gone and its id was
                // reused, so there is nothing to wait for; otherwise it waits up to 11000 ms.
                if (!browser.ProcessName.Equals("msedgewebview2", StringComparison.OrdinalIgnoreCase) ||
                    browser.StartTime.ToUniversalTime().Ticks != stamp) return;
                if (!browser.WaitForExit(11000)) throw new IOException("试玩浏览器仍在退出。");
            }
        }
        catch (ArgumentException) { }
        catch (InvalidOperationException) { }
    }

    private static void CopyDirectory(string source, string destination)
    {
        CheckDirectory(source);
        foreach (string file in Directory.GetFiles(source))
        {
            // Any reparse point aborts the whole copy instead of being followed.
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException();
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        }
        foreach (string child in Directory.GetDirectories(source))
        {
            if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) throw new IOException();
            DirectoryInfo copy = Directory.CreateDirectory(Path.Combine(destination, Path.GetFileName(child)));
            CopyDirectory(child, copy.FullName);
        }
    }

    private static void CheckDirectory(string path)
    {
        // Walks from the path up to its root. For example, D:\a\b checks D:\a\b, then D:\a, then
        // D:\.
        for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent)
            if (!current.Exists || (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("请选择普通的本地文件夹。");
    }

    private static bool IsUnder(string parent, string child)
    {
        // The appended separator stops C:\game from counting as a parent of C:\games; equal paths
        // return false.
        return child.StartsWith(parent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    private static string DrivePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new IOException("请选择 C 盘或 D 盘上的文件夹。");
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full);
        if (!root.Equals(@"C:\", StringComparison.OrdinalIgnoreCase) &&
            !root.Equals(@"D:\", StringComparison.OrdinalIgnoreCase)) throw new IOException("请选择 C 盘或 D 盘上的文件夹。");
        return full;
    }

    private static void WriteAtomically(string path, string value)
    {
        // Writes to a unique temporary file in the same folder, then replaces or moves it into
        // place; the finally removes that file if either step fails.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, value);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
