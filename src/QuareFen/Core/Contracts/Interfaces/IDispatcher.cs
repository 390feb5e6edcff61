namespace QuareFen.Core.Contracts.Interfaces;

/// <summary>
/// Runs work on the UI thread.
/// </summary>
public interface IDispatcher
{
    Task<T> InvokeFuncAsync<T>(Func<T> func);
}
