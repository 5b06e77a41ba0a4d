/*
 * Implements IGazeDevice for the case of no tracker: it reports NotAvailable and NoEyes, has null
 * Information, Connect returns false and Calibrate completes with false. Its two events are
 * declared but not raised in this class.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace DalraNo.GazeInput
{
    public sealed class NoGazeDevice : IGazeDevice
    {
        public event EventHandler<GazeEventArgs> GazePoint;
        public event EventHandler<MessageEventArgs> GazeError;
        public string Information
        {
            get { return null; }
        }

        public EyeDetectionStatus EyeDetectionStatus
        {
            get { return EyeDetectionStatus.NoEyes; }
        }

        public DeviceStatus DeviceStatus
        {
            get { return DeviceStatus.NotAvailable; }
        }

        public Task<bool> Calibrate(Window parentWindow)
        {
            // Nothing to calibrate.
            return Task.FromResult(false);
        }

        public bool Connect()
        {
            return false;
        }

        public void Dispose()
        {
            // Holds no resources; Dispose only suppresses finalization.
            GC.SuppressFinalize(this);
        }
    }
}
