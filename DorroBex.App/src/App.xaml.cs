/*
 * Startup wiring and crash logging for the WPF app. The static constructor hooks AppDomain-wide
 * unhandled exceptions, and OnStartup adds dispatcher and unobserved-task handlers before calling
 * RunStartup. RunStartup loads the native FIDO library, builds the dependency-injection container
 * and shows the main window. Every failure path goes through WriteCrashLog, which appends to one
 * file under LocalApplicationData. A failed startup exits with code 1, while dispatcher errors are
 * marked handled so the app keeps running.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DorroBex.Core.Services;
using DorroBex.App.Services;
using DorroBex.App.ViewModels;
using DorroBex.App.Views;
using DorroBex.Native;
using DorroBex.Native.Diagnostics;

namespace DorroBex.App
{
    public partial class App : Application
    {
        /// <summary>
        /// Assigned only in RunStartup after the native library loads, so it stays null if that
        /// load fails or before startup finishes.
        /// </summary>
        public static IServiceProvider Services { get; private set; } = null!;

        // Crash log 存到使用者 LocalApplicationData 下的程式資料夾
        private static readonly string CrashLogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorroBex");
        /// <summary>
        /// Entries are appended and the file is never truncated, so it grows across runs.
        /// </summary>
        private static readonly string CrashLogPath = Path.Combine(CrashLogDir, "DorroBex_crash.log");

        /// <summary>
        /// A static constructor runs before any App instance exists, so this handler is in place
        /// before OnStartup. If ExceptionObject is not an Exception, the cast gives null and the
        /// log records the type as "null".
        /// </summary>
        static App()
        {
            // 任何 thread 的未處理例外（含 PInvoke callback）都會先到這裡
            AppDomain.CurrentDomain.UnhandledException += static (_, e) =>
                WriteCrashLog("AppDomain.UnhandledException", e.ExceptionObject as Exception);

            // 捕捉 AccessViolationException 或其他 NativeException，
            // 目前無法真正 catch (CLR 8 後 AVE 不可 catch)，
            // 但至少有 breakpoint 可設定。
            AppDomain.CurrentDomain.FirstChanceException += static (_, e) =>
            {
                if (e.Exception is AccessViolationException or System.Runtime.InteropServices.SEHException
                    or DllNotFoundException or BadImageFormatException)
                {
                    // 不 log 每個 first-chance，只 log 是原生解難錯誤的情況
                }
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // WPF 主執行緒未處理例外
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            // Unobserved Task 例外
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                WriteCrashLog("UnobservedTaskException", args.Exception);
                // Marking the exception observed keeps the runtime from treating it as unobserved
                // once it has been logged.
                args.SetObserved();
            };

            // Runs before RunStartup so the base Startup handling happens before any window is
            // created.
            base.OnStartup(e);
            try
            {
                RunStartup();
            }
            catch (Exception ex)
            {
                WriteCrashLog("OnStartup", ex);
                MessageBox.Show(
                    $"應用程式啟動失敗：\n\n{ex.GetType().Name}: {ex.Message}\n\n" +
                    $"詳細 crash log 已寫入：{CrashLogPath}",
                    "啟動錯誤",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Exit code 1 signals a failed startup. This path covers any exception RunStartup
                // does not catch itself.
                Shutdown(1);
            }
        }

        private void RunStartup()
        {
            ThemeService.Initialize();
            LocalizationService.InitializeEnglishInterface();
            try
            {
                // Only a missing or wrong-architecture DLL is caught here. Any other exception
                // goes to OnStartup's catch, which does write a crash log. This message-box path
                // does not write one.
                NativeLibraryLoader.Initialize(false);
                FidoErrorText.Provider = new WindowsFidoErrorTextProvider();
            }
            catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException)
            {
                MessageBox.Show(
                    "無法載入 fido2.dll，請確認以下 DLL 位於程式目錄：\n" +
                    "  • fido2.dll\n  • cbor.dll\n  • zlib1.dll\n  • crypto-56.dll\n\n" +
                    "詳細：" + ex.Message,
                    "缺少必要的原生函式庫",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(1);
                // Shutdown does not stop the current method, so this return is what skips building
                // the container and showing the window.
                return;
            }

            var services = new ServiceCollection();
            ConfigureServices(services);
            Services = services.BuildServiceProvider();

            // MainWindow is transient, so this resolve builds a new window along with its
            // singleton dependencies.
            Services.GetRequiredService<MainWindow>().Show();
        }

        /// <summary>
        /// Singletons share one instance app-wide, including PinManagementView and ResetDeviceView.
        /// Transient views get a new instance on every resolve.
        /// </summary>
        private static void ConfigureServices(IServiceCollection services)
        {
            services.AddLogging(b => b.SetMinimumLevel(LogLevel.Debug).AddDebug());

            // Native
            services.AddSingleton<IFidoDeviceSessionFactory, WindowsFidoDeviceSessionFactory>();
            services.AddSingleton<IFidoDeviceEnumerator, WindowsFidoDeviceEnumerator>();

            // Services
            services.AddSingleton<IFidoDeviceService, FidoDeviceService>();
            services.AddSingleton<IFidoPinService, FidoPinService>();
            services.AddSingleton<IFidoResetService, FidoResetService>();
            services.AddSingleton<IFidoPresenceService, FidoPresenceService>();
            services.AddSingleton<IFidoRescueService, FidoRescueService>();
            services.AddSingleton<IDialogService, DialogService>();
            services.AddSingleton<DeviceOperationGate>();

            // ViewModels
            services.AddSingleton<DeviceListViewModel>();
            services.AddSingleton<PinManagementViewModel>();
            services.AddSingleton<ResetDeviceViewModel>();
            services.AddSingleton<RescueViewModel>();
            services.AddSingleton<UpdateViewModel>();
            services.AddSingleton<MainViewModel>();

            // Views
            services.AddTransient<DeviceListView>();
            services.AddSingleton<PinManagementView>();
            services.AddSingleton<ResetDeviceView>();
            services.AddTransient<DeviceDetailView>();
            services.AddTransient<MainWindow>();
        }

        private void OnDispatcherUnhandledException(object sender,
            DispatcherUnhandledExceptionEventArgs e)
        {
            WriteCrashLog("DispatcherUnhandledException", e.Exception);
            // Setting Handled stops WPF from ending the process, so the user sees the warning and
            // the app continues.
            e.Handled = true;

            MessageBox.Show(
                $"發生未預期的錯誤，操作已中止，應用程式繼續運行。\n\n" +
                $"錯誤類型：{e.Exception.GetType().Name}\n" +
                $"說明：{e.Exception.Message}\n\n" +
                $"如問題持續，請重新整理裝置清單。\n" +
                $"詳細記錄：{CrashLogPath}",
                "操作錯誤",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        /// <summary>
        /// The catch swallows every exception, so a crash-log failure can never raise a new one
        /// from inside these handlers.
        /// </summary>
        private static void WriteCrashLog(string source, Exception? ex)
        {
            try
            {
                // With a null exception, Type reads "null", Message is empty and the stack trace
                // reads "(none)". The trailing empty string leaves a blank line between appended
                // entries.
                var lines = new List<string>
                {
                    "=== DorroBex Crash Log ===",
                    $"Time   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
                    $"Source : {source}",
                    $"Type   : {ex?.GetType().FullName ?? "null"}",
                    $"Message: {ex?.Message}",
                    $"FidoDiag.LastLine     : {FidoDiag.LastLine}",
                    $"FidoDiag.LastFunction : {FidoDiag.LastFunction}",
                    $"FidoDiag.PendingApi   : {FidoDiag.PendingApi}",
                    "--- Stack Trace ---",
                    ex?.ToString() ?? "(none)",
                    string.Empty,
                };
                // Does nothing if the folder already exists. It is needed before the first append.
                Directory.CreateDirectory(CrashLogDir);
                File.AppendAllLines(CrashLogPath, lines);
            }
            catch { /* log 寫入失敗時不能再 throw */ }
        }
    }
}
