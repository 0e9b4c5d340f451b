/*
 * Runs DirectoryService against a loopback HTTP server whose handler keeps one listing in a local
 * variable. POST creates the listing as Pending under a fixed slug, GET returns it or a 404, and
 * DELETE clears it. Two service instances over the same profile store and host show that a
 * published profile is found again after a restart and can then be removed.
 */
using System.Text.Json;
using RaldaRix.Core.PublicDirectory;
using RaldaRix.Shared.Services;
using RaldaRix.Tests.Knowledge;

namespace RaldaRix.Tests.Shared;

public sealed class DirectoryServiceTests : IDisposable
{
    private readonly LocalTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task The_doctor_publishes_the_public_profile_finds_it_again_after_a_restart_and_removes_it()
    {
        DirectoryListing? listed = null;
        Reply Answer(Seen seen)
        {
            switch (seen.Method, seen.PathAndQuery)
            {
                case ("POST", "/api/directorio"):
                    var request = JsonSerializer.Deserialize<DirectoryRequest>(seen.Body)!;
                    // The slug is fixed and the state is Pending, so the listing exists but is not
                    // yet public.
                    listed = new DirectoryListing("ana-torres", request.Profile, ProfileState.Pending, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, null);
                    return Reply.Json(JsonSerializer.Serialize(listed));
                case ("GET", "/api/directorio/ana-torres"):
                    return listed is null ? Reply.Json("\"No existe.\"", 404) : Reply.Json(JsonSerializer.Serialize(listed));
                case ("DELETE", "/api/directorio/ana-torres"):
                    listed = null;
                    return new Reply(204, "text/plain", []);
                default:
                    return Reply.Json("{}", 404);
            }
        }
        using var server = new LoopbackServer(Answer);
        var profiles = new ProfileStore(_host);
        var p = profiles.Current;
        p.DoctorName = "Dra. Ana Torres";
        p.Cmp = "012345";
        p.City = "Arequipa";
        profiles.Save(p);
        // Open builds a fresh service each time. Only the profile store, the host and the fake
        // server are shared, so the second instance has to find the listing again on its own.
        DirectoryService Open() => new(new HttpDirectorySource(new TelehealthOptions(server.BaseUrl)), profiles, new FeatureFlags(), _host,
            new TelehealthOptions(server.BaseUrl));

        var dir = Open();
        await dir.InitializeAsync();
        Assert.True(dir.ShowCard && dir.CanEdit && !dir.HasProfile);
        var draft = dir.Draft();
        Assert.Equal("Arequipa", draft.City);
        // Without consent SaveAsync returns a non-null value. With consent it returns null, and
        // Mine then holds the slug the server assigned.
        Assert.NotNull(await dir.SaveAsync(draft, consent: false));
        Assert.Null(await dir.SaveAsync(draft, consent: true));
        Assert.Equal("ana-torres", dir.Mine?.Slug);

        var again = Open();
        await again.InitializeAsync();
        Assert.Equal("Dra. Ana Torres", again.Mine?.Profile.Name);
        Assert.Null(again.PublicLink("http://localhost/"));   // aún no publicado: espera revisión

        // RemoveAsync sends the DELETE. A null result means it succeeded, and HasProfile turns
        // false.
        Assert.Null(await again.RemoveAsync());
        Assert.False(again.HasProfile);
    }
}
