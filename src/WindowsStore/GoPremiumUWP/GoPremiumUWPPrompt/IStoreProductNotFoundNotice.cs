/*
 * Declares an awaitable notice for when a store product isn't found.
 */
namespace MiraLor.WindowsStore.GoPremiumUWP.GoPremiumUWPPrompt;

public interface IStoreProductNotFoundNotice
{
    Task ShowAsync();
}
