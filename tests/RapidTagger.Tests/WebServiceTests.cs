using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace RapidTagger.Tests;

/// <summary>The web stand-in (stubs/WebStandIn), started once in-process on a free port over three 12-second tones.</summary>
internal static class StandInHost
{
    static readonly Lazy<(WebStandIn.StandIn Server, string Folder)> _started = new(() =>
    {
        string dir = TestMedia.NewFolder();
        foreach (var (name, hz) in new[] { ("harbour-song.mp3", 440), ("paper-moon.mp3", 523), ("sol-de-noche.mp3", 659) })
            Tone(Path.Combine(dir, name), hz);
        // The browser stand-in first on PATH, as the README runs the program against the web stand-in.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/browser")) + ":" + Environment.GetEnvironmentVariable("PATH"));
        // The folder is returned with the server so File can resolve names against it.
        return (WebStandIn.StandIn.Start(FreePort(), dir), dir);
    });

    /// <summary>A loopback port that nothing listens on now.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The audio file the stand-in knows by this name.</summary>
    public static string File(string name) => Path.Combine(_started.Value.Folder, name);

    /// <summary>
    /// ffmpeg's lavfi sine source makes a 12-second tone at hz, encoded as MP3. Callers use the
    /// returned value as the file's path, so Print can take it directly.
    /// </summary>
    public static string Tone(string path, int hz) => TestMedia.Ffmpeg(path, $"-f lavfi -i sine=frequency={hz}:duration=12 -c:a libmp3lame");

    /// <summary>Starts the stand-in if needed; loads default settings with every web service pointed at it.</summary>
    public static AppSettings Use()
    {
        string url = _started.Value.Server.Url;
        SettingsManager.Load();
        var s = SettingsManager.Current;
        s.UseMBMirror = true;
        s.MBMirrorServer = s.MusicBrainzUrl = s.CoverArtArchiveUrl = s.AcoustIdApiUrl = s.IxrarioApiUrl = s.IxrarioCatalogUrl = s.DiscogsApiUrl = url;
        // This is the Ixrario key the requests send; the register test replaces it with a second
        // key to get a refusal.
        s.IxrarioApiKey = "ixr-standin-key-1";
        return s;
    }

    /// <summary>The file's fingerprint, as the program takes it with fpcalc.</summary>
    public static async Task<FingerprintServices.FpcalcResult> Print(string file) => (await FingerprintServices.RunFpcalcAsync(file)).Result!;
}

// The settings and the Ixrario sign-in go to a fresh application-data folder.
[Collection(nameof(ProcessWide))]
public class WebServiceTests : FreshDataHome
{
    const string SolDeNoche = "dddddddd-0000-4000-8000-000000000004", Noches = "bbbbbbbb-0000-4000-8000-000000000003";

    [Fact]
    public async Task LookupAcoustId_FindsKnownFile_AndNothingForUnknownOne()
    {
        StandInHost.Use();
        var errors = new List<string>();
        var known = await StandInHost.Print(StandInHost.File("harbour-song.mp3"));
        // errors collects any error text the lookup reports; the known file must resolve to its
        // AcoustID id.
        Assert.Equal("eeeeeeee-0000-4000-8000-000000000001", await FingerprintServices.LookupAcoustIdAsync(known.DurationMs, known.Fingerprint, errors.Add));

        var other = await StandInHost.Print(StandInHost.Tone(Path.Combine(TestMedia.NewFolder(), "unknown.mp3"), 784));
        Assert.Null(await FingerprintServices.LookupAcoustIdAsync(other.DurationMs, other.Fingerprint, errors.Add));
        Assert.Empty(errors);
    }

    [Fact]
    public async Task LookupAcoustId_UnknownKey_IsRefusedAsBadKey()
    {
        var s = StandInHost.Use();
        s.UseOwnAcoustIdKey = true;
        s.AcoustIdApiKey = "not-a-key";
        var problems = new List<FingerprintServices.ServiceProblem>();
        // A random fingerprint with a 12000 ms duration is sent. Assert.Single checks that exactly
        // one problem is reported and that it is BadKey.
        Assert.Null(await FingerprintServices.LookupAcoustIdAsync(12000, "AQAA" + Guid.NewGuid().ToString("N"), _ => { }, default, problems.Add));
        Assert.Equal(FingerprintServices.ServiceProblem.BadKey, Assert.Single(problems));
    }

    [Fact]
    public async Task IxrarioDances_FindsDanceByName_WithItsVersions()
    {
        StandInHost.Use();
        // The query has spaces around it, from offset 0, and must still find exactly one dance.
        var (total, dances) = await IxrarioDances.SearchAsync(" mayim ", 0, default);
        Assert.Equal(1, total);
        Assert.Equal("Mayim Mayim - Else Dublon (1937)", dances.Single().ToString());

        var versions = await IxrarioDances.GetVersionsAsync(dances[0].Key, default);
        Assert.Equal(new[] { "102", "102+1021", "102+1022" }, versions!.Select(v => v.Tag));
        // An unknown dance key gives null, not an empty list.
        Assert.Null(await IxrarioDances.GetVersionsAsync(999, default));
    }

