/*
 * Declares managed mirrors of Direct3D 9 types: the device type values and the structures for
 * device creation parameters, display modes and device capabilities. C# structs use sequential
 * layout by default, so the field order and sizes here must match the native definitions for
 * marshalling to fill them correctly.
 */
using System;

namespace DalraNo.Camera
{
    [Flags]
    public enum D3DDEVTYPE
    {
        D3DDEVTYPE_HAL = 1,
        D3DDEVTYPE_REF = 2,
        D3DDEVTYPE_SW = 3,
        D3DDEVTYPE_NULLREF = 4,
    }

    public readonly struct D3DDEVICE_CREATION_PARAMETERS
    {
        /// <summary>
        /// Private and readonly, so these values can only be filled by marshalling and cannot be
        /// read outside the struct.
        /// </summary>
        readonly uint AdapterOrdinal;
        readonly D3DDEVTYPE DeviceType;
        /// <summary>
        /// nint keeps the window handle pointer-sized in both 32-bit and 64-bit processes.
        /// </summary>
        readonly nint hFocusWindow;

        // D3DCREATE
        readonly int BehaviorFlags;
    }

    public struct D3DDISPLAYMODE
    {
        public uint Width;
        public uint Height;
        public uint RefreshRate;
        public D3DFORMAT Format;
    }

    public struct D3DDISPLAYMODEEX
    {
        /// <summary>
        /// In the native extended display mode calls, the caller sets Size to the byte size of this
        /// structure before the call.
        /// </summary>
        public uint Size;
        public uint Width;
        public uint Height;
        public uint RefreshRate;
        public D3DFORMAT Format;
        /// <summary>
        /// Besides Size at the front, this is the one field D3DDISPLAYMODE lacks.
        /// </summary>
        public D3DSCANLINEORDERING ScanLineOrdering;
    }

    /// <summary>
    /// Holds the capability bitmasks and limits of a device; the private readonly float fields
    /// still take up their slots, so every later field keeps its native offset.
    /// </summary>
    public struct D3DCAPS9
    {
        public D3DDEVTYPE DeviceType;

        public uint AdapterOrdinal;

        public int Caps;

        public int Caps2;

        public int Caps3;

        public int PresentationIntervals;

        public int CursorCaps;

        public int DevCaps;

        public int PrimitiveMiscCaps;

        public int RasterCaps;

        public int ZCmpCaps;

        public int SrcBlendCaps;

        public int DestBlendCaps;

        public int AlphaCmpCaps;

        public int ShadeCaps;

        public int TextureCaps;

        public int TextureFilterCaps;

        public int CubeTextureFilterCaps;

        public int VolumeTextureFilterCaps;

        public int TextureAddressCaps;

        public int VolumeTextureAddressCaps;

        public int LineCaps;

        public int MaxTextureWidth;

        public int MaxTextureHeight;

        public int MaxVolumeExtent;

        public int MaxTextureRepeat;

        public int MaxTextureAspectRatio;

        public int MaxAnisotropy;

        /// <summary>
        /// Must stay even though it is private, since removing it would shift StencilCaps and every
        /// field after it.
        /// </summary>
        readonly float MaxVertexW;

        readonly float GuardBandLeft;

        readonly float GuardBandTop;

        readonly float GuardBandRight;

        readonly float GuardBandBottom;

        readonly float ExtentsAdjust;

        public int StencilCaps;

        public int FVFCaps;

        public int TextureOpCaps;

        public int MaxTextureBlendStages;

        public int MaxSimultaneousTextures;

        public int VertexProcessingCaps;

        public int MaxActiveLights;

        public int MaxUserClipPlanes;

        public int MaxVertexBlendMatrices;

        public int MaxVertexBlendMatrixIndex;

        readonly float MaxPointSize;

        public int MaxPrimitiveCount;

        public int MaxVertexIndex;

        public int MaxStreams;

        public int MaxStreamStride;

        public int VertexShaderVersion;

        public int MaxVertexShaderConst;

        public int PixelShaderVersion;

        readonly float PixelShader1xMaxValue;

        public int DevCaps2;

        readonly float MaxNpatchTessellationLevel;

        /// <summary>
        /// Must stay in place to keep the offsets of the adapter group fields that follow.
        /// </summary>
        public int Reserved5;

        public uint MasterAdapterOrdinal;

        public uint AdapterOrdinalInGroup;

        public uint NumberOfAdaptersInGroup;

        public int DeclTypes;

        public int NumSimultaneousRTs;

        public int StretchRectFilterCaps;

        /// <summary>
        /// Nested structures are laid out inline, so their sizes also set the offsets of the fields
        /// after them.
        /// </summary>
        readonly D3DVSHADERCAPS2_0 VS20Caps;

        readonly D3DPSHADERCAPS2_0 PS20Caps;

        public int VertexTextureFilterCaps;

        public int MaxVShaderInstructionsExecuted;

        public int MaxPShaderInstructionsExecuted;

        public int MaxVertexShader30InstructionSlots;

        public int MaxPixelShader30InstructionSlots;

    }
}
