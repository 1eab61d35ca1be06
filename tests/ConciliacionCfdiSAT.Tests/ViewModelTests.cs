/*
 * Checks that the dashboard analytics view model loads again when the fiscal year changes while an
 * earlier load is still waiting. A fake service holds every answer until the test releases it and
 * records the years it was asked for.
 */
using ConciliacionCfdiSAT.Application.Contracts.Services;
using ConciliacionCfdiSAT.Domain.Dtos;
using ConciliacionCfdiSAT.ViewModels.Modules;
using ConciliacionCfdiSAT.ViewModels.Startup;

namespace ConciliacionCfdiSAT.Tests;

/// <summary>View models on their own session, with a service that answers late.</summary>
public sealed class ViewModelTests
{
    [Fact]
    public async Task DashboardAnalytics_LoadsAgainAPeriodChangedWhileItWasLoading()
    {
        var analytics = new SlowAnalytics();
        var session = new ApplicationSessionState { EmpresaFiscalId = 1, FiscalYear = 2025, DashboardSelectedMonths = [1] };
        var module = new DashboardAnalyticsModuleViewModel(analytics, session);

        // This change happens while the 2025 request is still held by SlowAnalytics.
        session.FiscalYear = 2024;
        analytics.Release.SetResult();

        await WaitUntilAsync(() => !module.IsBusy);
        // The order shows that the 2024 request came after the held 2025 one instead of being
        // dropped.
        Assert.Equal([2025, 2024], analytics.Years);
    }

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about five seconds, before the final assert fails.
        for (var attempt = 0; attempt < 100 && !condition(); attempt++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>Analytics whose answers wait until released, as a slow database would.</summary>
    private sealed class SlowAnalytics : IDashboardAnalyticsService
    {
        /// <summary>
        /// One completion source serves every call, so once set, held and later calls all return at
        /// once.
        /// </summary>
        public TaskCompletionSource Release { get; } = new();
        public List<int> Years { get; } = [];

        public async Task<DashboardAnalyticsSummaryDto> GetAnalyticsAsync(long empresaFiscalId, int ejercicio, int[] meses, CancellationToken cancellationToken = default)
        {
            // The year is recorded before waiting, so Years follows the order of the calls, not of
            // the answers.
            Years.Add(ejercicio);
            await Release.Task;
            return new DashboardAnalyticsSummaryDto();
        }
    }
}
