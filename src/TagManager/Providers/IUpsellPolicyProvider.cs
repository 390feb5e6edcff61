/*
 * Marker interface with no members; it declares nothing to implement.
 */
namespace MiraLor.TagManager.Providers;

public interface IUpsellPolicyProvider
{
}
