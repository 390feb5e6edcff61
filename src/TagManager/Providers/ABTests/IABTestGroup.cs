/*
 * Supplies the A/B test group as a string.
 */
namespace MiraLor.TagManager.Providers.ABTests;

public interface IABTestGroup
{
    string ABTestGroup { get; }
}
