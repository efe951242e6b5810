using System.ComponentModel;

namespace WELROVO.BIM.Revit.Handlers;

/// Use for handling async API calls
public sealed class AsyncEventHandler : ExternalHandler
{
   /// Delegate called after Revit Api is available
   private Action<UIApplication>? _handler;
   
   /// Result of execution handler
   private TaskCompletionSource? _resultTask;

   /// <inheritdoc/>
   [EditorBrowsable(EditorBrowsableState.Never)]
   public override void Execute(UIApplication uiApplication)
   {
      // With nothing pending, an event raised with no work queued does nothing.
      if (_handler is null) return;
      if (_resultTask is null) return;
      try
      {
         // Runs on the Revit API thread, the only place the host allows API calls. If several
         // handlers were combined, a throw stops the ones after it, and all waiters receive that
         // exception.
         _handler.Invoke(uiApplication);
         _resultTask.SetResult();
      }
      catch (Exception e)
      {
         _resultTask.SetException(e);
      }
      finally
      {
         // Clearing the fields lets the next RaiseAsync start a fresh batch with a new task.
         _handler = null;
         _resultTask = null;
      }
   }

   /// Raise the external event and return the awaitable task
   public async Task RaiseAsync(Action<UIApplication> handler)
   {
      // Inside an API context the host thread is already current, so the handler runs inline.
      // Raising an event here would wait on the same thread.
      if (Context.IsRevitInApiMode)
      {
         handler.Invoke(Context.UiApplication);
         return;
      }

      // Calls made before Execute runs are chained into one delegate and share one task, so they
      // all complete together.
      _handler = _handler is null ? handler : _handler + handler;
      _resultTask ??= new TaskCompletionSource();
      
      Raise();
      
      await _resultTask.Task;
   }
}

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
