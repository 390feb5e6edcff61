/*
 * An empty contract that Host implements and ApplicationMode receives.
 */
namespace MiraLor.Controls.Dialogs.Trial.TrialConfigProvider;

public interface ITrialConfigurationProvider
{
}
