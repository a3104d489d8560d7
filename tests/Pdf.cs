using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SyteDor.Tests
{
    /// <summary>
    /// Reads back what the CUPS queue PDF printed into ~/PDF.
    /// </summary>
    public static class Pdf
    {
        /// <summary>
        /// The PDF queue is expected to write its files into this folder.
        /// </summary>
        private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

        /// <summary>
        /// Runs the print and returns the text and page count of the one PDF it made.
        /// </summary>
        public static async Task<(string Text, int Pages)> Printed(Func<Task> print)
        {
            // The snapshot is taken before printing, so the new file is the one that is not in it.
            var before = Files();
            await print();
            // This allows 100 tries of 200 ms, about 20 seconds, before the TimeoutException.
            for (int tries = 0; tries < 100; tries++)
            {
                string made = Files().FirstOrDefault(f => !before.Contains(f));
                if (made != null)
                {
                    // The file may still be in the middle of being written when it first appears.
                    await Task.Delay(500);
                    string pages = Run("pdfinfo", made).Split('\n').First(l => l.StartsWith("Pages:"));
                    // Substring(6) drops the "Pages:" prefix, for example "Pages: 2" gives 2.
                    return (Run("pdftotext", made, "-"), int.Parse(pages.Substring(6).Trim()));
                }
                await Task.Delay(200);
            }
            throw new TimeoutException("Nothing was printed to ~/PDF.");
        }

        private static HashSet<string> Files() =>
            Directory.Exists(Folder) ? Directory.GetFiles(Folder).ToHashSet() : new HashSet<string>();

        public static string Run(string tool, params string[] args)
        {
            var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            // All output is read before WaitForExit, so a full pipe cannot block the tool.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
