using PhotoAny.Models;
using PhotoAny.Services;
using Xunit;

namespace PhotoAny.Tests;

/// <summary>
/// The reference layer's rules that run without WPF: visibility, applied state, restore
/// generations and concurrency, and the layout arithmetic behind snapping, the PDF layout page and
/// the screenshot crop. The windows themselves are checked by reading.
/// </summary>
public class ReferenceLayerTests
{
    [Theory]
    // Already migrated: stored values stand and nothing is persisted.
    [InlineData(false, true, 1, false, false, 1, false)]
    // Old settings with the key keep it; without it the legacy workspace flag decides.
    [InlineData(false, true, 0, false, false, 1, true)]
    [InlineData(true, false, 0, true, false, 1, true)]
    public void VisibilityMigration_ResolvesOnceToTheStoredOrLegacyValue(
        bool visible, bool wasPresent, int version, bool workspaceHidden,
        bool expectedVisible, int expectedVersion, bool expectedChanged)
    {
        Assert.Equal(
            new ReferenceVisibilityMigrationResult(expectedVisible, expectedVersion, expectedChanged),
            ReferenceVisibilityMigration.Resolve(visible, wasPresent, version, workspaceHidden));
    }

    [Fact]
    public void VisibilityPolicy_MasksAndSavesOnlyIndividualHiding()
    {
        Assert.Equal([false, true, true], new[] { (true, false), (true, true), (false, false) }
            .Select(item => ReferenceVisibilityPolicy.IsMasked(item.Item1, item.Item2)));
        // While everything is hidden app-wide, an invisible window says nothing about its own flag.
        Assert.False(ReferenceVisibilityPolicy.IndividualHiddenAfterSave(false, false, false));
        Assert.True(ReferenceVisibilityPolicy.IndividualHiddenAfterSave(true, false, false));
    }

    [Theory]
    [InlineData(0, 0, AppliedState.NotApplicable)]
    [InlineData(3, 0, AppliedState.Applied)]
    [InlineData(3, 1, AppliedState.Degraded)]
    public void AppliedState_AggregatesWindowResults(int attempted, int failed, AppliedState expected)
    {
        Assert.Equal(expected, RuntimeAppliedStatePolicy.Aggregate(attempted, failed));
    }

    [Fact]
    public void RestoreCoordinator_OnlyTheNewestRestoreOfTheCurrentWorkspaceApplies()
    {
        var coordinator = new RestoreGenerationCoordinator();
        using var caller = new CancellationTokenSource();
        var older = coordinator.Begin("a", caller.Token);
        var newer = coordinator.Begin("a", CancellationToken.None);

        Assert.True(older.Token.IsCancellationRequested);
        Assert.False(coordinator.IsCurrent(older, "a"));
        Assert.True(coordinator.IsCurrent(newer, "a"));
        Assert.False(coordinator.IsCurrent(newer, "b"));

        // The superseded run finishing must not release the newer one.
        coordinator.Complete(older);
        Assert.True(coordinator.IsCurrent(newer, "a"));
        caller.Cancel();
        Assert.False(newer.Token.IsCancellationRequested);

        // A plain cancel stops the run but leaves it current, so it may close its own windows.
        coordinator.Cancel();
        Assert.True(newer.Token.IsCancellationRequested);
        Assert.True(coordinator.IsCurrent(newer, "a"));
        coordinator.Complete(newer);
        Assert.False(coordinator.IsCurrent(newer, "a"));

        using var outer = new CancellationTokenSource();
        var linked = coordinator.Begin("b", outer.Token);
        outer.Cancel();
        Assert.True(linked.Token.IsCancellationRequested);
        coordinator.Complete(linked);
        coordinator.Cancel();
    }

