/*
 * Picks one session logic. A single entry is returned without a reachability check. Otherwise
 * entries are probed by ascending Priority, with ties in random order, and the first reachable one
 * wins. If none is reachable, one of the lowest-Priority entries is chosen at random.
 */
using Shared.Client.Logic.Components.Session;
using Shared.Debug;

namespace Shared.Extensions;

public static class SessionLogicExtensions
{
    public static ISessionLogic SelectSessionLogic(this List<ISessionLogic> sessionLogics, CancellationToken cancellationToken)
    {
        if (sessionLogics.Count == 1)
        {
            return sessionLogics[0];
        }

        var random = new Random();
        // With priorities [1, 1, 2], the two 1s are probed in random order and then the 2;
        // cancellation is checked before each probe.
        foreach (var sessionLogic in sessionLogics.OrderBy(logic => logic.Profile.Priority).ThenBy(_ => random.Next()))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (sessionLogic.IsControllerReachable(cancellationToken))
            {
                return sessionLogic;
            }

            Log.Info($"Controller of {sessionLogic.Profile.ToLogString()} is not reachable.");
        }

        // An empty list reaches here and makes Min throw InvalidOperationException.
        return sessionLogics.SelectSessionLogicOnWeight(random);
    }

    public static ISessionLogic SelectSessionLogicOnWeight(this List<ISessionLogic> sessionLogics, Random random)
    {
        var bestPriority = sessionLogics.Min(logic => logic.Profile.Priority);
        var candidates = sessionLogics.Where(logic => logic.Profile.Priority == bestPriority).ToList();
        return candidates[random.Next(candidates.Count)];
    }
}
