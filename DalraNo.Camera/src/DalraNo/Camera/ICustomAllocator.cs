using System;

namespace DalraNo.Camera
{
    /// <summary>
    /// A video allocator that hands its Direct3D surfaces to a renderer.
    /// </summary>
    public interface ICustomAllocator : IDisposable
    {
        /// <summary>
        /// A new frame was drawn on the current surface.
        /// </summary>
        event EventHandler NewAllocatorFrame;

        /// <summary>
        /// Frames now come on another Direct3D 9 surface, whose pointer is passed.
        /// </summary>
        event EventHandler<IntPtr> NewAllocatorSurface;
    }
}
