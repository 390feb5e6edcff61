namespace QuareFen.Core.Contracts.Interfaces;

/// <summary>
/// The handle of the window that owns the Store dialogs.
/// </summary>
public interface IOwnerWindowHandle
{
    IntPtr Get();
}
