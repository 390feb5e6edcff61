/*
 * Turns a store campaign ID string into CampaignParameters. A string that starts with '/' is split
 * into key=value segments, and the camp, ref, source and medium keys are picked out; any missing
 * key becomes empty. If the result reports itself empty, the whole raw string is wrapped with the
 * one-argument constructor instead.
 */
using System.Linq;

namespace MiraLor.WindowsStore.Campaign;

public class StoreCampaignParamsParser
{
    private const char ParamsSeparator = '/';
    private const char PairSeparator = '=';

    private const string CampaignParamName = "camp";
    private const string MediaSourceParamName = "source";
    private const string MediumParamName = "medium";
    private const string ReferrerParamName = "ref";

    public CampaignParameters Parse(string parameters)
    {
        if (string.IsNullOrEmpty(parameters))
        {
            // Null or empty input gives all four fields empty, with no fallback.
            return new CampaignParameters(string.Empty, string.Empty, string.Empty, string.Empty);
        }

        var dict = this.Split(parameters);
        if (!dict.TryGetValue(CampaignParamName, out string campaign))
        {
            campaign = string.Empty;
        }

        if (!dict.TryGetValue(ReferrerParamName, out string referrer))
        {
            referrer = string.Empty;
        }

        if (!dict.TryGetValue(MediaSourceParamName, out string mediaSource))
        {
            mediaSource = string.Empty;
        }

        if (!dict.TryGetValue(MediumParamName, out string medium))
        {
            medium = string.Empty;
        }

        // Example: "/camp=spring/ref=news" gives campaign "spring" and referrer "news", with
        // source and medium empty.
        var parsedParameters = new CampaignParameters(campaign, referrer, mediaSource, medium);

        if (!string.IsNullOrEmpty(parameters) && parsedParameters.IsEmpty())
        {
            parsedParameters = new CampaignParameters(parameters);
        }

        return parsedParameters;
    }

    private Dictionary<string, string> Split(string parameters)
    {
        var result = new Dictionary<string, string>();
        // Only input that starts with '/' is split. Any other input, such as "summer", yields an
        // empty dictionary and so falls back to the raw-string wrapping.
        if (parameters.StartsWith(ParamsSeparator.ToString()))
        {
            // The leading '/' produces an empty first segment, which has no '=' and is skipped
            // below.
            string[] splitParams = parameters.Split(ParamsSeparator);
            foreach (string param in splitParams)
            {
                string[] keyValue = param.Split(PairSeparator);
                // Segments without exactly one '=', such as "x" or "a=b=c", are dropped.
                if (keyValue.Length == 2)
                {
                    // A repeated key keeps the value of its last occurrence.
                    result[keyValue.First()] = keyValue.Last();
                }
            }
        }

        return result;
    }
}
