/*
 * Checks that the stake point store writes each change to its JSON file, so that a new store on
 * the same path reads the same points back. A failed write must be reported through SaveFailed
 * without losing the point in memory.
 */
using DorriRix.Abstractions.Geo;
using DorriRix.Core.Gnss;
using DorriRix.Core.Staking;

namespace DorriRix.Tests.Core;

public sealed class StakePointStoreTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own temporary folder, removed
    /// with its contents in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dorririx-points-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Add calls this with the number it assigns; the point carries NaN values and an invalid fix
    /// quality.
    /// </summary>
    private static StakePoint Picked(int number, double lat) => new(
        number, new GeoPoint(lat, 128.7), double.NaN, FixQuality.Invalid, double.NaN,
        DateTime.UtcNow, StakePointOrigin.FromImage, "");

    [Fact]
    public void Changes_are_saved_and_read_back_by_a_new_store()
    {
        var path = Path.Combine(_dir, "points.json");
        var store = new StakePointStore(path);
        var first = store.Add(n => Picked(n, 37.1));
        store.Add(n => Picked(n, 37.2));
        store.Add(n => Picked(n, 37.3));

        Assert.True(store.Move(2, new GeoPoint(37.25, 128.75)));
        Assert.True(store.Remove(1));
        Assert.False(store.Remove(1));
        // A number freed by removal is not reused, so the undo can still put P001 back.
        Assert.Equal(4, store.Add(n => Picked(n, 37.4)).Number);
        // Restore puts P001 back at index 0; a second restore fails because number 1 is present
        // again.
        Assert.True(store.Restore(first, 0));
        Assert.False(store.Restore(first, 0));

        var reread = new StakePointStore(path);
        // The order 1, 2, 3, 4 shows the restored point came back first, and the next number after
        // reloading is 5.
        Assert.Equal(new[] { 1, 2, 3, 4 }, reread.Points.Select(p => p.Number));
        Assert.True(reread.TryGet(2, out var moved));
        Assert.Equal(new GeoPoint(37.25, 128.75), moved.Position);
        Assert.True(double.IsNaN(moved.AltitudeMeters));
        Assert.Equal(5, reread.Add(n => Picked(n, 37.5)).Number);
    }

    [Fact]
    public void A_failed_save_raises_SaveFailed_and_keeps_the_point()
    {
        // The path is a folder, so writing the file fails.
        var store = new StakePointStore(_dir);
        string? reason = null;
        store.SaveFailed += r => reason = r;

        store.Add(n => Picked(n, 37.1));

        Assert.NotNull(reason);
        Assert.Single(store.Points);
    }
}
