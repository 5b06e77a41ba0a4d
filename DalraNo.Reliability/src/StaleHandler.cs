using NLog;
using System;
using DalraNo.Telemetry;
using System.Windows;
using System.Reflection;
using System.IO;

namespace DalraNo.Reliability
{
   public static class StaleHandler
   {
      private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
      /// <summary>
      /// Compared against CompileDate below. Raising or lowering this shifts when every installed
      /// build counts as stale.
      /// </summary>
      private const int StaleMonths = 1188;  // About 99 years

      /// <summary>
      /// Provides some ability to end trial based on build date - trial will never end,
      /// but version will become stale and stop working.  This is redundant, but
      /// also redundancy is good
      /// </summary>
      public static void Hook(Application app)
      {
         // The check runs once, when Hook is called, not periodically.
         if (CompileDate.AddMonths( StaleMonths ) < DateTime.Now)
         {
            try
            {
               Logger.Warn($"{AppInfo.Name} {AppInfo.Version} is out of date, please update.");

               try
               {
                  // The stale dialog reuses the crash dialog. Its timeout therefore also shuts the
                  // application down after 20 seconds.
                  var d = new CloseDialog(app)
                  {
                     Title = "Application Stale",
                     ExceptionMessage = $"{AppInfo.Name} {AppInfo.Version} is out of date, please update."
                  };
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
                  // Blocks until the dialog closes, which holds up whatever code called Hook.
                  var _ = d.ShowDialog();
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
         }

      }

      public static System.DateTime CompileDate
      {
         // The build date comes from the entry executable's last write time, so copying or
         // touching the file resets it.
         get { return File.GetLastWriteTime(Assembly.GetEntryAssembly().Location); }
      }


      /// <summary>
      /// Obtains the linker timestamp from an executable file.
      /// </summary>
      /// <param name="filePath">The file path of the executable.</param>
      /// <returns>The linker timestamp.</returns>
      /// <remarks>
      /// The TimeDateStamp is a member of the unmanaged Portable Executable (PE) file format 
      /// which represents the number of seconds since 1970 (Unix Epoch time) in an integer, at
      /// which the linker finished processing the file.
      /// </remarks>
      private static DateTime RetrieveLinkerTimestamp(string filePath)
      {
         byte[] b = new byte[2048];
         FileStream s = null;
         try
         {
            s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            // 2048 bytes are assumed to contain the PE header.
            s.Read(b, 0, 2048);
         }
         finally
         {
            s?.Close();
         }

         // Offset 60 holds the PE header offset. The 4-byte signature and the 2-byte machine and
         // section-count fields put TimeDateStamp 8 bytes further on.
         int i = BitConverter.ToInt32(b, BitConverter.ToInt32(b, 60) + 8);
         DateTime date = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(i);
         TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(date);

         // Only the whole hours of the offset are added, so a +5:30 zone adds 5 hours.
         return date.AddHours(offset.Hours);
      }
   }
}
