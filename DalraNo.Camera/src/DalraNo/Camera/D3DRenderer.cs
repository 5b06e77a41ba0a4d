using System;
using System.Windows.Controls;
using System.Windows.Interop;

namespace DalraNo.Camera
{
    /// <summary>
    /// Shows the Direct3D 9 surface the video allocator draws into, through a D3DImage.
    /// </summary>
    public class D3DRenderer : Image
    {
        private readonly D3DImage _d3dImage = new D3DImage();

        public D3DRenderer()
        {
            Source = _d3dImage;
        }

        /// <summary>
        /// Takes the allocator's surface as the image's back buffer; called on the video thread.
        /// </summary>
        public void SetBackBuffer(IntPtr surface)
        {
            Dispatcher.Invoke(() => D3DImageUtils.SetBackBufferWithLock(_d3dImage, surface));
        }

        /// <summary>
        /// Marks a new frame on the surface, so WPF copies it before the allocator reuses it.
        /// </summary>
        public void InvalidateVideoImage(object sender, EventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                if (!_d3dImage.IsFrontBufferAvailable || _d3dImage.PixelWidth == 0)
                    return;
                _d3dImage.Lock();
                try
                {
                    D3DImageUtils.AddDirtyRectAll(_d3dImage);
                }
                finally
                {
                    _d3dImage.Unlock();
                }
            });
        }
    }
}
