using NLog;
using System;
using DalraNo.Telemetry;
using System.Windows;
using System.Threading;
using System.Windows.Threading;

namespace DalraNo.Reliability
{
    public static class CrashHandler
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The file name and folder both come from AppInfo.Name, giving
        /// &lt;CommonApplicationData&gt;\&lt;Name&gt;\&lt;Name&gt;.CrashLog.
        /// </summary>
        private static readonly string CrashFileName = AppInfo.Name + ".CrashLog";

        /// <summary>
        /// CommonApplicationData is shared by all users, so every user's crashes land in this one
        /// file.
        /// </summary>
        private static string CrashLogFilePath
           => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                     AppInfo.Name,
                                     CrashFileName );

        /// <summary>
        /// Appends a header line with the time, name, version and user, then the full exception
        /// text. Any failure only produces a warning, so a crash report can never throw.
        /// </summary>
        private static void WriteCrashLog(Exception ex)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CrashLogFilePath));
                System.IO.File.AppendAllText(CrashLogFilePath, $"\n\n{DateTime.Now} {AppInfo.Name} {AppInfo.Version} {AppInfo.UserId}\n");
                System.IO.File.AppendAllText(CrashLogFilePath, ex.ToString());
            }
            catch (Exception e)
            {
                try
                {
                    Logger.Warn(e);
                }
                catch
                {
                    // In the event there is a problem in this logging event (i.e. might well occur during restart as might well occur with appdata
                    // mid sync)
                    // we attempt to avoid a crash on exit during a crash.
                }
            }
        }

        public static void Hook(Application app)
        {
            // Handles exceptions raised on the WPF dispatcher thread. These can be marked handled,
            // which keeps the process from being torn down by the runtime.
            app.DispatcherUnhandledException += (h, e) =>
            {
                try
                {
                    // Logs and flushes first, so the error is recorded even if the dialog below
                    // fails or hangs.
                    Logger.Fatal(e.Exception);
                    LogManager.Flush(TimeSpan.FromSeconds(5));
                }

                catch
                {
                    // Avoid exception on failed attempt to log
                }
                try
                {
                    var exception = e.Exception;
                    if (exception.InnerException != null)
                    {
                        // WPF can get in the way and hide the real exception, we want the "user relevant" upstream exception
                        exception = exception.InnerException;
                    }

                    WriteCrashLog(exception);

                    // https://stackoverflow.com/questions/27476171/can-you-catch-out-of-memory-exception-in-c-sharp
                    if (e.Exception is OutOfMemoryException)
                    {
                        // Attempt to restart after OutOfMemoryException - no other catch.
                        app?.Shutdown();
                        e.Handled = true;
                        return;
                    }

                    try
                    {
                        // ShowDialog blocks until the dialog's timer or button closes it. That
                        // path also shuts the application down.
                        var d = new CloseDialog(app) { ExceptionMessage = exception.Message };
                        try
                        {
                            d.Owner = app.MainWindow;
                        }

                        catch (InvalidOperationException)
                        {
                            // if not yet created, just means, for this 'unowned', nothing tied to us.
                        }
                        catch
                        {
                            // In the event there is a problem in this logging event (i.e. might well occur during restart as might well occur with appdata
                            // mid sync)
                            // we attempt to avoid a crash on exit during a crash.
                        }
                        _ = d.ShowDialog();
                        // Marked handled only after the dialog returns. If showing the dialog
                        // throws, the exception stays unhandled.
                        e.Handled = true;
                    }
                    catch (Exception ee)
                    {
                        try
                        {
                            Logger.Warn(ee);
                        }
                        catch
                        {
                            // Avoid throw during handling of first exception
                        }
                    }
                    LogManager.Flush(TimeSpan.FromSeconds(5));
                }
                catch
                {
                    // We are in an unknown state and cannot guarantee closing will not throw or cause other complications.  We 
                    // simply try to handle and discard any remaining exceptions possible and force our way out.
                }
            };

            // Handle any exceptions on backgound/unowned threads
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                try
                {
                    Logger.Fatal(e.ExceptionObject);
                    LogManager.Flush(TimeSpan.FromSeconds(5));
                }

                catch
                {
                    // Avoid exception on failed attempt to log
                }

                try
                {
                    // ExceptionObject is typed object, so this cast throws for a non-Exception
                    // object. The outer catch swallows that.
                    var exception = (Exception)e.ExceptionObject;
                    WriteCrashLog(exception);

                    if (exception is OutOfMemoryException)
                    {
                        // Attempt to restart after OutOfMemoryException - no other catch.
                        app?.Shutdown();
                        return;
                    }

                    // WPF windows need an STA thread, and the faulting thread may be neither STA
                    // nor a dispatcher thread, so the dialog gets a thread of its own.
                    var t = new Thread(message =>
                    {
                        try
                        {
                            // The message comes in through Thread.Start, so only a string is
                            // passed across threads, not the exception object.
                            var d = new CloseDialog(app) { ExceptionMessage = message as string };
                            try
                            {
                                d.Owner = app.MainWindow;
                            }

                            catch (InvalidOperationException)
                            {
                                // if not yet created, just means, for this 'unowned', nothing tied to us.
                            }
                            catch
                            {
                                // In the event there is a problem in this logging event (i.e. might well occur during restart as might well occur with appdata
                                // mid sync)
                                // we attempt to avoid a crash on exit during a crash.
                            }
                            _ = d.ShowDialog();
                        }
                        catch (Exception ee)
                        {
                            try
                            {
                                Logger.Warn(ee);
                            }
                            catch
                            {
                                // Avoid throw during handling of first exception
                            }
                        }
                    })
                    {
                        // A foreground thread, so the dialog is not cut off when other threads
                        // end.
                        IsBackground = false
                    };
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start(exception.Message);
                    // Join blocks this handler until the dialog closes. That keeps the process
                    // alive while the user reads the message.
                    t.Join();
                    LogManager.Flush(TimeSpan.FromSeconds(5));

                }
                catch
                {
                    // We are in an unknown state and cannot guarantee closing will not throw or cause other complications.  We 
                    // simply try to handle and discard any remaining exceptions possible and force our way out.
                }

            };


        }

    }
}