    [Fact]
    public async Task MusicBrainzLookups_GiveTheFieldsTheSearchFormsRead()
    {
        string mb = StandInHost.Use().MusicBrainzBaseUrl;
        // The recording lookup frmSearchMBAudio's confirm parses.
        using var rec = JsonDocument.Parse(await ApiCacheManager.GetJsonAsync(
            $"{mb}/recording/{SolDeNoche}?inc=artists+releases+release-groups+media+genres&fmt=json", CacheType.MusicBrainz));
        var root = rec.RootElement;
        Assert.Equal("Sol de Noche", root.GetProperty("title").GetString());
        Assert.Equal("Mira Sol feat. Kofi Adeyemi", MusicBrainzJson.ArtistCredit(root));
        Assert.Equal("2011-06-01", root.GetProperty("first-release-date").GetString());
        // matched is true only when the wanted release is among the recording's releases.
        var release = MusicBrainzJson.ChooseRelease(root.GetProperty("releases"), Noches, out bool matched);
        Assert.True(matched);
        Assert.Equal("1", MusicBrainzJson.TrackNumberOnRelease(release));
        Assert.Equal("flamenco", MusicBrainzJson.TopGenre(release.GetProperty("release-group").GetProperty("genres")));
        Assert.Equal("flamenco", MusicBrainzJson.TopGenre(root.GetProperty("genres")));

        // The release lookup frmSearchMBProgressive lists the tracks from: every medium, recording ids.
        using var rel = JsonDocument.Parse(await ApiCacheManager.GetJsonAsync($"{mb}/release/{Noches}?inc=recordings&fmt=json", CacheType.MusicBrainz));
        // The tracks of every medium are flattened in order into "title=recording id" strings.
        var tracks = rel.RootElement.GetProperty("media").EnumerateArray().SelectMany(m => m.GetProperty("tracks").EnumerateArray())
            .Select(t => t.GetProperty("title").GetString() + "=" + t.GetProperty("recording").GetProperty("id").GetString()).ToList();
        Assert.Equal(new[] { "Alegrías=dddddddd-0000-4000-8000-000000000005", "Sol de Noche=" + SolDeNoche, "Accra Morning=dddddddd-0000-4000-8000-000000000006" }, tracks);
    }

    [Fact]
    public async Task IxrarioAuth_SignsInAndOut_AndTheTokenIdentifies()
    {
        StandInHost.Use();
        try
        {
            // A null result here is what the test takes as a successful sign-in.
            Assert.Null(await IxrarioAuth.SignInAsync(default));
            Assert.Equal("Dana Tagger (Contributor)", IxrarioAuth.Describe());
            var (token, signedOut) = await IxrarioAuth.GetAccessTokenAsync(default);
            Assert.False(signedOut);
            Assert.NotNull(token);

            var print = await StandInHost.Print(StandInHost.File("sol-de-noche.mp3"));
            using var doc = await FingerprintServices.IdentifyWithIxrarioAsync(print.Fingerprint, print.Duration, _ => { });
            Assert.Equal("exact", doc!.RootElement.GetProperty("danceKeys").GetProperty("status").GetString());
            Assert.Equal("trk-2", doc.RootElement.GetProperty("ixrario").GetProperty("matches")[0].GetProperty("track").GetProperty("id").GetString());
        }
        finally
        {
            // Signing out in finally leaves no signed-in state for later tests, even when an
            // assertion fails.
            await IxrarioAuth.SignOutAsync();
        }
        Assert.False(IxrarioAuth.IsSignedIn);
    }

    [Fact]
    public async Task RegisterWithIxrario_LinksByAcoustId_AddsNewTrack_RefusesReaderKey()
    {
        var s = StandInHost.Use();
        var print = await StandInHost.Print(StandInHost.File("harbour-song.mp3"));
        string fp = print.Fingerprint;
        long ms = print.DurationMs;
        var linked = await FingerprintServices.RegisterWithIxrarioAsync(fp, ms, "Harbour Song", "", "", Guid.Parse("eeeeeeee-0000-4000-8000-000000000001"), "a.mp3", _ => { });
        Assert.Equal(("trk-1", "DB: linked"), (linked!.Value.TrackId, linked.Value.Status));
        var added = await FingerprintServices.RegisterWithIxrarioAsync("AQAA" + Guid.NewGuid().ToString("N"), ms, "New", "", "", null, "b.mp3", _ => { });
        Assert.Equal("DB: added", added!.Value.Status);

        // s is the current settings object, so the next call sends this second key, which must be
        // refused.
        s.IxrarioApiKey = "ixr-standin-key-2";
        var problems = new List<FingerprintServices.ServiceProblem>();
        Assert.Null(await FingerprintServices.RegisterWithIxrarioAsync(fp, ms, "x", "", "", null, "c.mp3", _ => { }, default, problems.Add));
        Assert.Equal(FingerprintServices.ServiceProblem.BadKey, Assert.Single(problems));
    }
}
