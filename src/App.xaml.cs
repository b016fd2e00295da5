using System.Diagnostics;
using System.Windows;
using NorleTro.Services;

namespace NorleTro;

public partial class App : Application
{
    private const string InstanceName = "dorneVia_Launcher";
    private static Mutex? _instance;
    private static EventWaitHandle? _showSignal;

    /// <summary>Egy második indítás kérte, hogy a futó launcher előre jöjjön.</summary>
    public static event Action? ShowRequested;

    /// <summary>Valódi kilépés: az ablak bezárása ilyenkor nem rejti a tálcára.</summary>
    public static bool ForceExit { get; set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Csak egy példány fut: a második jelez az elsőnek, és kilép.
        _instance = new Mutex(true, InstanceName, out var first);
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + "_show");
        if (!first)
        {
            _showSignal.Set();
            ForceExit = true;
            Shutdown();
            return;
        }
        ThreadPool.RegisterWaitForSingleObject(_showSignal, (_, _) => ShowRequested?.Invoke(),
                                               null, Timeout.Infinite, executeOnlyOnce: false);

        // Frissítés: ha van újabb verzió, a telepítő indul, a launcher kilép.
        var update = await Updater.CheckAsync();
        if (update != null)
        {
            try
            {
                await Updater.InstallAsync(update, null);
                ForceExit = true;
                Shutdown();
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "dorneVia", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        var hwid = HardwareId.Get();
        ServerInfo? info = null;
        // Elérhetetlen szerver: az ablak offline állapotban, újrapróbálással nyílik.
        try { info = await new ApiClient().GetInfoAsync(); } catch { }
        new MainWindow(hwid, info).Show();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Windows kijelentkezéskor a tálcára rejtés nem akaszthatja meg a leállást.
        ForceExit = true;
        base.OnSessionEnding(e);
    }

    public static void Restart()
    {
        // Az új példány csak a felszabadított mutexszel indulhat el.
        _instance?.ReleaseMutex();
        _instance?.Dispose();
        _instance = null;
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true });
        ForceExit = true;
        Current.Shutdown();
    }
}
