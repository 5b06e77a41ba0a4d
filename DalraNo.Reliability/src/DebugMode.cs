using NLog;
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;

namespace DalraNo.Reliability
{
   public static class DebugMode
   {
      /// <summary>
      /// Assigned inside the static constructor, before anything sets Debug, because the Debug
      /// setter logs through it.
      /// </summary>
      private static readonly Logger Logger;
      private static bool _debug;

      static DebugMode()
      {
         Logger = NLog.LogManager.GetCurrentClassLogger();

         if (DetectCommandLineDebug())
         {
            Logger.Trace("DetectCommandLineDebug");
            Debug = true;
         }

         // An attached debugger turns debug mode on even without the command-line switch.
         if (Debugger.IsAttached)
            Debug = true;
      }

      public static bool Debug
      {
         get { return _debug; }
         set
         {
            _debug = value;
            Logger.Debug($"Setting DebugMode to {_debug}");
         }
      }

      internal static bool DetectCommandLineDebug()
      {
         var args = Environment.GetCommandLineArgs();

         // An argument matches only if the whole of it is "debug" or "-debug", in any case.
         // "/debug" or "--debug" do not match.
         return args.Contains("debug", StringComparer.CurrentCultureIgnoreCase)
             || args.Contains("-debug"  , StringComparer.CurrentCultureIgnoreCase);
      }

      /// <summary>
      /// For use immediately after Startup, to allow setting a breakpoint without 
      /// requiring a Debug build
      /// 
      /// Pauses for a 50 seconds (or until debugger attaches)
      /// to allow attaching a debugger in cases of 
      /// failure early in process, such as statics, DI
      /// 
      /// To use, run with the "debug" argument
      /// Alternatively, you can use the DebugMode.Debug
      /// static too
      /// </summary>
      public static void PauseForDebuggerAttach()
      {
         if (DetectCommandLineDebug())
         {
            Logger.Trace("PauseForDebuggerAttach");
            // The loop runs 100 times with 500 ms sleeps, giving up to 50 seconds, and stops early
            // once a debugger attaches.
            for (var i = 100; i > 0; i--)
            {
               if (Debugger.IsAttached)
                  break;

               Thread.Sleep(500);
            }
         }
      }


   }
}
