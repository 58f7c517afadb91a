/*
 * Declares the enums for export quality and joint mode, with explicit values starting at zero.
 */
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;

namespace SyvaRio.Models;

public enum Quality { Draft = 0, Standard = 1, HighDetail = 2 }
public enum QualityLevel { Draft = 0, Standard = 1, HighDetail = 2 }
public enum JointMode { None = 0, Perimeter = 1, Grid = 2, Both = 3 }
