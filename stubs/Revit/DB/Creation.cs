// Stand-in for the Revit API (Autodesk.Revit.Creation), written for this project from the add-in's calls; not
// Autodesk's code.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation;

public class Document
{
    private readonly DB.Document _document;

    internal Document(DB.Document document) => _document = document;

    public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
    {
        if (!symbol.IsActive)
            throw new Autodesk.Revit.Exceptions.ArgumentException($"Family type '{symbol.Name}' is not active.");

        return _document.AddNew(new FamilyInstance(_document, symbol, curve) { StructuralType = structuralType });
    }
}

public class Application
{
    public CategorySet NewCategorySet() => new();

    public InstanceBinding NewInstanceBinding(CategorySet categories) => new(categories);
}
