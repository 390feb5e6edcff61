/*
 * Marker interface without members; implementers need define nothing.
 */
namespace MiraLor.TagManager.Providers.ViewMode;

public interface IViewModeConfigurationProvider
{
}
