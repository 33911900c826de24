/*
 * Drives the updater window end to end and checks what it leaves behind. The window tests build a
 * zip in a fresh temp folder and run UpdateForm through RunUpdater on one shared STA thread.
 * Afterwards they check the target folder, whether the package was deleted, and the status text.
 * RunUpdater returns the status line shown while an error box was open, so a success test expects
 * null and a failure test compares the message. The Parse tests call UpdateArguments.Parse
 * directly, with no window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using OpenMontage.Updater;
using Xunit;

namespace StreamCut.Updater.Tests;

public class UpdaterTests
{
    private readonly string _target;
    /// <summary>
    /// The package sits beside the target folder, not inside it, so extraction never lists the zip
    /// among the target's entries.
    /// </summary>
    private readonly string _package;

    public UpdaterTests()
    {
        // A new Guid folder per test instance keeps tests from sharing files.
        var folder = Path.Combine(Path.GetTempPath(), $"updater-test-{Guid.NewGuid():N}");
        _target = Path.Combine(folder, "target");
        _package = Path.Combine(folder, "update.zip");
        Directory.CreateDirectory(_target);
    }

    [Fact]
    public void AppliesUpdateAndRestartsTheProgram()
    {
        File.WriteAllText(Path.Combine(_target, "readme.txt"), "old");
        var exe = Path.Combine(_target, "app.sh");
        // The script writes its working directory to a temporary file and then renames it, so the
        // log only appears once its content is complete.
        File.WriteAllText(exe, "#!/bin/sh\npwd > started.tmp && mv started.tmp started.log\n");
        Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
        // The entries cover a non-ASCII name in a subfolder, a directory entry with no content and
        // a file replacing the existing readme.
        WriteZip(("资料/说明.txt", "新内容"), ("readme.txt", "new"), ("空目录/", null), ("StreamCut.Updater.exe", "new updater"));

        // The existing StreamCut.Updater.exe is held open with FileShare.None for the whole run,
        // yet no error box may appear.
        using (new FileStream(Path.Combine(_target, "StreamCut.Updater.exe"), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            Assert.Null(RunUpdater("--pid", "0", "--package", _package, "--target", _target, "--exe", exe));
        }

        Assert.Equal("新内容", File.ReadAllText(Path.Combine(_target, "资料", "说明.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(_target, "readme.txt")));
        Assert.False(File.Exists(_package));
        var log = Path.Combine(_target, "started.log");
        // Polls for at most 100 × 100 ms, about 10 seconds, for the restarted script to write its
        // log.
        for (var i = 0; i < 100 && !File.Exists(log); i++)
        {
            Thread.Sleep(100);
        }

        // The script's pwd output equals the target, which proves it was started with the target
        // as its working directory.
        Assert.Equal(_target, File.ReadAllText(log).Trim());
    }

    [Theory]
    [InlineData("../x.txt", "更新失败：更新包包含不安全的文件路径。")]
    [InlineData("空目录/", "更新失败：更新包里面没有文件。")]
    public void RefusesPackage(string entryName, string status)
    {
        var outside = Path.Combine(Path.GetTempPath(), "x.txt");
        // Removing any leftover first means the later check can only fail because of this run.
        File.Delete(outside);
        // An entry ending in "/" is a directory, so it gets no content.
        WriteZip((entryName, entryName.EndsWith("/") ? null : "x"));

        Assert.Equal(status, RunUpdater("--package", _package, "--target", _target, "--exe", "app"));

        Assert.False(File.Exists(_package));
        Assert.False(File.Exists(outside));
        // A refused package must not write anything into the target.
        Assert.Empty(Directory.GetFileSystemEntries(_target));
    }

    [Fact]
    public void FailsWhenAFileCannotBeReplaced()
    {
        WriteZip(("data.bin", "new"));

        // The exclusive lock makes replacing data.bin fail, and the status must name that file.
        using (new FileStream(Path.Combine(_target, "data.bin"), FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var status = RunUpdater("--package", _package, "--target", _target, "--exe", "app");
            Assert.StartsWith("更新失败：", status);
            Assert.Contains("data.bin", status);
        }

        Assert.False(File.Exists(_package));
    }

    [Fact]
    public void FailsWhenTheProgramDoesNotExit()
    {
        File.WriteAllText(Path.Combine(_target, "data.bin"), "old");
        WriteZip(("data.bin", "new"));
        // sleep stays alive for 60 s, longer than the updater is willing to wait, so the wait
        // times out.
        using var program = Process.Start("sleep", "60")!;
        try
        {
            Assert.Equal("更新失败：等待软件退出超时，请关闭软件后重试。", RunUpdater("--pid", program.Id.ToString(), "--package", _package, "--target", _target, "--exe", "app"));
        }
        finally
        {
            // Killing the process in finally stops it from outliving a failed assertion.
            program.Kill();
        }

        // A timeout must leave the old file untouched.
        Assert.Equal("old", File.ReadAllText(Path.Combine(_target, "data.bin")));
    }

    [Theory]
    [InlineData("package")]
    [InlineData("target")]
    [InlineData("exe")]
    public void ParseRequiresPackageTargetAndExe(string key)
    {
        var args = new List<string> { "--package", "p", "--target", "t", "--exe", "e" };
        var index = args.IndexOf("--" + key);
        // A blank value must be rejected just like a missing one, which the RemoveRange step below
        // checks next.
        args[index + 1] = " ";
        Assert.Contains(key, Assert.Throws<InvalidOperationException>(() => UpdateArguments.Parse(args.ToArray())).Message);
        args.RemoveRange(index, 2);
        Assert.Contains(key, Assert.Throws<InvalidOperationException>(() => UpdateArguments.Parse(args.ToArray())).Message);
    }

    [Fact]
    public void ParseReadsPidAndAcceptsAnyDashesAndCase()
    {
        // Keys match regardless of case and of leading dashes, including none, and the result is
        // compared by value.
        Assert.Equal(new UpdateArguments(42, "p", "t", "e"), UpdateArguments.Parse(["-PID", "42", "--Package", "p", "TARGET", "t", "--exe", "e"]));
        // An unparsable pid and a missing one both give 0.
        Assert.Equal(0, UpdateArguments.Parse(["--pid", "x", "--package", "p", "--target", "t", "--exe", "e"]).ProcessId);
        Assert.Equal(0, UpdateArguments.Parse(["--package", "p", "--target", "t", "--exe", "e"]).ProcessId);
    }

    private void WriteZip(params (string Name, string? Text)[] entries)
    {
        // Entry names are written in GB18030. Passing false for leaveOpen lets the archive dispose
        // the file stream.
        using var archive = new ZipArchive(File.Create(_package), ZipArchiveMode.Create, false, Encoding.GetEncoding("GB18030"));
        foreach (var (name, text) in entries)
        {
            var entry = archive.CreateEntry(name);
            if (text != null)
            {
                using var writer = new StreamWriter(entry.Open());
                writer.Write(text);
            }
        }
    }

    // Mono's WinForms posts every continuation to the thread that first used it, so all windows run on one thread.
    private static readonly BlockingCollection<Action> UiThread = StartUiThread();

    /// <summary>
    /// A background thread lets the queue's consumer loop never stop the test process from exiting.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            foreach (var action in work.GetConsumingEnumerable())
            {
                action();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    // Runs the window as Main does; closes an error box and then the window,
    // and returns the status line seen while the box was open (null when there was none).
    private static string? RunUpdater(params string[] args)
    {
        string? failure = null;
        using var closed = new ManualResetEventSlim();
        UiThread.Add(() =>
        {
            using var form = new UpdateForm(UpdateArguments.Parse(args));
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // Every 100 ms, any open form other than the updater is taken as the error box. The
            // first such tick records form.Controls[1].Text and closes the box, and the next tick
            // closes the updater window.
            timer.Tick += (_, _) =>
            {
                if (failure != null)
                {
                    form.Close();
                    return;
                }

                foreach (Form open in Application.OpenForms)
                {
                    if (open != form)
                    {
                        failure = form.Controls[1].Text;
                        open.Close();
                        return;
                    }
                }
            };
            timer.Start();
            Application.Run(form);
            // Set only after Application.Run returns, so the test thread reads failure once the
            // window is gone.
            closed.Set();
        });
        // The 60-second limit turns a hung window into a test failure instead of a stalled run.
        Assert.True(closed.Wait(TimeSpan.FromSeconds(60)), "the updater did not close");
        return failure;
    }
}
