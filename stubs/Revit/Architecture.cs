// Stand-in for Revit's API (Autodesk.Revit.DB.Architecture): the architectural element classes.
namespace Autodesk.Revit.DB.Architecture;

public class Stairs : Element { }
public class Railing : Element { }
public class TopographySurface : Element { }
