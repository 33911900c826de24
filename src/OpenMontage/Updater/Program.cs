/*
 * Applies a downloaded zip update to an installed application, then restarts it. The command line
 * becomes an UpdateArguments record, and the record drives a dialog form. Once the form is shown,
 * a background task does the work in order: it waits for the running process to exit, extracts the
 * package into a fresh temp folder, and copies every extracted file over the target directory. The
 * UI thread then launches the executable and closes the form. The package file is deleted whether
 * the update succeeds or fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OpenMontage.Updater;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Registering the code-pages provider is what lets ExtractPackage obtain the GB18030
        // encoding on .NET Core and later.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ApplicationConfiguration.Initialize();
        Application.Run(new UpdateForm(UpdateArguments.Parse(args)));
    }
}

internal sealed record UpdateArguments(
    int ProcessId,
    string PackagePath,
    string TargetDirectory,
    string AppExePath)
{
    public static UpdateArguments Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Arguments are read as name/value pairs, so an unpaired trailing argument is ignored. A
        // repeated name keeps its last value, and leading dashes are stripped, so "--pid 42" and
        // "pid 42" both set pid to 42.
        for (var i = 0; i < args.Length - 1; i += 2)
        {
            values[args[i].TrimStart('-')] = args[i + 1];
        }

        return new UpdateArguments(
            TryReadInt(values, "pid"),
            ReadRequired(values, "package"),
            ReadRequired(values, "target"),
            ReadRequired(values, "exe"));
    }

    private static int TryReadInt(IReadOnlyDictionary<string, string> values, string key)
    {
        // A missing or non-numeric pid becomes 0, which makes WaitForMainProcess skip waiting.
        return values.TryGetValue(key, out var raw) && int.TryParse(raw, out var value) ? value : 0;
    }

    private static string ReadRequired(IReadOnlyDictionary<string, string> values, string key)
    {
        var value = values.TryGetValue(key, out var result) ? result : "";
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"缺少更新参数：{key}");
        }

        return value;
    }
}

internal sealed class UpdateForm : Form
{
    private readonly UpdateArguments _arguments;
    private readonly Label _titleLabel = new();
    private readonly Label _statusLabel = new();
    private readonly ProgressBar _progressBar = new();

    public UpdateForm(UpdateArguments arguments)
    {
        _arguments = arguments;
        Text = "剪播宝更新";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Width = 520;
        Height = 210;
        BackColor = Color.FromArgb(245, 247, 250);
        Font = new Font("Microsoft YaHei UI", 10F);

        _titleLabel.Text = "正在更新剪播宝";
        _titleLabel.Font = new Font(Font.FontFamily, 14F, FontStyle.Bold);
        _titleLabel.AutoSize = true;
        _titleLabel.Left = 28;
        _titleLabel.Top = 24;

        _statusLabel.Text = "正在准备更新...";
        _statusLabel.AutoSize = false;
        _statusLabel.Left = 28;
        _statusLabel.Top = 66;
        _statusLabel.Width = 450;
        _statusLabel.Height = 24;
        _statusLabel.ForeColor = Color.FromArgb(96, 98, 102);

        _progressBar.Left = 28;
        _progressBar.Top = 104;
        _progressBar.Width = 450;
        _progressBar.Height = 22;
        _progressBar.Style = ProgressBarStyle.Continuous;

        Controls.Add(_titleLabel);
        Controls.Add(_statusLabel);
        Controls.Add(_progressBar);
        // The update starts only after the form is first displayed, so the progress bar is visible
        // while the work runs.
        Shown += async (_, _) => await RunUpdateAsync();
    }

    private async Task RunUpdateAsync()
    {
        try
        {
            // The file work runs on a pool thread. After the await, execution is back on the UI
            // thread, so the calls that follow touch controls directly.
            await Task.Run(RunUpdate);
            SetStatus(100, "更新完成，正在启动软件...");
            StartApplication();
            await Task.Delay(800);
            Close();
        }
        catch (Exception ex)
        {
            // On failure the bar keeps its last value and the form stays open, so the error can be
            // read.
            SetStatus(_progressBar.Value, $"更新失败：{ex.Message}");
            MessageBox.Show(this, ex.Message, "更新失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on both success and failure, so the downloaded package is removed either way.
            TryDelete(_arguments.PackagePath);
        }
    }

    private void RunUpdate()
    {
        SetStatus(5, "正在等待软件退出...");
        WaitForMainProcess();

        // A GUID in the folder name keeps each run's extraction apart from earlier leftovers.
        var extractDirectory = Path.Combine(Path.GetTempPath(), $"StreamCut_Update_{Guid.NewGuid():N}");
        Directory.CreateDirectory(extractDirectory);
        try
        {
            SetStatus(15, "正在解压更新包...");
            ExtractPackage(_arguments.PackagePath, extractDirectory);

            var sourceFiles = Directory.GetFiles(extractDirectory, "*", SearchOption.AllDirectories);
            if (sourceFiles.Length == 0)
            {
                throw new InvalidOperationException("更新包里面没有文件。");
            }

            for (var i = 0; i < sourceFiles.Length; i++)
            {
                var sourceFile = sourceFiles[i];
                var relativePath = Path.GetRelativePath(extractDirectory, sourceFile);
                var targetFile = Path.Combine(_arguments.TargetDirectory, relativePath);
                // Maps file progress onto 21–90 percent. For example, with 3 files: i=0 gives
                // 20+round(23.3)=43, and i=2 gives 20+70=90.
                var progress = 20 + (int)Math.Round((i + 1) * 70.0 / sourceFiles.Length);
                SetStatus(progress, $"正在更新文件：{relativePath}");

                // Creates subfolders that exist in the package but not yet in the install
                // directory.
                Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);

                CopyFile(sourceFile, targetFile);
            }
        }
        finally
        {
            TryDeleteDirectory(extractDirectory);
        }
    }

    private static void ExtractPackage(string packagePath, string extractDirectory)
    {
        // Entry names without the UTF-8 flag are decoded as GB18030.
        var encoding = Encoding.GetEncoding("GB18030");
        using var stream = File.OpenRead(packagePath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, false, encoding);
        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrWhiteSpace(entry.FullName))
            {
                continue;
            }

            var relativePath = NormalizeEntryPath(entry.FullName);
            // Entries whose names are only slashes normalize to an empty path and are skipped.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                continue;
            }

            var targetPath = Path.GetFullPath(Path.Combine(extractDirectory, relativePath));
            // The trailing separator makes the prefix test reject sibling folders that merely
            // share the name's beginning. Entries with ".." segments that resolve outside the
            // folder throw here.
            var root = Path.GetFullPath(extractDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!targetPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("更新包包含不安全的文件路径。");
            }

            // Zip directory entries end in a slash and have no content, so only the folder is
            // created.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal) ||
                entry.FullName.EndsWith("\\", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(targetPath);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            entry.ExtractToFile(targetPath, true);
        }
    }

    private static string NormalizeEntryPath(string entryName)
    {
        // Turns backslashes into slashes, drops leading and doubled separators, and rebuilds the
        // path with the platform separator. For example, "/a//b\c.txt" becomes a, b, c.txt joined.
        var parts = entryName
            .Replace('\\', '/')
            .TrimStart('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        return Path.Combine(parts);
    }

    /// <summary>
    /// A copy failure on a file whose name starts with the updater prefix is ignored, so a locked
    /// updater file does not abort the update. Any other failure is rethrown.
    /// </summary>
    private void CopyFile(string sourceFile, string targetFile)
    {
        try
        {
            File.Copy(sourceFile, targetFile, true);
        }
        catch (IOException)
        {
            if (IsUpdaterFile(targetFile))
            {
                return;
            }

            throw;
        }
        catch (UnauthorizedAccessException)
        {
            if (IsUpdaterFile(targetFile))
            {
                return;
            }

            throw;
        }
    }

    private void WaitForMainProcess()
    {
        if (_arguments.ProcessId <= 0)
        {
            return;
        }

        // Starts as true, so a process that cannot be found counts as already exited.
        var exited = true;
        try
        {
            using var process = Process.GetProcessById(_arguments.ProcessId);
            // Waits at most 30 seconds. A timeout raises TimeoutException and aborts the update
            // before anything is extracted.
            exited = process.WaitForExit(30000);
        }
        catch
        {
            // 主程序可能已经退出。
        }

        if (!exited)
        {
            throw new TimeoutException("等待软件退出超时，请关闭软件后重试。");
        }
    }

    private static bool IsUpdaterFile(string targetFile)
    {
        return Path.GetFileName(targetFile).StartsWith("StreamCut.Updater", StringComparison.OrdinalIgnoreCase);
    }

    private void StartApplication()
    {
        // Shell execution launches the executable path given in the arguments, with the install
        // directory as its working folder.
        Process.Start(new ProcessStartInfo
        {
            FileName = _arguments.AppExePath,
            WorkingDirectory = _arguments.TargetDirectory,
            UseShellExecute = true
        });
    }

    private void SetStatus(int percent, string status)
    {
        // Calls from the background task are queued to the UI thread without blocking the copy
        // loop.
        if (InvokeRequired)
        {
            BeginInvoke(() => SetStatus(percent, status));
            return;
        }

        // Clamping keeps out-of-range values from throwing in the ProgressBar setter.
        _progressBar.Value = Math.Clamp(percent, 0, 100);
        _statusLabel.Text = status;
    }

    private static void TryDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
            // 临时包清理失败不影响主流程。
        }
    }

    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
        catch
        {
            // 临时目录清理失败不影响主流程。
        }
    }
}
