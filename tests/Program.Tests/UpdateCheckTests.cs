using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using PhotoAny.Models;
using PhotoAny.Services;
using PhotoAny.Stubs;
using Xunit;

namespace PhotoAny.Tests;

/// <summary>
/// Finds the stand-ins' files in the repository's stubs folder.
/// </summary>
internal static class StubFiles
{
    public static string Path(string fileName)
    {
        for (DirectoryInfo? directory = new(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            string candidate = System.IO.Path.Combine(directory.FullName, "stubs", fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new FileNotFoundException("Stand-in file not found.", fileName);
    }

    /// <summary>
    /// The update stand-in trusts its certificate through the current user's Root store, which
    /// lives under HOME on Linux; pointing HOME at the test folder keeps the real profile untouched.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepCertificateStoresInTheTestFolder()
    {
        string home = System.IO.Path.Combine(TestDataRoot.Path, "home");
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
    }
}

public class UpdateCheckTests
{
    private static Version Current()
    {
        Assert.True(UpdateCheckService.TryParseReleaseVersion(AppVersionInfo.InformationalVersion, out Version current),
            "The program's informational version must be a plain release version: " + AppVersionInfo.InformationalVersion);
        return current;
    }

    private static string Plus(int patches)
    {
        Version current = Current();
        return $"{current.Major}.{current.Minor}.{Math.Max(0, current.Build) + patches}";
    }

    private static LicenseSettings Settings(UpdateServerStandIn server)
    {
        string json = File.ReadAllText(StubFiles.Path("update_settings.json"))
            .Replace(UpdateServerStandIn.DefaultAuthority, server.Authority);
        return JsonSerializer.Deserialize<LicenseSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    private static string CreateInstaller(IsolatedDataRoot root)
    {
        string path = System.IO.Path.Combine(root.Path, "PhotoAnySetup-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(64 * 1024));
        return path;
    }

    [Theory]
    [InlineData(1, 0, UpdatePolicyStatus.OptionalUpdate)]
    [InlineData(2, 1, UpdatePolicyStatus.RequiredUpdate)]
    [InlineData(0, 0, UpdatePolicyStatus.NoUpdate)]
    public async Task ManifestVersionsDecideThePolicy(int latestAhead, int minimumAhead, UpdatePolicyStatus expected)
    {
        using var root = new IsolatedDataRoot();
        string installer = CreateInstaller(root);
        using var server = new UpdateServerStandIn(installer, Plus(latestAhead), minimumAhead > 0 ? Plus(minimumAhead) : null);

        UpdateCheckState state = await UpdateCheckService.CheckOnceAsync(Settings(server), force: true);

        Assert.Equal(expected, state.PolicyStatus);
        Assert.False(state.IsFailed);
        Assert.Equal(expected == UpdatePolicyStatus.RequiredUpdate, state.ForceUpdate);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer))), state.Sha256);
        Assert.Equal(new FileInfo(installer).Length, state.FileSizeBytes);
        Assert.Equal(server.InstallerUrl, state.DownloadUrl);
    }

    [Fact]
    public async Task AMalformedManifestIsReportedAsInvalid()
    {
        using var root = new IsolatedDataRoot();
        using var server = new UpdateServerStandIn(CreateInstaller(root), "next");

        UpdateCheckState state = await UpdateCheckService.CheckOnceAsync(Settings(server), force: true);

        Assert.Equal(UpdatePolicyStatus.CheckUnavailable, state.PolicyStatus);
        Assert.Equal(UpdateCheckFailureKind.InvalidManifest, state.FailureKind);
    }

    [Fact]
    public async Task TheDownloadIsAcceptedOnlyWhenItMatchesTheManifestHash()
    {
        using var root = new IsolatedDataRoot();
        string installer = CreateInstaller(root);
        byte[] original = File.ReadAllBytes(installer);
        using var server = new UpdateServerStandIn(installer, Plus(1));
        LicenseSettings settings = Settings(server);
        Assert.Equal(UpdatePolicyStatus.OptionalUpdate, (await UpdateCheckService.CheckOnceAsync(settings, force: true)).PolicyStatus);
        string updates = System.IO.Path.Combine(AppLogService.DataDirectory, "Updates");

        // Same size, other bytes: only the hash can tell.
        File.WriteAllBytes(installer, RandomNumberGenerator.GetBytes(original.Length));
        var tampered = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            UpdateCheckService.DownloadInstallerAsync(new LicenseSettings { RequireSignedUpdates = false }));
        Assert.Contains("SHA256", tampered.Message);
        Assert.Empty(Directory.GetFiles(updates));

        // The genuine file passes the hash, but without the Windows trust API its signature cannot
        // be verified, so it is still refused while signed updates are required.
        File.WriteAllBytes(installer, original);
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() =>
            UpdateCheckService.DownloadInstallerAsync(settings));
        Assert.Empty(Directory.GetFiles(updates));

        string? downloaded = await UpdateCheckService.DownloadInstallerAsync(new LicenseSettings { RequireSignedUpdates = false });
        Assert.Equal(original, File.ReadAllBytes(downloaded!));
    }
}
