using System.Diagnostics;
using System.Text;

namespace ezsshShared.Services
{
    public static class TerminalService
    {
        /// <summary>
        /// Runs the script in PowerShell (powershell.exe on Windows, pwsh elsewhere)
        /// </summary>
        /// <returns>What the script printed, or "Error: " and what it wrote as errors</returns>
        public static string RunPowerShell(string script, bool noProfile, IOutputService output, bool nonInteractive)
        {
            var startInfo = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // errors as plain text, each message on one line
            startInfo.Environment["NO_COLOR"] = "1";
            script = "$ErrorView = 'NormalView'\n" + script;
            if (noProfile) startInfo.ArgumentList.Add("-NoProfile");
            if (nonInteractive) startInfo.ArgumentList.Add("-NonInteractive");
            startInfo.ArgumentList.Add("-OutputFormat");
            startInfo.ArgumentList.Add("Text");
            startInfo.ArgumentList.Add("-EncodedCommand");
            startInfo.ArgumentList.Add(Convert.ToBase64String(Encoding.Unicode.GetBytes(script)));

            using Process process = Process.Start(startInfo)!;
            Task<string> errors = process.StandardError.ReadToEndAsync();
            string result = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            if (!string.IsNullOrWhiteSpace(errors.Result))
            {
                return "Error: " + errors.Result.Trim();
            }
            return result;
        }
    }
}
