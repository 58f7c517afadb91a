/*
 * Reads a solid's material name from the first face whose material id resolves to a Material in
 * the document, falling back to "Default", and classifies names as glass by case-insensitive
 * substring matching.
 */
using System;
using System.Linq;
using SyvaRio.Models;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;

namespace SyvaRio.Core;

/// <summary>
/// Utility for detecting material properties from Revit solids.
/// </summary>
public static class MaterialDetector
{
    public static bool IsGlassMaterial(string materialName)
    {
        if (string.IsNullOrEmpty(materialName)) return false;
        string matLower = materialName.ToLower();
        return matLower.Contains("glass") || matLower.Contains("glazing") ||
               matLower.Contains("transparent") || matLower.Contains("clear");
    }

    /// <summary>
    /// Faces are checked in the order Revit returns them, so a solid with mixed materials reports
    /// only the first resolvable one.
    /// </summary>
    public static string GetSolidMaterialName(Solid solid, Document doc)
    {
        foreach (Face face in solid.Faces)
        {
            ElementId matId = face.MaterialElementId;
            if (matId != ElementId.InvalidElementId)
            {
                if (doc.GetElement(matId) is Autodesk.Revit.DB.Material rMat)
                    return rMat.Name;
            }
        }
        return "Default";
    }
}
