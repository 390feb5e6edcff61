namespace MiraLor.TagManager.Providers.InApps;

/// <summary>
/// The in-app ids the program offers; Changed tells that the list changed.
/// </summary>
public interface IInApps
{
    IEnumerable<string> InApps();

    event EventHandler Changed;
}
