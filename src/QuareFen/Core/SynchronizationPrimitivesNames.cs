namespace QuareFen.Core;

/// <summary>
/// Names of the cross-process primitives of one program instance.
/// </summary>
public class SynchronizationPrimitivesNames(string instanceId)
{
    public string SavePaymentOnStartupMutexName { get; } = $"{instanceId}.SavePaymentOnStartup";
}
