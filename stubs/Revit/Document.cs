// Stand-in for Revit's API (Autodesk.Revit.DB): the document, its element collector and transactions.
using System.Collections;

namespace Autodesk.Revit.DB;

public class Document
{
    private readonly List<Element> elements = new();

    public Document(string title) => Title = title;
    public string Title { get; }
    public View? ActiveView { get; set; }
    internal IReadOnlyList<Element> Elements => elements;

    /// <summary>Setup: adds the element (and its type, if not added yet) with the next id.</summary>
    public T Add<T>(T element) where T : Element
    {
        if (element.Type is { Id.Value: < 0 } type) Add(type);
        elements.Add(element);
        element.Id = new ElementId(elements.Count);
        element.Document = this;
        return element;
    }

    public Element? GetElement(ElementId id) => id.Value >= 1 && id.Value <= elements.Count ? elements[(int)id.Value - 1] : null;
    public void Regenerate() { }
}

public class FilteredElementCollector : IEnumerable<Element>
{
    private IEnumerable<Element> items;

    public FilteredElementCollector(Document document) => items = document.Elements;

    /// <summary>The model elements the view shows: no types, views, materials or levels, none hidden in it.</summary>
    public FilteredElementCollector(Document document, ElementId viewId)
    {
        var view = (View)document.GetElement(viewId)!;
        items = document.Elements.Where(e => e is not (ElementType or View or Material or Level) && view.Shows(e));
    }

    public FilteredElementCollector WhereElementIsNotElementType()
    {
        items = items.Where(e => e is not ElementType);
        return this;
    }

    public FilteredElementCollector OfClass(Type type)
    {
        items = items.Where(type.IsInstanceOfType);
        return this;
    }

    public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum TransactionStatus { Uninitialized, Started, RolledBack }

/// <summary>Nothing here changes the model, so a roll-back only ends the transaction.</summary>
public class Transaction : IDisposable
{
    private TransactionStatus status;
    public Transaction(Document document, string name) { }
    public TransactionStatus Start() => status = TransactionStatus.Started;
    public TransactionStatus RollBack() => status = TransactionStatus.RolledBack;
    public bool HasStarted() => status == TransactionStatus.Started;
    public void Dispose() { }
}
