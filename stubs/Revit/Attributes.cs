// Stand-in for Revit's API (Autodesk.Revit.Attributes): the transaction mode attribute of commands.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual }

[AttributeUsage(AttributeTargets.Class)]
public class TransactionAttribute(TransactionMode mode) : Attribute
{
    public TransactionMode Mode { get; } = mode;
}
