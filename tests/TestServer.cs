/*
 * Shared fixture for the test classes. Start points the client's data folder at one temporary
 * folder per run, then launches ChatServer.exe under mono on the port from App.config. It blocks
 * until the server has printed its first line. Stop kills that process, and the helpers register a
 * logged-in user or find a direct child control.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QQ2008RevivalClient.Tests {
  /// <summary>
  /// Points the client's data folder at a temporary folder and runs the stand-in server at the
  /// address in this project's App.config.
  /// </summary>
  static class TestServer {
    /// <summary>
    /// The Guid is drawn once when the class loads, so every test in a run shares this folder.
    /// </summary>
    static readonly string DataHome = Path.Combine(Path.GetTempPath(), "qq2008-tests-" + Guid.NewGuid().ToString("N"));
    static Process server;

    public static void Start() {
      // Set before Assets.Init on every Start, so client data lands in DataHome.
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
      Assets.Init();
      // A live server is reused; after Stop, the next Start launches a new one.
      if (server != null && !server.HasExited) return;
      // ServerAddress is read as host:port, and the part after the first colon is passed as the
      // port argument.
      string port = ConfigurationManager.AppSettings["ServerAddress"].Split(':')[1];
      string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChatServer.exe");
      server = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
      // The server prints its first line once it listens.
      server.StandardOutput.ReadLine();
      // Each launch adds another handler; the Exists check lets repeated handlers run without
      // failing on a folder already deleted.
      AppDomain.CurrentDomain.DomainUnload += (s, e) => { Stop(); if (Directory.Exists(DataHome)) Directory.Delete(DataHome, true); };
    }

    public static void Stop() {
      if (server == null || server.HasExited) return;
      server.Kill();
      // Waits until the process is gone, so a following Start sees HasExited and launches a new
      // one.
      server.WaitForExit();
    }

    public static UserInfo NewUser(string nickname) {
      string id = ServerApi.Register(nickname, "secret");
      // Every new user is logged in as online with the same password.
      return ServerApi.Login(id, "secret", "online");
    }

    public static T Find<T>(Control parent, Func<T, bool> match = null) where T : Control {
      // Only direct children are searched, and the first match in Controls order wins.
      foreach (Control c in parent.Controls)
        if (c is T && (match == null || match((T)c))) return (T)c;
      return null;
    }
  }
}
