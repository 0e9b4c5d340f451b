/*
 * Runs a teleconsultation from start to hang-up over a fake page transport and checks that
 * TeleconsultRecorder leaves one history entry for it. TelehealthCall drives the transport, and
 * the consent reply is built from the offer the transport stored. The recorder listens to the call
 * and, after hang-up, writes a folder holding the summary file into the device history. The fake
 * clock sets the call length shown in the entry.
 */
using System.Text.Json;
using Microsoft.Extensions.Time.Testing;
using RaldaRix.Core.Telehealth;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

public sealed class TeleconsultRecorderTests : IDisposable
{
    private readonly LocalTestHost _host = new();
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2026, 6, 15, 14, 0, 0, TimeSpan.Zero));

    public void Dispose() => _host.Dispose();

    /// <summary>La página de la videollamada, sin navegador: abre la sala y guarda el texto del consentimiento.</summary>
    internal sealed class PageTransport : ICallTransport
    {
        /// <summary>
        /// Keeps the last consent offer the call pushed to the page, so the test can answer with
        /// its version and hash.
        /// </summary>
        public ConsentOffer? Offer { get; private set; }
        /// <summary>
        /// Always opens "sala-1". The quota answers null, and every control call succeeds.
        /// </summary>
        public Task<StartResult> StartAsync(string roomId, string hostKey, string subject) => Task.FromResult(new StartResult(true, RoomId: "sala-1", HostKey: "k"));
        public Task<CallQuota?> QuotaAsync(string subject) => Task.FromResult<CallQuota?>(null);
        public Task SetConsentOfferAsync(ConsentOffer offer) { Offer = offer; return Task.CompletedTask; }
        public Task<bool> ToggleMicAsync() => Task.FromResult(true);
        public Task<bool> ToggleCamAsync() => Task.FromResult(true);
        public Task<bool> SetAudioOnlyAsync(bool on) => Task.FromResult(on);
        public Task RestartIceAsync() => Task.CompletedTask;
        public Task<SendResult> SendDocumentAsync(byte[] pdf, DocumentMeta meta) => Task.FromResult(new SendResult(true));
        public Task<SendResult> SendFileAsync(byte[] bytes, FileMeta meta) => Task.FromResult(new SendResult(true));
        public Task<bool> RequestFileAsync(string? note) => Task.FromResult(true);
        public Task<bool> SendChatAsync(string text) => Task.FromResult(true);
        public Task<bool> ToggleScreenShareAsync() => Task.FromResult(false);
        public Task HangupAsync(bool closeRoom) => Task.CompletedTask;
    }

    [Fact]
    public async Task A_teleconsult_with_consent_leaves_its_folder_and_a_line_in_the_history()
    {
        var history = new DeviceHistoryStore(new ActivityLog(_host));
        var call = new TelehealthCall(_host, new ProfileStore(_host), new MemoryAgendaStore(), new TelehealthIdentity(_host),
            new DeviceConsentEvidenceStore(_host), new CallTimingLog(_host), _clock);
        var page = new PageTransport();
        call.Attach(page);
        using var recorder = new TeleconsultRecorder(call, history, _host, _clock);
        recorder.EnsureListening();
        // Called twice on purpose, because a second listener would show up as a second history
        // entry, which Assert.Single below rejects.
        recorder.EnsureListening();   // una sola escucha

        Assert.True(await call.StartQuickAsync());
        // Echoes the offered version and SHA-256 as the page would, with the fourth box left
        // unticked.
        var accepted = call.OnConsentAccept(JsonSerializer.Serialize(new
        {
            t = "consent-accept", version = page.Offer!.Version, sha256 = page.Offer.Sha256,
            items = new[] { true, true, true, false }, name = "Rosa Quispe", docType = "DNI", docNumber = "45678912",
        }));
        Assert.True(accepted.Ok);
        // Twelve minutes between start and hang-up produce the "12 min" at the start of the
        // entry's detail.
        _clock.Advance(TimeSpan.FromMinutes(12));
        await call.HangupAsync(closeRoom: true);

        IReadOnlyList<HistoryItem> items = [];
        // The entry may appear only after HangupAsync returns, so the list is polled every 20 ms,
        // up to 50 times (about one second), until it is not empty.
        for (var i = 0; i < 50 && items.Count == 0; i++)
        {
            await Task.Delay(20);
            items = await history.ListAsync();
        }
        var item = Assert.Single(items);
        Assert.Equal(HistoryDocKind.Teleconsulta, item.Kind);
        Assert.StartsWith("12 min", item.Detail);
        // The entry is a folder, and its saved path must contain the recorder's summary file.
        Assert.True(item.IsFolder && File.Exists(Path.Combine(item.SavedPath!, TeleconsultRecorder.SummaryFile)));
    }
}
