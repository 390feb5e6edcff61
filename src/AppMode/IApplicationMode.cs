namespace MiraLor.AppMode;

public interface IApplicationMode
{
    bool IsPremium { get; }

    event EventHandler<ApplicationModeChangedEventArgs> ModeChanged;
}

/// <summary>
/// The mode before and after a change.
/// </summary>
public class ApplicationModeChangedEventArgs(ApplicationModeState oldMode, ApplicationModeState newMode) : EventArgs
{
    public ApplicationModeState OldMode { get; } = oldMode;
    public ApplicationModeState NewMode { get; } = newMode;
}

public record ApplicationModeState(bool IsPremium);

/// <summary>
/// Where the mode is kept for the program's next start.
/// </summary>
public interface IApplicationModeSettings
{
    bool IsPremium { get; set; }
}
