/*
 * Runs the separate PrescriptionPdfPrint program under mono against a CUPS queue whose printer
 * writes each printed sheet as a PDF into PrintedDir, and checks its console output, its exit
 * codes and how many sheets appear there. WaitForPrintedSheets is called before and after a run,
 * so the difference is the number of sheets that run produced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class PrescriptionPdfPrintTests
{
    internal const string PrintedDir = "/var/spool/cups-pdf/out";

    internal static string Run(string file, string arguments, out int exitCode)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments);
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        using (Process process = Process.Start(info))
        {
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return output;
        }
    }

    internal static string RunPrint(string arguments, out int exitCode)
    {
        return Run("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrescriptionPdfPrint.exe") + " " + arguments, out exitCode);
    }

    internal static int WaitForPrintedSheets()
    {
        int code;
        // Polls lpstat up to 60 times at 500 ms, about 30 seconds, until the job queue is empty;
        // after that the count is taken anyway.
        for (int i = 0; i < 60 && Run("lpstat", "-o", out code).Trim().Length > 0; i++)
        {
            Thread.Sleep(500);
        }
        return Directory.GetFiles(PrintedDir, "*.pdf").Length;
    }

    private static string PageList(int count)
    {
        string list = Path.GetTempFileName();
        string page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "page.pdf");
        // Writes up to three copies of the same sample page path into a temp list file, one path
        // per line.
        File.WriteAllLines(list, new[] { page, page, page }.Take(count));
        return list;
    }

    [Fact]
    public void PrintsThreePagesTwoUpOnTwoSheets()
    {
        int before = WaitForPrintedSheets();
        int code;
        // Three pages two-up fill two sheets: pages 1 and 2 on the first, page 3 alone on the
        // second.
        string output = RunPrint("a4-2up PDF " + PageList(3), out code);
        Assert.Equal(0, code);
        Assert.Contains("已送打 第 1/2 张：page", output);
        Assert.Contains("已送打 第 2/2 张：page", output);
        Assert.Contains("Printed 2 sheet(s)", output);
        Assert.Equal(before + 2, WaitForPrintedSheets());
    }

    [Fact]
    public void RefusesBadArguments()
    {
        int code;
        // No arguments prints the usage text and exits with 2.
        Assert.Contains("Usage:", RunPrint("", out code));
        Assert.Equal(2, code);
        Assert.Contains("Unknown layout: a3", RunPrint("a3 PDF " + PageList(1), out code));
        Assert.Equal(1, code);
        // A start sheet beyond the total is reported but still exits with 0.
        Assert.Contains("续打起点 3 超过总张数 2", RunPrint("a4-2up PDF " + PageList(3) + " 3", out code));
        Assert.Equal(0, code);
    }
}
