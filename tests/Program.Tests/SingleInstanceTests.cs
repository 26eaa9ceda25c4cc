using System.Collections.Concurrent;
using System.IO.Pipes;
using PhotoAny.Services;
using Xunit;

namespace PhotoAny.Tests;

public class SingleInstanceTests
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    private static string UniqueInstanceName() => "tests-" + Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public void SecondInstance_IsNotPrimary_AndForwardsItsArgumentsToTheFirst()
    {
        var name = UniqueInstanceName();
        var received = new BlockingCollection<string[]>();
        var marshalled = 0;
        using var primary = new SingleInstanceService(name);
        primary.StartListening(action => { Interlocked.Increment(ref marshalled); action(); }, received.Add);
        using var secondary = new SingleInstanceService(name);

        Assert.True(primary.IsPrimaryInstance);
        Assert.False(secondary.IsPrimaryInstance);

        // A file named relative to this copy's working folder arrives as its full path.
        var file = Path.Combine(Path.GetTempPath(), name + ".png");
        File.WriteAllBytes(file, []);
        var args = new[] { "--startup", @"C:\图片\a b.png", "photoany://import?url=x", Path.GetRelativePath(Environment.CurrentDirectory, file) };
        Assert.True(SingleInstanceService.SendArgsToPrimaryInstance(args, name, ConnectTimeout));
        Assert.True(received.TryTake(out var first, TimeSpan.FromSeconds(5)));
        Assert.Equal(args[..3].Append(file), first);
        File.Delete(file);

        // A relaunch with no arguments still reaches the primary, so it can show its panel.
        Assert.True(SingleInstanceService.SendArgsToPrimaryInstance(Array.Empty<string>(), name, ConnectTimeout));
        Assert.True(received.TryTake(out var second, TimeSpan.FromSeconds(5)));
        Assert.Empty(second);
        Assert.Equal(2, marshalled);
    }

    [Fact]
    public void PrimaryRole_IsFreedWhenThePrimaryIsDisposed_AndNothingAnswersAfterwards()
    {
        var name = UniqueInstanceName();
        var primary = new SingleInstanceService(name);
        primary.StartListening(action => action(), _ => { });
        primary.Dispose();

        // The update-exit probe relies on this: with no primary left, sending fails and the next
        // process becomes the primary itself.
        Assert.False(SingleInstanceService.SendArgsToPrimaryInstance(new[] { "--request-update-exit" }, name, TimeSpan.FromMilliseconds(300)));
        using var next = new SingleInstanceService(name);
        Assert.True(next.IsPrimaryInstance);
    }

    [Fact]
    public async Task MalformedMessage_IsDropped_AndTheServerKeepsServing()
    {
        var name = UniqueInstanceName();
        var received = new BlockingCollection<string[]>();
        using var primary = new SingleInstanceService(name);
        primary.StartListening(action => action(), received.Add);

        foreach (var garbage in new[]
                 {
                     new byte[] { 0xFF, 0xFF, 0xFF, 0x7F, 1, 2 },                      // length far above the limit
                     WithLengthPrefix("{\"not\":\"an array\"}"u8.ToArray()),          // JSON, but no array
                     WithLengthPrefix("[\"a\", null]"u8.ToArray()),                     // array holding a null
                     new byte[] { 10, 0 },                                              // cut short
                 })
        {
            await using var client = new NamedPipeClientStream(".", name + ".args", PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(3000);
            await client.WriteAsync(garbage);
            await client.FlushAsync();
            client.Dispose();
        }

        Assert.True(SingleInstanceService.SendArgsToPrimaryInstance(new[] { "next" }, name, ConnectTimeout));
        Assert.True(received.TryTake(out var args, TimeSpan.FromSeconds(5)));
        Assert.Equal(new[] { "next" }, args);
        Assert.Empty(received);
    }

    private static byte[] WithLengthPrefix(byte[] body) => BitConverter.GetBytes(body.Length).Concat(body).ToArray();
}
