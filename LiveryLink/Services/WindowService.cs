/*
 * Opens the About and Settings windows from a dependency-injection container, which is either
 * passed in or built from a service collection. Each call resolves the window and its view model,
 * sets the DataContext, and then focuses the window if it is visible or shows it if not.
 */
using LiveryLink.About;
using LiveryLink.UserSettings;
using Microsoft.Extensions.DependencyInjection;

namespace LiveryLink.Services;

public sealed class WindowService
{
    public WindowService(ServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }
    public WindowService(IServiceCollection services)
    {
        ServiceProvider = services.BuildServiceProvider();
    }
    private ServiceProvider ServiceProvider { get; }

    public void ShowAboutWindow()
    {
        AboutWindow window = ServiceProvider.GetRequiredService<AboutWindow>();
        window.DataContext = ServiceProvider.GetRequiredService<AboutViewModel>();
        if (window.IsVisible)
        {
            window.Focus();
        }
        else
        {
            window.Show();
        }
    }

    public void ShowSettingsWindow()
    {
        SettingsWindow window = ServiceProvider.GetRequiredService<SettingsWindow>();
        // The settings view is resolved separately and placed into the window's Content on every
        // call, after its DataContext is set.
        SettingsView control = ServiceProvider.GetRequiredService<SettingsView>();
            
        control.DataContext = ServiceProvider.GetRequiredService<SettingsViewModel>();
        window.Content = control;
            
        if (window.IsVisible)
        {
            window.Focus();
        }
        else
        {
            window.Show();
        }
    }
}
