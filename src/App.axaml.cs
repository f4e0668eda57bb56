/*
 * Starts the Avalonia application. Initialize sets a WebView2 data folder before the XAML loads.
 * OnFrameworkInitializationCompleted then builds a dependency-injection container, resolves the
 * main view model and attaches it to a new MainWindow under whichever lifetime is active. It also
 * fills the static TopLevel and ColorDictionary, which stay null until that method reaches them.
 */
using System;
using Avalonia;
using Avalonia.Data.Core.Plugins;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using GarbeRen.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using GarbeRen.Views;
using GarbeRen.Services;
using Avalonia.Media;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Avalonia.Controls;
using GarbeRen.Helpers;
using System.IO;

namespace GarbeRen
{
    public class App : Application
    {
        public static TopLevel TopLevel { get; private set; }

        public static Dictionary<string, SolidColorBrush> ColorDictionary { get; private set; }

        /// <summary>
        /// Static and observable, so every view bound to it shares one list and sees additions and
        /// removals.
        /// </summary>
        public static ObservableCollection<string> PstFiles = new ObservableCollection<string>();

        public static bool IsDemo { get; set; }
        public static bool IsPersonalLicense { get; set; }

        public override void Initialize()
        {
            // Keep the WebView2 user-data folder in LocalAppData, set before
            // the XAML loads and before any WebView2 control initializes.
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NordeLix PST to Office 365 Migration Tool", "WebView2UserData");

            Directory.CreateDirectory(userDataFolder);
            // An existing WEBVIEW2_USER_DATA_FOLDER value is kept; the LocalAppData folder is only
            // a fallback.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")))
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", userDataFolder);

            AvaloniaXamlLoader.Load(this);
        }

        public override void RegisterServices()
        {
            base.RegisterServices();

        }
        
        public override async void OnFrameworkInitializationCompleted()
        {
            // Drops the first entry of the data-validator plugin list; RemoveAt(0) throws if that
            // list is empty.
            BindingPlugins.DataValidators.RemoveAt(0);
            Name = "NordeLix PST to Office 365 Migration Tool";

            // Set up dependency injection
            var services = new ServiceCollection();

            // Register Services & ViewModels
            services.AddTransient<MainWindowViewModel>();
            // Transient view models are built fresh on each resolution, while the two singletons
            // below are shared by all of them.
            services.AddTransient<MailViewModel>();
            services.AddTransient<CalendarViewModel>();
            services.AddTransient<ContactViewModel>();
            services.AddSingleton<IPSTDataService, PSTDataService>();
            services.AddSingleton<ISettingsService, SettingsService>();

            // Build the service provider
            var serviceProvider = services.BuildServiceProvider();

            // Get ViewModel instances
            var mainViewModel = serviceProvider.GetRequiredService<MainWindowViewModel>();

            // Initialize MainWindow with DataContext
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow { DataContext = mainViewModel };
                // Read through App.TopLevel by code that needs the window's top-level services.
                TopLevel = TopLevel.GetTopLevel(desktop.MainWindow);
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleView)
            {
                singleView.MainView = new MainWindow { DataContext = mainViewModel };
                TopLevel = TopLevel.GetTopLevel(singleView.MainView);
            }

            // The base call below waits for this await, so ColorDictionary can still be null while
            // the window first shows.
            ColorDictionary = await ColorHelper.GetSystemColorsAsync();

            base.OnFrameworkInitializationCompleted();
        }
        
    }
}
