/*
 * Immutable holder for four attribution strings, each set once by a constructor and exposed
 * read-only.
 */
namespace MiraLor.WindowsStore.Campaign;

public class CampaignParameters
{
    public CampaignParameters(string campaign, string referrer, string mediaSource, string medium)
    {
        Campaign = campaign;
        Referrer = referrer;
        MediaSource = mediaSource;
        Medium = medium;
    }

    /// <summary>
    /// Leaves campaign, media source and medium empty, so only the referrer can make IsEmpty false.
    /// </summary>
    public CampaignParameters(string referrer) : this(string.Empty, referrer, string.Empty, string.Empty) { }

    public string Campaign { get; }

    public string Referrer { get; }

    public string MediaSource { get; }

    public string Medium { get; }
}
