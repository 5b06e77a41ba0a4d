using System.Runtime.InteropServices;

namespace DalraNo.Camera
{
    /// <summary>
    /// The DirectShow filter that rotates a portrait camera's picture, set up through its
    /// ISettingsInterface. Creating it throws COMException where the filter is not registered.
    /// </summary>
    [ComImport, Guid("66888CFF-359B-414B-BC20-CFD6D811209B")]
    public class RotateFilter
    {
    }
}
