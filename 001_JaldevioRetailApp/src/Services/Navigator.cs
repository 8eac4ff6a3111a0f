/*
 * Resolves a screen's view model from the container and makes it the main view's current screen.
 */
using Jaldevio.Retail.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Jaldevio.Retail.App.Services;

public sealed class Navigator(IServiceProvider services, MainViewModel main)
{
    public T Show<T>() where T : class
    {
        var screen = services.GetRequiredService<T>();
        main.Current = screen;
        return screen;
    }
}
