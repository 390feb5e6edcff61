/*
 * Marker interface with no members, so implementers supply nothing.
 */
namespace MiraLor.TagManager.Providers;

public interface ITagManagerSetup
{
}
