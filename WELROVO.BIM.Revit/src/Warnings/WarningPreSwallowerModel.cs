namespace WELROVO.BIM.Revit.Warnings;

/// <summary>
/// Failures preprocessor for batch model changes: deletes every warning so none reaches the user, and leaves
/// errors for Revit to handle (they still roll the transaction back).
/// </summary>
public class WarningPreSwallowerModel : IFailuresPreprocessor
{
    public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
    {
        foreach (FailureMessageAccessor failure in failuresAccessor.GetFailureMessages())
        {
            if (failure.GetSeverity() == FailureSeverity.Warning)
            {
                failuresAccessor.DeleteWarning(failure);
            }
        }

        return FailureProcessingResult.Continue;
    }
}
