// Stand-in for a game server's own .exe in a release zip (ValnoVik stubs/web/exe), such as
// TShock.Server.exe in Pryaxis/TShock's win-x64 release. The web stand-in compiles this with mcs at
// start, once per game server flavor, with two resources: "flavor" and "gameserver.path" (where
// gameserver.py lies on this machine). Mono runs it as the managed program it is, so it needs no
// execute bit once the program has unzipped it. It runs the game server stand-in in that flavor
// with its own arguments, stdin and stdout passed through, and exits with the stand-in's code.
// GAMESERVER_PY overrides the script, GAMESERVER_PYTHON the interpreter (default python3) and
// GAMESERVER_FLAVOR the flavor.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

static class Launcher
{
    static string Setting(string variable, string resource)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        if (!string.IsNullOrEmpty(value)) return value;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            return stream == null ? "" : new StreamReader(stream).ReadToEnd().Trim();
    }

    // Mono splits a command line as a shell does: each argument in double quotes, \ and " escaped.
    static string Quote(string arg)
    {
        return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    static int Main(string[] args)
    {
        var python = Environment.GetEnvironmentVariable("GAMESERVER_PYTHON");
        var script = Setting("GAMESERVER_PY", "gameserver.path");
        var start = new ProcessStartInfo(string.IsNullOrEmpty(python) ? "python3" : python,
            string.Join(" ", new[] { script }.Concat(args).Select(Quote).ToArray())) { UseShellExecute = false };
        start.EnvironmentVariables["GAMESERVER_FLAVOR"] = Setting("GAMESERVER_FLAVOR", "flavor");
        // The pair is one server: a killed launcher takes the stand-in with it.
        start.EnvironmentVariables["GAMESERVER_EXIT_WITH_PARENT"] = "1";
        using (var server = Process.Start(start))
        {
            server.WaitForExit();
            return server.ExitCode;
        }
    }
}
