/*
 * Base for handlers whose Execute runs in Revit's API context: each instance creates its own
 * ExternalEvent bound to itself, and Raise asks Revit to call Execute later.
 */
using Autodesk.Revit.UI;

namespace WELROVO.BIM.Revit.Handlers;

public abstract class ExternalHandler : IExternalEventHandler {
    private string _identifier;
    private readonly ExternalEvent _externalEvent;

    protected ExternalHandler() {
        _externalEvent = ExternalEvent.Create(this);
    }

    public abstract void Execute(UIApplication uiApplication);

    public string GetName() {
        return _identifier ??= GetType().Name;
    }
    
    public void Raise() {
        _externalEvent.Raise();
    }

}
