using System.Windows;
using System.Windows.Controls;
using DraleTro.Launcher.Wheel;
using DraleTro.Launcher.Wheel.Bindings;

namespace DraleTro.Launcher;

/// <summary>
/// The launcher: one window holding the wheel and pedal setup screen. With
/// "--selftest &lt;folder&gt;" the screen runs its self-test into that folder and closes.
/// </summary>
public partial class App : Application
{
    private async void App_Startup(object sender, StartupEventArgs e)
    {
        var view = new WheelSetupView();
        var window = new Window { Title = "DraleTro wheel and pedals", Width = 1100, Height = 780, Content = view };
        window.SetResourceReference(Control.BackgroundProperty, "WindowBrush");
        window.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        view.DoneRequested += (_, _) => window.Close();
        window.Closed += (_, _) => view.Shutdown();
        window.Show();

        var at = Array.IndexOf(e.Args, "--selftest");
        var selfTestDirectory = at >= 0 && at + 1 < e.Args.Length ? e.Args[at + 1] : null;
        var logDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleTro");
        await view.OpenAsync(GameConfig.Find().FirstOrDefault(), logDirectory, selfTestDirectory);
    }
}