    [Fact]
    public async Task RestoreLimiter_NeverLetsMoreThanItsCountLoadAtOnce()
    {
        using var limiter = new RestoreConcurrencyLimiter(2);
        var active = 0;
        var peak = 0;
        await Task.WhenAll(Enumerable.Range(0, 12).Select(async _ =>
        {
            using (await limiter.EnterAsync(CancellationToken.None))
            {
                var now = Interlocked.Increment(ref active);
                InterlockedMax(ref peak, now);
                await Task.Delay(5);
                Interlocked.Decrement(ref active);
            }
        }));

        Assert.Equal(2, peak);
        Assert.Equal(2, limiter.MaxObserved);

        // A waiter cancelled while the slots are taken gives up without taking one.
        var first = await limiter.EnterAsync(CancellationToken.None);
        var second = await limiter.EnterAsync(CancellationToken.None);
        using var cancel = new CancellationTokenSource(20);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => limiter.EnterAsync(cancel.Token));
        first.Dispose();
        first.Dispose();
        using (await limiter.EnterAsync(CancellationToken.None))
        {
            second.Dispose();
        }

        Assert.Equal(2, limiter.MaxObserved);
    }

    private static void InterlockedMax(ref int target, int value)
    {
        int current;
        while (value > (current = Volatile.Read(ref target)) &&
               Interlocked.CompareExchange(ref target, value, current) != current)
        {
        }
    }

    [Fact]
    public void LayoutSnap_PullsNearEdgesOnly()
    {
        var target = new LayoutBox(100, 100, 200, 150);
        // Right edge 5 DIPs short of the target's left edge, top 3 below its top: both snap.
        Assert.Equal((0d, 100d), ReferenceLayoutMath.SnapPosition(new LayoutBox(-5, 103, 100, 80), [target], 8));
        // Beyond the threshold nothing moves.
        Assert.Equal((-20d, 120d), ReferenceLayoutMath.SnapPosition(new LayoutBox(-20, 120, 100, 80), [target], 8));
        // A window far below does not pull sideways, and the nearer of two targets wins.
        Assert.Equal((305d, 900d), ReferenceLayoutMath.SnapPosition(new LayoutBox(305, 900, 50, 50), [target], 8));
        Assert.Equal((305d, 100d), ReferenceLayoutMath.SnapPosition(new LayoutBox(303, 100, 50, 50), [target, new LayoutBox(355, 100, 10, 10)], 8));
    }

    [Fact]
    public void LayoutComposition_CoversAllReferencesAtTheSharpestDensity()
    {
        var plan = ReferenceLayoutMath.PlanComposition(
            [new LayoutBox(100, 50, 200, 100), new LayoutBox(-100, 300, 100, 100), new LayoutBox(0, 0, 0, 10)],
            [1.5, 2.0, 9.0],
            8192);
        Assert.Equal(new CompositionPlan(-100, 50, 800, 700, 2.0), plan);
        // Too large for the cap: scaled down so the longer side fits.
        Assert.Equal(1000, ReferenceLayoutMath.PlanComposition([new LayoutBox(0, 0, 4000, 100)], [2.0], 1000)!.Value.PixelWidth);
        Assert.Null(ReferenceLayoutMath.PlanComposition([], [], 8192));
    }

    [Fact]
    public void ScreenshotSelection_MapsDipsToSnapshotPixelsInsideTheImage()
    {
        // A 150% display: 1280 DIPs show 1920 pixels.
        Assert.Equal((150, 75, 300, 150), ReferenceLayoutMath.MapSelectionToPixels(new LayoutBox(100, 50, 200, 100), 1280, 720, 1920, 1080));
        Assert.Equal((1800, 0, 120, 30), ReferenceLayoutMath.MapSelectionToPixels(new LayoutBox(1200, -10, 500, 30), 1280, 720, 1920, 1080));
    }

    [Fact]
    public void OffscreenWindow_IsBroughtBackIntoTheWorkArea_OpacityStaysInRange()
    {
        var area = new LayoutBox(0, 0, 1920, 1040);
        Assert.False(ReferenceLayoutMath.BringIntoArea(new LayoutBox(1800, 500, 400, 300), area, 48).Moved);
        Assert.Equal(new LayoutBox(1520, 0, 400, 300), ReferenceLayoutMath.BringIntoArea(new LayoutBox(1900, -280, 400, 300), area, 48).Box);
        Assert.Equal((100d, 200d), ReferenceLayoutMath.RotatedSize(200, 100, 90));
        Assert.Equal(0.55, ReferenceLayoutMath.OpacityAfterWheel(0.5, 120, 0.05), 6);
        Assert.Equal(0.15, ReferenceLayoutMath.OpacityAfterWheel(0.2, -360, 0.05), 6);
    }
}
