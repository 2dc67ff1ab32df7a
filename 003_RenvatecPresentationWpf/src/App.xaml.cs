/*
 * Starts the application. Language, viewport and dispatcher exception handling are set up first,
 * then a telemetry session is opened and the main window is shown. A startup failure or an
 * unhandled UI exception records a telemetry event, writes the full exception to a log under local
 * app data, shows a message box and exits with code 1. Shutdown preparation is created once and
 * shared by every caller: it closes the main window session, then ends and disposes telemetry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Renvatec.Application;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// 应用程序入口。
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Starts as the null service so the Track call in the startup catch block still works when
    /// CreateDefault itself throws.
    /// </summary>
    private ITelemetryService _telemetry = NullTelemetryService.Instance;
    /// <summary>
    /// Holds the first shutdown request's task so later callers await the same work instead of
    /// shutting down twice.
    /// </summary>
    private Task? _shutdownTask;

    /// <summary>
    /// 创建 GUI、遥测与异常处理基础设施，然后显示主窗口。
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppLanguageManager.Initialize();
        WindowViewport.Install();
        // Hooked before the try so exceptions raised on the dispatcher after startup also end in a
        // report and shutdown.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        try
        {
            _telemetry = TelemetryRuntime.CreateDefault();
            await _telemetry.StartSessionAsync();
            MainWindow = new MainWindow(_telemetry);
            AppLanguageManager.Localize(MainWindow);
            MainWindow.Show();
        }
        catch (Exception exception)
        {
            _telemetry.Track("application.startup_failed", ExceptionProperties(exception, "startup"));
            ReportStartupFailure(exception);
            // Cleanup failures are only traced, and Shutdown(1) runs regardless, so the process
            // still exits with the failure code.
            try { await PrepareShutdownAsync("startup_failure"); }
            catch (Exception cleanupException) { Trace.TraceError(cleanupException.ToString()); }
            finally { Shutdown(1); }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
    }

    /// <summary>
    /// Only the first caller's reason reaches EndSessionAsync; reasons passed by later calls are
    /// ignored.
    /// </summary>
    internal Task PrepareShutdownAsync(string reason) =>
        _shutdownTask ?? (_shutdownTask = PrepareShutdownCoreAsync(reason));

    private async Task PrepareShutdownCoreAsync(string reason)
    {
        try
        {
            // If startup failed before the main window was assigned, this check fails and only
            // telemetry is closed.
            if (MainWindow is MainWindow mainWindow)
                // 在释放前等待当前窗口会话完整关闭。
                await mainWindow.ShutdownAsync();
        }
        finally
        {
            // The nested finally disposes telemetry even when ending the session throws, and both
            // run even if the window shutdown failed.
            try { await _telemetry.EndSessionAsync(reason); }
            finally { await _telemetry.DisposeAsync(); }
        }
    }

    /// <summary>
    /// 报告意外的界面异常，然后关闭程序。
    /// </summary>
    private async void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _telemetry.Track("application.unhandled_exception", ExceptionProperties(e.Exception, "runtime"));
        ReportUnhandledFailure(e.Exception);
        // Marking the exception handled keeps WPF from ending the process, so the async shutdown
        // can finish before Shutdown(1).
        e.Handled = true;
        try { await PrepareShutdownAsync("unhandled_exception"); }
        catch (Exception shutdownException) { Trace.TraceError(shutdownException.ToString()); }
        finally { Shutdown(1); }
    }

    private static void ReportUnhandledFailure(Exception exception)
    {
        var baseException = exception.GetBaseException();
        var message = AppLanguageManager.T($"程序运行失败：{baseException.Message}");
        try
        {
            // Each failure overwrites the previous runtime-error.log, while startup failures go to
            // a separate file.
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModbusMasterStudio");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "runtime-error.log"), exception.ToString());
        }
        catch { /* 错误报告本身不应覆盖原始错误。*/ }
        MessageBox.Show(message, "Modbus Studio", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private static void ReportStartupFailure(Exception exception)
    {
        var baseException = exception.GetBaseException();
        var message = AppLanguageManager.T($"程序启动失败：{baseException.Message}");
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModbusMasterStudio");
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "startup-error.log"), exception.ToString());
        }
        catch { /* 错误报告本身不应覆盖原始错误。*/ }
        MessageBox.Show(message, "Modbus Studio", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private static IReadOnlyDictionary<string, object?> ExceptionProperties(Exception exception, string phase)
    {
        var exceptionInfo = exception.GetBaseException();
        // Hashes only the type name and stack trace, so the same failure groups together without
        // sending the message. SHA-256 gives 32 bytes, or 64 hex characters, and the first 16
        // characters are kept.
        var stackText = exceptionInfo.GetType().FullName + "|" + exceptionInfo.StackTrace;
        var stackBytes = SHA256.HashData(Encoding.UTF8.GetBytes(stackText));
        var fingerprint = Convert.ToHexString(stackBytes)[..16];
        return new Dictionary<string, object?>
        {
            ["exceptionType"] = exceptionInfo.GetType().Name,
            ["stackFingerprint"] = fingerprint,
            ["phase"] = phase,
        };
    }
}
