/*
 * Classifies a solid as glass or not from the name of the first resolvable material on its faces.
 */
using System.Linq;
using Autodesk.Revit.DB;
using SyvaRio.Models;

namespace SyvaRio.Core
{
    public static class MaterialDetector
    {
        /// <summary>
        /// Determines if a material is glass based on its name
        /// </summary>
        public static bool IsGlassMaterial(string materialName)
        {
            // A null or empty name is never glass.
            if (string.IsNullOrEmpty(materialName))
                return false;

            string lowerName = materialName.ToLower();

            // Substring test on the lowercased name, so Clear Float Glass and GLAZING both match.
            return lowerName.Contains("glass") ||
                   lowerName.Contains("glazing") ||
                   lowerName.Contains("transparent") ||
                   lowerName.Contains("clear");
        }

        /// <summary>
        /// Gets the material name of the first face of a Solid that has a material
        /// </summary>
        public static string GetSolidMaterialName(Solid solid, Document doc)
        {
            // Faces are checked in order and the first whose material id resolves to a Material
            // decides the name; later faces are ignored.
            foreach (Face face in solid.Faces)
            {
                var matId = face.MaterialElementId;
                if (matId != ElementId.InvalidElementId)
                {
                    if (doc.GetElement(matId) is Material mat)
                        return mat.Name;
                }
            }
            // Used when no face has a material; it contains no glass keyword, so IsGlassMaterial
            // reports it as not glass.
            return "Default";
        }
    }
}
