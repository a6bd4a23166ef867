using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using AudioGenie;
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
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return (WebStandIn.StandIn.Start(port, dir), dir);
    });

    /// <summary>The audio file the stand-in knows by this name.</summary>
    public static string File(string name) => Path.Combine(_started.Value.Folder, name);

    public static string Tone(string path, int hz) => TestMedia.Ffmpeg(path, $"-f lavfi -i sine=frequency={hz}:duration=12 -c:a libmp3lame");

    /// <summary>Starts the stand-in if needed; loads default settings with every web service pointed at it.</summary>
    public static AppSettings Use()
    {
        string url = _started.Value.Server.Url;
        SettingsManager.Load();
        var s = SettingsManager.Current;
        s.UseMBMirror = true;
        s.MBMirrorServer = s.MusicBrainzUrl = s.CoverArtArchiveUrl = s.AcoustIdApiUrl = s.IxrarioApiUrl = s.IxrarioCatalogUrl = s.DiscogsApiUrl = url;
        s.IxrarioApiKey = "ixr-standin-key-1";
        return s;
    }

    /// <summary>The file's fingerprint, as the program takes it with fpcalc.</summary>
    public static async Task<FingerprintServices.FpcalcResult> Print(string file) => (await FingerprintServices.RunFpcalcAsync(file)).Result!;
}

