using System.Runtime.InteropServices;

namespace DalraNo.Camera
{
    /// <summary>
    /// The DirectShow filter that rotates a portrait camera's picture, set up through its
    /// ISettingsInterface. Creating it throws COMException where the filter is not registered.
    /// The project's files name no CLSID for it: this GUID is a placeholder, to be replaced by
    /// the one the installed filter registers.
    /// </summary>
    [ComImport, Guid("0D57B3A2-4C1E-4F6B-9E51-6C2A9F3D8B17")]
    public class RotateFilter
    {
    }
}
