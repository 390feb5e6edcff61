// Stand-in for the account service's server ("MSConnect"), which is not reachable here: an in-process
// replacement that keeps the saved payments of accounts and of anonymous use, and the plans defined
// for in-apps (set by calls on it).
using System.Security.Cryptography;
using System.Text;
using OfficeSuite.MSConnect.Contracts;
using OfficeSuite.MSConnect.Data;
using OfficeSuite.MSConnect.Data.SavePayment;
using OfficeSuite.MSConnect.Exceptions;

namespace OfficeSuite.MSConnect.StandIn;

public class MSConnectServer : IMSConnect
{
    private readonly object sync = new();
    private readonly Dictionary<string, FeaturesResult> plans = new();
    private readonly Dictionary<string, SavedPayment> payments = new();

    /// <summary>While false, every call throws ServerUnavailableException.</summary>
    public bool IsReachable { get; set; } = true;

    /// <summary>While false, the app gets no Azure AD token (an empty one).</summary>
    public bool IssuesAzureAdTokens { get; set; } = true;

    public IReadOnlyList<SavedPayment> Payments
    {
        get
        {
            lock (sync)
            {
                return payments.Values.ToList();
            }
        }
    }

    public void DefinePlan(string inAppId, FeaturesResult plan)
    {
        lock (sync)
        {
            plans[inAppId] = plan;
        }
    }

    public Task<SavePaymentResult> SavePayment(string account, string token, Payment payment) => Save(account, payment);

    public Task<SavePaymentResult> SavePayment(Payment payment) => Save(null, payment);

    public Task<FeaturesResult> GetFeaturesInapp(string inAppId)
    {
        EnsureReachable();
        return Task.FromResult(Plan(inAppId, null));
    }

    public Task<string> GetAzureAdAccessToken(AzureTokenPayload payload, CancellationToken cancellationToken)
    {
        EnsureReachable();
        var token = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(payload.Resource)));
        return Task.FromResult(IssuesAzureAdTokens ? token : string.Empty);
    }

    public Task<ExtendedFeaturesResult> GetExtendedFeatures(string account, string token, IEnumerable<string> features, CancellationToken cancellationToken)
        => Extended(account, features);

    public Task<ExtendedFeaturesResult> GetExtendedFeatures(IEnumerable<string> features, CancellationToken cancellationToken)
        => Extended(null, features);

    /// <summary>
    /// A purchase is known by its order; one saved anonymously is taken over by the first account
    /// that saves it.
    /// </summary>
    private Task<SavePaymentResult> Save(string account, Payment payment)
    {
        EnsureReachable();
        var key = payment?.Payload?.OrderId;
        string status;
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(payment.Payload.MicrosoftStoreIdKey) || string.IsNullOrEmpty(payment.InAppItemId))
        {
            status = "invalidPayment";
        }
        else
        {
            lock (sync)
            {
                if (!payments.TryGetValue(key, out var saved))
                {
                    payments[key] = new SavedPayment(account, payment);
                    status = "ok";
                }
                else if (saved.Account == account)
                {
                    status = "paymentAlreadyExistsForThisUser";
                }
                else if (saved.Account == null)
                {
                    payments[key] = new SavedPayment(account, payment);
                    status = "ok";
                }
                else
                {
                    status = "paymentAlreadyExistsForAnotherUser";
                }
            }
        }

        return Task.FromResult(new SavePaymentResult { Status = status });
    }

    private Task<ExtendedFeaturesResult> Extended(string account, IEnumerable<string> features)
    {
        EnsureReachable();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var result = new ExtendedFeaturesResult();
        foreach (var saved in Payments.Where(p => p.Account == account && p.Payment.ValidTo > now))
        {
            var plan = Plan(saved.Payment.InAppItemId, features.ToHashSet());
            plan.Expires = DateTimeOffset.FromUnixTimeMilliseconds(saved.Payment.ValidTo).UtcDateTime;
            result.Plans.Add(plan);
        }

        return Task.FromResult(result);
    }

    /// <summary>
    /// A copy of the plan defined for the in-app, or the "Free" plan; only the asked features when
    /// some are named.
    /// </summary>
    private FeaturesResult Plan(string inAppId, HashSet<string> features)
    {
        FeaturesResult plan;
        lock (sync)
        {
            plans.TryGetValue(inAppId, out plan);
        }

        plan ??= new FeaturesResult { Status = "None", PlanName = "Free", PricingPlanName = "Free" };
        return new FeaturesResult
        {
            Status = plan.Status,
            PlanName = plan.PlanName,
            PricingPlanName = plan.PricingPlanName,
            Expires = plan.Expires,
            Features = (plan.Features ?? new()).Where(f => features == null || features.Contains(f.Key)).ToDictionary(),
            Available = new(plan.Available ?? new()),
            StorageSize = plan.StorageSize,
            StorageTier = plan.StorageTier,
            StorageTitle = plan.StorageTitle,
        };
    }

    private void EnsureReachable()
    {
        if (!IsReachable)
        {
            throw new ServerUnavailableException("The account service can't be reached.");
        }
    }
}

/// <summary>A saved payment and the account it belongs to (null for anonymous use).</summary>
public record SavedPayment(string Account, Payment Payment);
