/*
 * Empty marker interface; it has no members to implement.
 */
namespace MiraLor.TagManager.Providers.Save;

public interface ISaveConfigurationProvider
{
}
