/*
 * Hands a Direct3D 9 surface to a WPF D3DImage and marks it for redraw.
 */
using System.Windows.Interop;

namespace DalraNo.Camera
{
    public static class D3DImageUtils
    {
        public static void AddDirtyRectAll(D3DImage d3d)
        {
            // Marks the whole image, e.g. 640x480 gives the rect (0,0,640,480).
            d3d.AddDirtyRect(new System.Windows.Int32Rect(0, 0, d3d.PixelWidth, d3d.PixelHeight));
        }
        public static void SetBackBufferWithLock(D3DImage d3d, nint backBuffer)
        {
            try
            {
                d3d.Lock();
                d3d.SetBackBuffer(D3DResourceType.IDirect3DSurface9, backBuffer);
                AddDirtyRectAll(d3d);
            }
            finally
            {
                // Unlock errors are swallowed so they cannot hide an exception from the locked
                // calls.
                try { d3d.Unlock(); }
                catch
                {
                }
            }
        }
    }
}
