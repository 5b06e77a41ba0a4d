/*
 * Shows one DirectShow video input device as a D3DRenderer element inside a WPF panel. The
 * constructor takes the device at the given index of Cameras.List and wraps it in a
 * DirectShowCamera that draws into this view. Play starts capture on a worker thread, then on the
 * UI thread sizes the view and the panel to the native size, adds the view and raises Attached, or
 * raises Error if starting failed. Detach undoes this for the panel's first child.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Threading.Tasks;
using NLog;
using DirectShowLib;

namespace DalraNo.Camera
{
    public class CameraView : D3DRenderer
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public event EventHandler Attached;
        public event EventHandler Error;

        /// <summary>
        /// Stays null when the index is out of range, and Play then returns false.
        /// </summary>
        private DirectShowCamera camera;

        public CameraView(int index)
        {
            Logger.Trace($"CameraView({index})");
            if (index < 0)
            {
                Logger.Error($"Camera Index Out Of Range {index}");
                return;
            }

            DsDevice[] cameras = Cameras.List;
            // For example, index 2 with two devices gives 1 < 2, so no camera is created.
            if (cameras.Length - 1 < index)
            {
                Logger.Warn($"Camera Index Out Of Range; {nameof(index)}:{index}, cameras.Length:{cameras.Length}");
                return;
            }

            camera = new DirectShowCamera(cameras[index], this);

            // The other devices of the list are not used
            foreach (DsDevice device in cameras)
            {
                if (!ReferenceEquals(device, cameras[index]))
                {
                    device.Dispose();
                }
            }
        }

        public string DeviceName { get { return camera.DeviceName; } }
        public System.Drawing.Size NativeSize { get { return camera.NativeSize; } }

        public bool Play(Panel panel)
        {
            if(panel == null)
            {
                Logger.Error("Null Parameter panel");
                throw new ArgumentNullException(nameof(panel));
            }

            if(camera == null)
            {
                Logger.Error($"Null Camera");
                return false;
            }

            // Returns as soon as the start is scheduled, so true only means a camera exists; the
            // real outcome arrives through Attached or Error.
            Task.Run(() => camera.Play())
                .ContinueWith(playTask =>
                {
                    // The continuation runs off the UI thread, so resizing and adding the element
                    // go through the Dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        if (playTask.Result)
                        {
                            Width = camera.NativeSize.Width;
                            Height = camera.NativeSize.Height;
                            panel.Width = NativeSize.Width;
                            panel.Height = NativeSize.Height;
                            panel.Children.Add(this);
                            Attached?.Invoke(this, null);
                        }
                        else
                        {
                            Error?.Invoke(this, null);
                        }
                    });
                });

            return true;
        }

        public async Task<bool> Close()
        {
            return await camera.Close();
        }

        public static async void Detach(Panel panel)
        {
            CameraView camera = panel.Children.Count > 0 ? panel.Children[0] as CameraView : null;
            if (camera != null)
            {
                // Handlers are dropped first so a Play still finishing cannot raise Attached or
                // Error on a view being torn down.
                camera.Attached = null;
                camera.Error = null;
                await camera.Close();
                panel.Children.Clear();
            }
        }
    }
}
