using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal static class Master {
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);

    [STAThread]
    private static void Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--apply-update")
        {
            Application.EnableVisualStyles();
            ClientUpdater.Apply();
            return;
        }
        bool created;
        using (var appMutex = new Mutex(true, "Local\\DesignAssistantDesktop", out created))
        {
            if (!created)
            {
                try
                {
                    using (var wake = EventWaitHandle.OpenExisting("Local\\DesignAssistantRestore"))
                    {
                        wake.Set();
                    }
                }
                catch (WaitHandleCannotBeOpenedException) { }
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (var wake = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\DesignAssistantRestore"))
            {
                var main = new AssistantWindow("https://assistant-home.example/", null);
                using (var timer = new System.Windows.Forms.Timer())
                {
                    timer.Interval = 300;
                    timer.Tick += delegate
                    {
                        if (wake.WaitOne(0))
                            main.RestoreFromTray();
                    };
                    timer.Start();
                    Application.Run(main);
                }
            }
        }
    }
}
