/*
 * Boots the Avalonia desktop app: once the framework is initialised it hooks process-wide
 * exception logging, registers every service, coordinator and view model as a singleton, and
 * builds one shared service provider. That provider is published through a static property, and
 * the wording mode is taken from saved settings before any view model is resolved. On a classic
 * desktop lifetime it then creates the main window, ties provider disposal to application exit,
 * and starts background legacy-unit detection and import.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using SelsaRa.App.Services;
using SelsaRa.App.Utils;
using SelsaRa.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading.Tasks;

namespace SelsaRa.App
{
    public class App : Application
    {
        /// <summary>
        /// Null until OnFrameworkInitializationCompleted assigns it; only this class can set it, so
        /// code outside constructor injection reads it as the shared resolver.
        /// </summary>
        public static IServiceProvider? Services { get; private set; }

        public override void Initialize() => AvaloniaXamlLoader.Load(this);

        public override void OnFrameworkInitializationCompleted()
        {
            // Only logs the error; it does not stop the process from terminating. If
            // ExceptionObject is not an Exception, the cast yields null and only the message is
            // logged.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => ErrorLog.Write("Unhandled exception", e.ExceptionObject as Exception);
            // Fires for faulted tasks whose exception was never awaited or read. SetObserved is
            // not called, so the runtime's default handling is unchanged.
            TaskScheduler.UnobservedTaskException += (_, e) => ErrorLog.Write("Unobserved task exception", e.Exception);

            // Each type is registered as a singleton, so the provider creates at most one
            // instance, on first request, and every consumer shares it.
            var services = new ServiceCollection();
            services.AddSingleton<IDeviceDetectionService, DeviceDetectionService>();
            services.AddSingleton<IDeviceWorkGate, DeviceWorkGate>();
            services.AddSingleton<ILegacyUnitDetectionService, LegacyUnitDetectionService>();
            services.AddSingleton<ILegacyImportService, LegacyImportService>();
            services.AddSingleton<LegacyImportCoordinator>();
            services.AddSingleton<IDeviceEjectService, DeviceEjectService>();
            services.AddSingleton<IFolderPickerService, FolderPickerService>();
            services.AddSingleton<IInputDialogService, InputDialogService>();
            services.AddSingleton<IAudioDecoderService, AudioDecoderService>();
            services.AddSingleton<IAudioConversionService, AudioConversionService>();
            services.AddSingleton<IWavNormalizationService, WavNormalizationService>();
            services.AddSingleton<IBackupService, BackupService>();
            services.AddSingleton<IRestoreService, RestoreService>();
            services.AddSingleton<ILoadoutService, LoadoutService>();
            services.AddSingleton<IPlaylistService, PlaylistService>();
            services.AddSingleton<ISolraNexAudioPlayer, SolraNexAudioPlayer>();
            services.AddSingleton<ISoundDurationService, SoundDurationService>();
            services.AddSingleton<INotificationSoundService, NotificationSoundService>();
            services.AddSingleton<ISoundPreviewService, SoundPreviewService>();
            services.AddSingleton<IAutoSortService, AutoSortService>();
            services.AddSingleton<AutoSortCoordinator>();
            services.AddSingleton<EraseUnitCoordinator>();
            services.AddSingleton<TidyNamesCoordinator>();
            services.AddSingleton<IRemoteFirmwareService, RemoteFirmwareService>();
            services.AddSingleton<RemoteUpdateCoordinator>();
            services.AddSingleton<IUnitFirmwareService, UnitFirmwareService>();
            services.AddSingleton<UnitFirmwareCoordinator>();
            services.AddSingleton<ISoundStoreApiService, SoundStoreApiService>();
            services.AddSingleton<ISoundStoreCredentialStore, SoundStoreCredentialStore>();
            services.AddSingleton<ISettingsService, SettingsService>();
            services.AddSingleton<IDiagnosticsService, DiagnosticsService>();
            services.AddSingleton<IUpdateCheckService, UpdateCheckService>();
            services.AddSingleton<ISoundChecksumCatalogService, SoundChecksumCatalogService>();
            services.AddSingleton<ISoundIntegrityService, SoundIntegrityService>();
            services.AddSingleton<LibraryViewModel>();
            services.AddSingleton<BackupViewModel>();
            services.AddSingleton<CategoriesViewModel>();
            services.AddSingleton<MenuBuilderViewModel>();
            services.AddSingleton<SolraNexEditorViewModel>();
            services.AddSingleton<SoundStoreViewModel>();
            services.AddSingleton<FoxDataViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<MainWindowViewModel>();
            var provider = services.BuildServiceProvider();
            // Assigned before anything is resolved below, so objects built from here on can
            // already read App.Services.
            Services = provider;
            // Resolving settings here creates the SettingsService singleton. Wording is set before
            // MainWindowViewModel is resolved.
            Wording.Initialize(provider.GetRequiredService<ISettingsService>().Current.UseLoadoutWording);

            // Other lifetimes get no window and no dispose hook, and the two Start calls below
            // never run.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = new MainWindow { DataContext = provider.GetRequiredService<MainWindowViewModel>() };
                // Disposing the provider also disposes the singletons it created that implement
                // IDisposable.
                desktop.Exit += (_, _) => (Services as IDisposable)?.Dispose();
                // Detection is started before the import coordinator, and both only after the main
                // window has been assigned.
                provider.GetRequiredService<ILegacyUnitDetectionService>().Start();
                provider.GetRequiredService<LegacyImportCoordinator>().Start();
            }

            base.OnFrameworkInitializationCompleted();
        }
    }
}