[Collection(nameof(ProcessWide))]
public class WebServiceTests : IDisposable
{
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    // The settings and the Ixrario sign-in go to a fresh application-data folder (Mono reads XDG_DATA_HOME).
    public WebServiceTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestMedia.NewFolder());

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    const string SolDeNoche = "dddddddd-0000-4000-8000-000000000004", Noches = "bbbbbbbb-0000-4000-8000-000000000003";

    [Fact]
    public async Task LookupAcoustId_FindsKnownFile_AndNothingForUnknownOne()
    {
        StandInHost.Use();
        var errors = new List<string>();
        var known = await StandInHost.Print(StandInHost.File("harbour-song.mp3"));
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
        Assert.Null(await FingerprintServices.LookupAcoustIdAsync(12000, "AQAA" + Guid.NewGuid().ToString("N"), _ => { }, default, problems.Add));
        Assert.Equal(FingerprintServices.ServiceProblem.BadKey, Assert.Single(problems));
    }

    [Fact]
    public async Task IxrarioDances_FindsDanceByName_WithItsVersions()
    {
        StandInHost.Use();
        var (total, dances) = await IxrarioDances.SearchAsync(" mayim ", 0, default);
        Assert.Equal(1, total);
        Assert.Equal("Mayim Mayim - Else Dublon (1937)", dances.Single().ToString());

        var versions = await IxrarioDances.GetVersionsAsync(dances[0].Key, default);
        Assert.Equal(new[] { "102", "102+1021", "102+1022" }, versions!.Select(v => v.Tag));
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
        var release = MusicBrainzJson.ChooseRelease(root.GetProperty("releases"), Noches, out bool matched);
        Assert.True(matched);
        Assert.Equal("1", MusicBrainzJson.TrackNumberOnRelease(release));
        Assert.Equal("flamenco", MusicBrainzJson.TopGenre(release.GetProperty("release-group").GetProperty("genres")));
        Assert.Equal("flamenco", MusicBrainzJson.TopGenre(root.GetProperty("genres")));

        // The release lookup frmSearchMBProgressive lists the tracks from: every medium, recording ids.
        using var rel = JsonDocument.Parse(await ApiCacheManager.GetJsonAsync($"{mb}/release/{Noches}?inc=recordings&fmt=json", CacheType.MusicBrainz));
        var tracks = rel.RootElement.GetProperty("media").EnumerateArray().SelectMany(m => m.GetProperty("tracks").EnumerateArray())
            .Select(t => t.GetProperty("title").GetString() + "=" + t.GetProperty("recording").GetProperty("id").GetString()).ToList();
        Assert.Equal(new[] { "Alegrías=dddddddd-0000-4000-8000-000000000005", "Sol de Noche=" + SolDeNoche, "Accra Morning=dddddddd-0000-4000-8000-000000000006" }, tracks);
    }

    [Fact]
    public async Task IxrarioAuth_SignsInAndOut_AndTheTokenIdentifies()
    {
        StandInHost.Use();
        // The "browser": follows the authorize redirect to the program's loopback callback.
        var before = IxrarioAuth.OpenBrowser;
        IxrarioAuth.OpenBrowser = url => { _ = new HttpClient().GetAsync(url); return null; };
        try
        {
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
            await IxrarioAuth.SignOutAsync();
            IxrarioAuth.OpenBrowser = before;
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

        s.IxrarioApiKey = "ixr-standin-key-2";
        var problems = new List<FingerprintServices.ServiceProblem>();
        Assert.Null(await FingerprintServices.RegisterWithIxrarioAsync(fp, ms, "x", "", "", null, "c.mp3", _ => { }, default, problems.Add));
        Assert.Equal(FingerprintServices.ServiceProblem.BadKey, Assert.Single(problems));
    }

    /// <summary>Runs the form on its own UI thread; every 100 ms <paramref name="tick"/> drives it and an open
    /// frmConfirmTagWrite is accepted, until the form closes.</summary>
    static void RunForm(Func<Form> make, Action<Form> tick)
    {
        Exception? error = null;
        var ui = new Thread(() =>
        {
            // Mono sends every WindowsFormsSynchronizationContext's posts to the process's first UI thread,
            // so this thread's awaits resume through a control of its own.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            using var marshal = new Control();
            _ = marshal.Handle;
            SynchronizationContext.SetSynchronizationContext(new UiContext(marshal));
            ThreadExceptionEventHandler failed = (_, e) => error ??= e.Exception;
            Application.ThreadException += failed;
            using var form = make();
            using var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (_, _) =>
            {
                if (Application.OpenForms.OfType<frmConfirmTagWrite>().FirstOrDefault(d => d.Visible) is { } confirm) confirm.AcceptButton!.PerformClick();
                else tick(form);
            };
            timer.Start();
            try { Application.Run(form); }
            finally
            {
                Application.ThreadException -= failed;
                WindowsFormsSynchronizationContext.AutoInstall = true;
            }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(TimeSpan.FromSeconds(60)), "the form did not finish");
        Assert.Null(error);
    }

    static object Field(Form form, string name) => form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;
    static void Click(Form form, string button) => ((Button)Field(form, button)).PerformClick();

    /// <summary>Title, artist, album, genre, track, the TXXX frames and whether a front cover is there.</summary>
    static (string, string, string, string, string, Dictionary<string, string>, bool) Tags(string mp3)
    {
        lock (AudioGenieGate.Sync)
        {
            Assert.True(AudioGenie4.AUDIOAnalyzeFile(mp3) > 0);
            var txxx = Enumerable.Range(1, AudioGenie4.ID3V2GetFrameCount(ID3V2FRAMES.ID3F_TXXX))
                .ToDictionary(i => AudioGenie4.ID3V2GetUserTextDescription((short)i), i => AudioGenie4.ID3V2GetUserText((short)i));
            // The front cover is read with TagLib: the AudioGenie stand-in reads no picture back yet.
            using var file = TagLib.File.Create(mp3);
            bool cover = file.Tag.Pictures.Any(p => p.Type == TagLib.PictureType.FrontCover && p.Data.Count > 0);
            return (AudioGenie4.ID3V2Title, AudioGenie4.ID3V2Artist, AudioGenie4.ID3V2Album, AudioGenie4.ID3V2Genre, AudioGenie4.ID3V2Track, txxx, cover);
        }
    }

    [Fact]
    public void SearchByAudio_ListsTheFileRecordings_AndWritesTheChosenOne()
    {
        StandInHost.Use();
        string mp3 = Path.Combine(TestMedia.NewFolder(), "song.mp3");
        File.Copy(StandInHost.File("sol-de-noche.mp3"), mp3);
        string[] rows = [];
        RunForm(() => new frmSearchMBAudio(mp3), form =>
        {
            var list = (ListBox)Field(form, "lstMBResults");
            if (rows.Length > 0 || list.Items.Count == 0) return;
            rows = list.Items.Cast<MBResultAudio>().Select(r => $"{r.Title}|{r.ArtistName}|{r.AlbumTitle}|{r.Year}|{r.ReleaseId}").ToArray();
            Click(form, "btnConfirmTrack");
        });

        Assert.Equal(new[] { "Sol de Noche|Mira Sol|Noches|2011|" + Noches, "Alegrías|Mira Sol|Noches|2011|" + Noches }, rows);
        var (title, artist, album, genre, track, txxx, cover) = Tags(mp3);
        Assert.Equal(("Sol de Noche", "Mira Sol feat. Kofi Adeyemi", "Noches", "flamenco", "1"), (title, artist, album, genre, track));
        Assert.Equal("eeeeeeee-0000-4000-8000-000000000003", txxx["Acoustid Id"]);
        Assert.Equal((SolDeNoche, "cccccccc-0000-4000-8000-000000000003"), (txxx["MusicBrainz Recording Id"], txxx["MusicBrainz Release Group Id"]));
        Assert.True(cover);
    }

    [Fact]
    public void ProgressiveSearch_StepsArtistReleaseTrack_AndWritesTheTrack()
    {
        StandInHost.Use();
        string mp3 = TestMedia.ToneMp3(Path.Combine(TestMedia.NewFolder(), "t.mp3"), title: "?", artist: "The Lanterns");
        int step = 0;
        string[] tracks = [];
        RunForm(() => new frmSearchMBProgressive(mp3), form =>
        {
            var list = (ListBox)Field(form, "lstTracks");
            if (step == 0) Click(form, "btnSearchArtist");
            else if (step == 1 && list.Items.Count > 0)
            {
                tracks = list.Items.Cast<MBTrack>().Select(t => t.Title + "=" + t.Id).ToArray();
                Click(form, "btnConfirmArtist");
            }
            else if (step == 2 && ((Button)Field(form, "btnConfirmRelease")).Enabled) Click(form, "btnConfirmRelease");
            else if (step == 3 && ((Button)Field(form, "btnConfirmTrack")).Enabled) Click(form, "btnConfirmTrack");
            else return;
            step++;
        });

        Assert.Equal(new[] { "Harbour Song=dddddddd-0000-4000-8000-000000000001", "Paper Moon=dddddddd-0000-4000-8000-000000000002",
            "Low Tide=dddddddd-0000-4000-8000-000000000003" }, tracks);
        var (title, artist, album, genre, _, txxx, cover) = Tags(mp3);
        Assert.Equal(("Harbour Song", "The Lanterns", "Night Lights", "indie pop"), (title, artist, album, genre));
        Assert.Equal(("bbbbbbbb-0000-4000-8000-000000000001", "cccccccc-0000-4000-8000-000000000001"),
            (txxx["MusicBrainz Release Id"], txxx["MusicBrainz Release Group Id"]));
        Assert.True(cover);
    }
}

sealed class UiContext(Control control) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => control.BeginInvoke(d, state);
    public override void Send(SendOrPostCallback d, object? state) => control.Invoke(d, state);
}
