/*
 * Keeps a per-in-app trial availability map and rebuilds it after Init, on Refresh, when the set
 * of in-app ids changes, and when the premium flag flips. When premium, it stores an empty map
 * without asking the store. Each update takes a token from CancelAndRestartOperation, and a result
 * is applied only if that token was not cancelled by the time the store call returns.
 */
#nullable enable

namespace MiraLor.WindowsStore.TrialAvailablity;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuareFen.Core.Contracts.Interfaces;
using QuareFen.Monetization.Premium;
using QuareFen.Threading.Tasks;
using AppMode;
using Controls.Dialogs.Trial.TrialAvailability;
using MiraLor.TagManager.Providers;
using MiraLor.TagManager.Providers.InApps;

public class MicrosoftStoreTrialAvailability : TrialAvailabilityBase
{
    private readonly IMicrosoftStore microsoftStore;
    private readonly IInApps inAppsProvider;
    private readonly IApplicationMode applicationMode;
    private readonly IDispatcher dispatcher;

    /// <summary>
    /// Together with IsInitialized, this rejects a second Init call made while the first is still
    /// awaiting.
    /// </summary>
    private bool isInitializing = false;

    private HashSet<string> inApps;
    private CancelAndRestartOperation cancelAndRestartOperation;

    public MicrosoftStoreTrialAvailability(
        IMicrosoftStore microsoftStore,
        IInApps inAppsProvider,
        IApplicationMode applicationMode,
        IDispatcher dispatcher,
        ILogger logger)
        : base(logger)
    {
        this.microsoftStore = microsoftStore;
        this.inAppsProvider = inAppsProvider;
        this.applicationMode = applicationMode;
        this.dispatcher = dispatcher;

        // Snapshot of the in-app ids, used both to query the store and to detect real changes in
        // InAppsChanged.
        this.inApps = inAppsProvider.InApps().ToHashSet();
        this.trialAvailabilitiesCache = new Dictionary<string, bool>();
        this.cancelAndRestartOperation = new CancelAndRestartOperation();
    }

    public override async Task Init()
    {
        // Init may only ever be called once.
        if (this.IsInitialized || this.isInitializing)
        {
            throw new InvalidOperationException($@"Init method must be called once.");
        }

        this.isInitializing = true;
        // The event handlers are attached before the first update, so changes that happen during
        // the awaited call also trigger updates.
        this.inAppsProvider.Changed += this.InAppsChanged;
        this.applicationMode.ModeChanged += this.ApplicationMode_ModeChanged;

        try
        {
            await this.UpdateTrialAvailabilitiesAsync();
        }
        finally
        {
            // Runs even if the update throws, so waiters on OnInitialized are always released.
            this.IsInitialized = true;
            this.isInitializing = false;
            this.OnInitialized();
        }
    }

    public override async Task Refresh()
    {
        if (!this.IsInitialized)
        {
            return;
        }

        // InvokeFuncAsync returns a Task of Task: the outer await waits for the lambda to be
        // started on the dispatcher, and the inner await waits for the update to finish.
        await await this.dispatcher.InvokeFuncAsync<Task>(async () =>
        {
            await this.UpdateTrialAvailabilitiesAsync();
        });
    }

    private async void InAppsChanged(object sender, EventArgs e)
    {
        var newInApps = this.inAppsProvider.InApps().ToHashSet();

        if (this.AreDifferent(this.inApps, newInApps))
        {
            this.inApps = newInApps;
            await this.UpdateTrialAvailabilitiesAsync();
        }
    }

    private bool AreDifferent(HashSet<string> oldInApps, HashSet<string> newInApps)
    {
        // Set difference in both directions. For {a,b} against {b,c}, the new set gives c and the
        // old set gives a, so they are different; a reorder of the same ids counts as no change.
        return newInApps.Except(oldInApps).Any() || oldInApps.Except(newInApps).Any();
    }

    private async void ApplicationMode_ModeChanged(object sender, ApplicationModeChangedEventArgs e)
    {
        // Only a change of the premium flag matters; other mode changes leave the cached data
        // alone.
        if (e.OldMode.IsPremium != e.NewMode.IsPremium)
        {
            await this.UpdateTrialAvailabilitiesAsync();
        }
    }

    private async Task UpdateTrialAvailabilitiesAsync()
    {
        var tokenSource = this.BeginOperation();

        try
        {
            if (this.applicationMode.IsPremium)
            {
                this.SetTrialProperties(new Dictionary<string, bool>());
                return;
            }

            var newData = await this.microsoftStore.IsTrialAvailableAsync(this.inApps);

            // The store result is dropped if this operation was cancelled while it was awaited, so
            // the cached data is not overwritten by an older request.
            tokenSource.Token.ThrowIfCancellationRequested();
            this.SetTrialProperties(newData);
        }
        catch (OperationCanceledException e)
        {
            // Cancellation is logged as a warning and swallowed, like every other failure here, so
            // the async void event handlers never see an exception.
            this.logger.LogWarn(@"Getting trial availability canceled:", e);
        }
        catch (Exception e)
        {
            this.logger.LogError(@"Failed getting trial availabilities for Microsoft Store", e);
        }
        finally
        {
            this.EndOperation(tokenSource);
        }
    }

    private CancellationTokenSource BeginOperation()
    {
        return this.cancelAndRestartOperation.BeginOperation();
    }

    private void EndOperation(CancellationTokenSource cancellationTokenSource)
    {
        this.cancelAndRestartOperation.EndOperation(cancellationTokenSource);
    }
}
