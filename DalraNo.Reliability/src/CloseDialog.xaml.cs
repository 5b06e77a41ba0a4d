using NLog;
using System;
using System.Windows;
using System.Diagnostics;
using System.Windows.Threading;

namespace DalraNo.Reliability
{
   /// <summary>
   /// Interaction logic for CloseDialog.xaml
   /// </summary>
   public partial class CloseDialog : Window
   {
      /// <summary>
      /// Instance logger; the ExceptionMessage dialog text is set separately by callers.
      /// </summary>
      private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

      private readonly DispatcherTimer _closeTimer;
      private readonly DispatcherTimer _tickUpdate;
      private readonly DateTime _closeTime;
      private readonly Application _app;

      public CloseDialog(Application app )
      {
         _app = app;
         InitializeComponent();
         Logger.Debug("CloseDialog Activated");

         // The dialog closes itself after 20 seconds, whether or not the user presses the button.
         _closeTimer = new DispatcherTimer( TimeSpan.FromSeconds(20), DispatcherPriority.Normal, new EventHandler(Close), Dispatcher);
         _closeTimer.Start();

         // The one-second timer only refreshes the countdown text. The close timer above does the
         // closing.
         _tickUpdate = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Normal, new EventHandler(Tick), Dispatcher);

         // The deadline is measured from construction, so the countdown covers the same 20 seconds
         // as the close timer.
         _closeTime = DateTime.Now.Add(_closeTimer.Interval);
         _tickUpdate.Start();
      }

      /// <summary>
      /// Sets the bold heading inside the dialog, not the window caption.
      /// </summary>
      public string Title
      {
         set
         {
            if (TitleText.Text != value)
               TitleText.Text = value;
         }
      }

      public string ExceptionMessage
      {
         set
         {
            MessageText.Text = value;
         }
      }


      /// <summary>
      /// Closes the dialog first so ShowDialog returns to its caller, then asks the application to
      /// shut down.
      /// </summary>
      private void Close(object  source, EventArgs ea)
      {
          Close();

          // Extra shutdown, so the application does not stay running after a failure.
          try
          {
              _app?.Shutdown();
          }

          catch (InvalidOperationException)
          {
              // Shutdown throws when it is called in a context that would interfere with a clean exit.  That is unlikely
              // in a handler for an unhandled exception, but it is possible, so the exception is discarded.
          }
      }

      private void Tick(object source, EventArgs ea)
      {
         // Convert.ToInt32 rounds to the nearest whole number, so 19.6 seconds left shows as
         // "Closing in 20".
         ActionButtonText.Text = "Closing in " + Convert.ToInt32(_closeTime.Subtract(DateTime.Now).TotalSeconds).ToString();
      }

      private void Button_Click(object sender, RoutedEventArgs e)
      {
         // Passes null arguments because the timer handler ignores both of them.
         Close(null, null);
      }
   }
}
