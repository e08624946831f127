using System;

namespace Talteno
{
  public static class Program
  {
    [STAThread]
    static void Main(string[] args)
    {
      // The Application must exist first: InitializeSystem reaches it through Application.Current.
      // MainWindow shows itself, or stays hidden for /silent, so Run takes no window.
      var app = new System.Windows.Application();
      new MainWindow(args);
      System.Threading.Tasks.Task.Run(() => EnsureStartupTask());
      app.Run();
    }

    /// <summary>
    /// Keeps the logon task that starts Talteno in silent mode. It runs on a pool thread, so any
    /// error ends it quietly.
    /// </summary>
    public static void EnsureStartupTask()
    {
      try
      {
        if (SecurityEngine.RunHidden("schtasks", "/query /tn Talteno") != 0)
        {
          string exe = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
          SecurityEngine.RunHidden("schtasks", $"/create /tn Talteno /tr \"\\\"{exe}\\\" /silent\" /sc onlogon /f");
        }
      }
      catch { }
    }
  }
}
