using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

[assembly: BootstrapperApplication(typeof(BootstapperUX.BrimeTo))]

namespace BootstapperUX
{
    /// <summary>
    /// The bootstrapper application that Burn creates. Run shows the installer window on the
    /// UI thread that Burn starts, and quits the engine when the window closes.
    /// </summary>
    public class BrimeTo : BootstrapperApplication
    {
        public static Dispatcher BootstrapperDispatcher { get; set; }

        protected override void Run()
        {
            BootstrapperDispatcher = Dispatcher.CurrentDispatcher;
            var Window = new MainWindow();
            Window.DataContext = new ViewModel(this);
            Window.Closed += (sender, e) => BootstrapperDispatcher.InvokeShutdown();
            Window.Show();
            Dispatcher.Run();
            Engine.Quit(0);
        }
    }
}
