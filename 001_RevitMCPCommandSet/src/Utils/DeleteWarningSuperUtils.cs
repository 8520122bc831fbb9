/*
 * A Revit failures preprocessor: when the transaction it is attached to reports failure messages,
 * it deletes every warning, resolves every error, counts those errors in NumberErr and lets the
 * commit proceed.
 */
using Autodesk.Revit.DB;


namespace RevitMCPCommandSet.Utils
{
	public class DeleteWarningSuperUtils : IFailuresPreprocessor
    {
		/// <summary>
		/// Counts resolved errors across every call on this instance and is never reset here.
		/// </summary>
		public int NumberErr;
		public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
			var failList = failuresAccessor.GetFailureMessages();
			if (failList.Count != 0)
			{
				foreach (FailureMessageAccessor fma in failList)
				{
					// 获取错误等级
					FailureSeverity FailureSeverity = fma.GetSeverity();
					FailureDefinitionId FailureDefinitionId = fma.GetFailureDefinitionId();
					if (FailureSeverity == FailureSeverity.Warning)  //处理警告
					{
						// 删除重复警告
						if (FailureDefinitionId == BuiltInFailures.GeneralFailures.DuplicateValue)
						{
							//删除重复警告
							failuresAccessor.DeleteWarning(fma);
						}
						else
						{
							failuresAccessor.DeleteWarning(fma);
						}
					}
					else if (FailureSeverity == FailureSeverity.Error)    //处理错误
					{
						failuresAccessor.ResolveFailure(fma);

						this.NumberErr++;
					}
				}
				return FailureProcessingResult.ProceedWithCommit;
			}
			else
			{
				// With no messages, Continue is returned, which leaves Revit's default handling in
				// place.
				return FailureProcessingResult.Continue;
			}
		}
	}
}
