using System.ComponentModel;
using Autodesk.Revit.UI;
using Nice3point.Revit.Toolkit.External;

using Nice3point.Revit.Toolkit;

namespace WELROVO.BIM.Revit.Handlers;

/// <summary>
/// Runs a delegate on Revit's API context through an external event and hands its result back as a
/// task; calls are serialised so only one handler is pending at a time.
/// </summary>
public sealed class AsyncEventHandler<T> : ExternalEventHandler
{
    
    /// <summary>
    /// Count of one keeps _handler and _resultTask owned by a single RaiseAsync call until Execute
    /// completes it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    private Func<UIApplication, T> _handler;

    private TaskCompletionSource<T> _resultTask;

    /// <summary>
    /// Do not use this method. It is called by Revit when the External Event is raised.
    /// </summary>
    /// <param name="uiApplication"></param>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override void Execute(UIApplication uiApplication)
    {
        // Execute can fire with nothing pending; returning keeps it from touching a null task.
        if (_handler is null) return;
        if (_resultTask is null) return;
        try
        {
            //Execute the handler and get the result
            var result = _handler(uiApplication);

            //Set the result for the task
            _resultTask.SetResult(result);
        }
        catch (Exception exception)
        {
            //Set the exception if encountered
            _resultTask.SetException(exception);
        }
        finally
        {
            // Cleared so a later event raised without a new RaiseAsync does nothing.
            _handler = null;
            _resultTask = null;
        }
    }

    /// <summary>
    /// Raises the external event call in an asynchronous manner
    /// </summary>
    /// <param name="handler">A Func that takes in a UIApplication as input param</param>
    public async Task<T> RaiseAsync(Func<UIApplication, T> handler)
    {
        //Execute directly
        if (Context.IsRevitInApiMode)
        {
            // Already inside an API context, so raising an event would wait for a callback that
            // cannot run until this returns.
            return handler(Context.UiApplication);
        }
        //This is required to make sure we have exclusive access.
        await _semaphore.WaitAsync();
        try
        {
            //Set the handler
            _handler = handler;

            // A fresh source per call; reusing one would throw on the second SetResult.
            _resultTask = new TaskCompletionSource<T>();

            //Raise the event to tell Revit to call the Execute method above
            Raise();

            //Wait for the result to be set by the Execute method above.
            var result = await _resultTask.Task;

            return result;
        }
        finally
        {
            // Released even when the handler threw, otherwise every later call would wait forever.
            _semaphore.Release();
        }
    }
}
