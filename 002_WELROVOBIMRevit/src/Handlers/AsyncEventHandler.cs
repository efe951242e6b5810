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
