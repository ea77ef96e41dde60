// Stand-in for the caller's side of the web page: hands the library's snippets to stubs/page.js,
// run by node, and gives back what they print.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace EvnoTro.FMMedia.Stubs
{
    public static class Page
    {
        public static string Run(params string[] scripts)
        {
            var startInfo = new ProcessStartInfo("node", "--single-threaded \"" + FindPageScript() + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using (var process = Process.Start(startInfo))
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(JsonSerializer.Serialize(scripts));
                process.StandardInput.Close();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("node stubs/page.js exited with " + process.ExitCode + ": " + error.Result);
                }
                return output.Result;
            }
        }

        static string FindPageScript()
        {
            for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
            {
                var path = Path.Combine(directory.FullName, "stubs", "page.js");
                if (File.Exists(path))
                {
                    return path;
                }
            }
            throw new FileNotFoundException("stubs/page.js was not found above " + AppContext.BaseDirectory);
        }
    }
}
