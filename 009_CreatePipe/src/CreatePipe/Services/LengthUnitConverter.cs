using Autodesk.Revit.DB;

namespace CreatePipe.Services;

/// <summary>
/// 长度单位转换
/// </summary>
internal class LengthUnitConverter
{
    /// <summary>
    /// mm 转换为 Revit 内部的 feet
    /// </summary>
    /// <param name="millimetres">长度，单位 mm</param>
    /// <returns>长度，单位 feet</returns>
    public static double MmToFeet(double millimetres)
    {
        // Revit stores lengths internally in feet, so 1 mm converts to about 0.00328 ft.
        return UnitUtils.ConvertToInternalUnits(millimetres, UnitTypeId.Millimeters);
    }

    /// <summary>
    /// feet 转换为 mm
    /// </summary>
    /// <param name="lengthInFeet">长度，单位 feet</param>
    /// <returns>长度，单位 mm</returns>
    public static double FeetToMm(double lengthInFeet)
    {
        return UnitUtils.ConvertFromInternalUnits(lengthInFeet, UnitTypeId.Millimeters);
    }
}
