namespace MiraLor.Utils.Analytics;

/// <summary>
/// Who referred the install; empty until fetched.
/// </summary>
public interface IReferrerProvider
{
    string Referrer { get; }

    Task FetchAsync();
}
