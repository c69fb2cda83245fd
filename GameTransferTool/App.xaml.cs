/*
 * Sets up the application's dependency-injection host and its localized string handling. The
 * static host is built on first use of App, started in OnStartup and stopped then disposed in
 * OnExit; GetService resolves anything registered in it. LoadTranslations scans the assembly's
 * compiled resources for string dictionaries and indexes them by their LanguageCode entry, then
 * calls SetLanguage, which merges one of them into the application resources. GetTranslation reads
 * from the dictionary that SetLanguage made active, so it needs that step to have succeeded first.
 */
using GameTransferTool.Services;
using GameTransferTool.Services.Contracts;
using GameTransferTool.ViewModels;
using GameTransferTool.ViewModels.Pages;
using GameTransferTool.Views;
using GameTransferTool.Views.Pages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Threading;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;

namespace GameTransferTool
{
    public partial class App : Application
    {
        /// <summary>
        /// Built once when the App type is initialized; every registration below is a singleton, so
        /// all five tutorial pages share one TutorialViewModel instance.
        /// </summary>
        private static readonly IHost _host = Host
            .CreateDefaultBuilder()
            .ConfigureAppConfiguration(c => { c.SetBasePath(AppDomain.CurrentDomain.BaseDirectory); })
            .ConfigureServices((context, services) =>
            {
                // Services
                services.AddSingleton((_) => Current.Dispatcher);
                services.AddHostedService<ApplicationHostService>();
                services.AddSingleton<INavigationService, NavigationService>();
                services.AddSingleton<ISnackbarService, SnackbarService>();
                services.AddSingleton<IWindow, MainWindow>();

                // ViewModels
                services.AddSingleton<MainWindowViewModel>();
                services.AddSingleton<TutorialViewModel>();

                // Views
                services.AddSingleton<Tutorial1Page>();
                services.AddSingleton<Tutorial2Page>();
                services.AddSingleton<Tutorial3Page>();
                services.AddSingleton<Tutorial4Page>();
                services.AddSingleton<Tutorial5Page>();
            })
            .Build();

        /// <summary>
        /// Maps a language code such as "en" to its string dictionary; filled only by
        /// LoadTranslations.
        /// </summary>
        private static readonly Dictionary<string, ResourceDictionary> _Languages = new Dictionary<string, ResourceDictionary>();
        /// <summary>
        /// The active string dictionary; null until SetLanguage finds a match.
        /// </summary>
        private static ResourceDictionary? _Language = null;

        /// <summary>
        /// Throws InvalidOperationException if T was never registered in the host.
        /// </summary>
        public static T GetService<T>() where T : class => _host.Services.GetRequiredService<T>();

        ///<summary>
        /// Occurs when the application is loading.
        ///</summary>
        private void OnStartup(object sender, StartupEventArgs e) => _host.Start();

        private async void OnExit(object sender, ExitEventArgs e)
        {
            // Stops the hosted services before the host is disposed, so they get their shutdown
            // call first.
            await _host.StopAsync();
            _host.Dispose();
        }

        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox messageBox = new MessageBox
            {
                Title = "GameTransferTool - Error",
                Content = e.Exception.ToString(),
            };
            // Blocks the dispatcher thread until the dialog closes; Handled is left unset, so
            // WPF's normal unhandled-exception handling continues afterwards.
            messageBox.ShowDialogAsync(true).GetAwaiter().GetResult();
        }

        public static new App Current => (App)Application.Current;

        internal static void LoadTranslations()
        {
            // The "<assembly name>.g" resource is where the build stores the compiled XAML (BAML)
            // files.
            ResourceManager mgr = new ResourceManager(Application.ResourceAssembly.GetName().Name + ".g", Application.ResourceAssembly);
            try
            {
                // With tryParents set, a missing specific culture falls back to its parent and
                // then the neutral resources.
                ResourceSet? rs = mgr.GetResourceSet(CultureInfo.CurrentCulture, true, true);
                if (rs != null)
                {
                    foreach (System.Collections.DictionaryEntry item in rs)
                    {
                        if (item.Key is string key && key.StartsWith("resources/"))
                        {
                            // Turns a resource key into a loadable pack path, e.g.
                            // "resources/string.de.baml" becomes "/Resources/string.de.xaml".
                            string uri = key.Replace("resources/", "/Resources/").Replace(".baml", ".xaml");
                            // Only resource files whose name starts with "string." are treated as
                            // language dictionaries.
                            if (uri.Contains("/string."))
                            {
                                if (Application.LoadComponent(new Uri(uri, UriKind.Relative)) is ResourceDictionary dict)
                                {
                                    // Each language dictionary is expected to define LanguageCode,
                                    // which becomes its key in _Languages.
                                    string name = dict["LanguageCode"].ToString();
                                    if (!String.IsNullOrEmpty(name))
                                    {
                                        // Add throws ArgumentException if two dictionaries declare
                                        // the same code.
                                        _Languages.Add(name, dict);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // In finally so the resource set is released even when loading a dictionary
                // throws.
                mgr.ReleaseAllResources();
            }

            SetLanguage(GetLanguage());
        }
        /// <summary>
        /// Two-letter code of the UI culture, e.g. "de" for de-DE.
        /// </summary>
        public static string GetLanguage() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        public static void SetLanguage(string name)
        {
            // Requesting the language already active does nothing, so the same dictionary is not
            // merged twice.
            if (name == _Language?["LanguageCode"]?.ToString())
            {
                return;
            }
            // An unknown code falls back to "en"; if "en" is missing too, the current language
            // stays unchanged.
            if (!_Languages.TryGetValue(name, out ResourceDictionary? dict))
            {
                if (!_Languages.TryGetValue("en", out dict))
                {
                    return;
                }
            }
            _Language = dict;
            // The dictionary is appended, not swapped; WPF resolves keys from the last-added
            // merged dictionary first, so the newest language wins.
            Current.Dispatcher.Invoke(() =>
            {
                Current.Resources.MergedDictionaries.Add(dict);
            });
        }
        public static string GetTranslation(string key, params object[] args)
        {
            // Dereferences _Language, so a language must have been set before any lookup.
            if (_Language!.Contains(key))
            {
                // A literal backslash-n in the stored text becomes a real line break, e.g. "A\nB"
                // yields two lines.
                string? format = _Language[key]?.ToString()?.Replace(@"\n", "\n");
                if (format != null)
                {
                    // For example "{0} files" with 3 gives "3 files"; a placeholder index beyond
                    // args throws FormatException.
                    return String.Format(format, args);
                }
            }
            // A missing key returns a visible marker, e.g. "Title" yields "{{Title}}".
            return @"{{" + key + "}}";
        }
    }
}
