using RaldaRix.Shared.Services;
using NAudio.Wave;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Whisper.net;

namespace RaldaRix.Services;

/// <summary>
/// Dictado de voz 100% local para Windows: micrófono → VAD propio → Whisper (small, q5_1 ≈ 190 MB).
/// El modelo se descarga UNA VEZ la primera vez que se usa (comprobado por hash); luego funciona sin
/// internet y nada del audio sale del equipo en ningún caso. La transcripción se devuelve al llamador,
/// que la vuelca dentro del sobre cifrado: este componente no escribe nada en disco ni hace red más allá
/// de la descarga del modelo.
///
/// VIDA ÚTIL DEL MOTOR: el contexto whisper.cpp (memoria nativa mapeada del modelo) y sus hilos se crean
/// de forma perezosa al preparar o al empezar a grabar, y se descartan si falla la carga o la transcripción.
/// </summary>
public sealed class WhisperVoiceInput : IVoiceInput, IDisposable
{
    private IPlatformHost host;

    public const string ModelFileName = "ggml-small-q5_1.bin";
    private const string ModelUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/" +
        "5359861c739e955e79d9a303bcbc70fb988958b1/ggml-small-q5_1.bin";
    private const string ModelSha256 = "ae85e4a935d7a567bd102fe55afc16bb595bdb618e11b2fc7591bc08120411bb";
    private const long ModelBytes = 190_085_487;
    /// <summary>
    /// ModelReady checks only this size. The hash is checked only after a download, so any existing
    /// file above 50 MB counts as ready.
    /// </summary>
    private const long MinModelBytes = 50_000_000;

    // Pista de vocabulario médico: condiciona al decodificador de Whisper hacia los términos esperados.
    public const string MedicalPrompt = "Receta: paracetamol 500 mg, una tableta cada 8 horas por 3 días. " +
        "Amoxicilina, azitromicina, ibuprofeno, omeprazol.";

    /// <summary>
    /// No client timeout, because a 190 MB download can run long; only the token cancels it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly SemaphoreSlim _engineGate = new(1, 1);
    private readonly SemaphoreSlim _downloadGate = new(1, 1);
    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;

    public WhisperVoiceInput(IPlatformHost host) => this.host = host;

    public bool IsSupported => true;

    public string? Problem => MicrophoneProblem() ?? (ModelReady ? null :
        "Para dictar por voz, la primera vez se descarga el modelo de voz (≈180 MB, una sola vez, " +
        "con internet). Después funciona sin internet y nada sale de su equipo.");

    public string EngineName => "Whisper local";

    public string ModelPath => Path.Combine(host.DataDirectory, "modelos", ModelFileName);

    private bool ModelReady
    {
        get
        {
            var file = new FileInfo(ModelPath);
            return file.Exists && file.Length > MinModelBytes;
        }
    }

    /// <summary>
    /// Descarga el modelo si falta (con internet, una vez) y deja el motor listo; luego comprueba el
    /// micrófono. Arranca la carga del modelo en segundo plano para que el primer dictado sea inmediato.
    /// </summary>
    public async Task<bool> PrepareAsync(IProgress<double>? progress, CancellationToken ct)
    {
        // Checked again under _downloadGate, so concurrent prepares download once and the second
        // caller finds the finished file.
        if (!ModelReady)
        {
            await _downloadGate.WaitAsync(ct);
            try
            {
                if (!ModelReady) await DownloadModelAsync(progress, ct);
            }
            finally
            {
                _downloadGate.Release();
            }
        }

        progress?.Report(1);
        _ = WarmUpAsync();
        // Returns true only if the microphone check also passes; a successful download can still
        // return false.
        return Problem == null;
    }

    private async Task DownloadModelAsync(IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ModelPath)!);
        var tmp = ModelPath + ".tmp";
        try
        {
            using var response = await Http.GetAsync(ModelUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // Falls back to the known size when the server sends no length, so progress still
            // advances.
            var total = response.Content.Headers.ContentLength ?? ModelBytes;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                              bufferSize: 1 << 16, useAsync: true))
            {
                var buffer = new byte[1 << 16];
                var done = 0L;
                var lastReported = -1d;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    // The hash is computed while streaming, so the file is never reread to verify
                    // it.
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    // Capped at 0.99 so that 1 is reported only after the file is verified and
                    // moved.
                    var ratio = Math.Min(0.99, (double)done / total);
                    // Reports at most every 0.5 points, about 200 updates instead of one per 64 KB
                    // chunk (about 2,900).
                    if (ratio - lastReported >= 0.005)
                    {
                        progress?.Report(ratio);
                        lastReported = ratio;
                    }
                }
            }
            var complete = new FileInfo(tmp).Length > MinModelBytes;
            var digest = Convert.ToHexStringLower(hash.GetHashAndReset());
            if (!complete || !digest.Equals(ModelSha256, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "El modelo de voz se descargó incompleto o dañado. Intente de nuevo.");
            }
            // The temp file replaces the model only after the size and hash pass, so ModelPath
            // never holds a partial download.
            File.Move(tmp, ModelPath, overwrite: true);
        }
        catch (HttpRequestException ex)
        {
            // Cancellation is not wrapped and reaches the caller as OperationCanceledException.
            throw new InvalidOperationException(
                "No se pudo descargar el modelo de voz. Revise su conexión a internet e intente de nuevo.", ex);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException(
                "No se pudo guardar el modelo de voz. Revise que haya espacio libre en el disco (≈200 MB).", ex);
        }
        finally
        {
            try
            {
                // After a successful move the temp file is gone, so this only cleans up failed or
                // cancelled downloads.
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            catch (IOException)
            {
                // El archivo temporal no existe o está bloqueado; no afecta al modelo ya comprobado.
            }
        }
    }

    public Task<IVoiceSession> StartAsync(Action<string>? partial, CancellationToken ct)
    {
        if (!ModelReady)
        {
            throw new InvalidOperationException(
                "Falta descargar el modelo de voz (≈180 MB, una sola vez). Pulse «Descargar ahora» " +
                "o el micrófono con internet.");
        }
        var microphoneProblem = MicrophoneProblem();
        if (microphoneProblem != null) throw new InvalidOperationException(microphoneProblem);
        // Loads the model while recording runs, so the engine is usually ready when speech ends.
        _ = WarmUpAsync();
        var session = new WhisperSession(this, ct);
        session.Begin();
        return Task.FromResult<IVoiceSession>(session);
    }

    private async Task WarmUpAsync()
    {
        await _engineGate.WaitAsync();
        try
        {
            EnsureEngine();
        }
        catch
        {
            // Se vuelve a intentar al transcribir, donde el error sí se muestra al médico.
        }
        finally
        {
            _engineGate.Release();
        }
    }

    private void EnsureEngine()
    {
        // The caller must hold _engineGate. The factory is reused when only the processor is
        // missing.
        if (_processor != null) return;
        try
        {
            _factory ??= WhisperFactory.FromPath(ModelPath);
            // ProcessorCount minus two, clamped to 2..8: 4 cores give 2 threads, 16 cores give 8.
            _processor = _factory.CreateBuilder()
                .WithLanguage("es")
                .WithPrompt(MedicalPrompt)
                .WithThreads(Math.Clamp(Environment.ProcessorCount - 2, 2, 8))
                .Build();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Both objects are disposed so the next call reloads from ModelPath.
            ResetEngine();
            throw new InvalidOperationException(
                "No se pudo iniciar el motor de voz. Vuelva a descargar el modelo o reinicie la app.", ex);
        }
    }

    private void ResetEngine()
    {
        try
        {
            _processor?.Dispose();
        }
        catch
        {
            // Motor ya liberado o corrompido: nada más que hacer; quedará en null.
        }
        try
        {
            _factory?.Dispose();
        }
        catch
        {
            // Ídem.
        }
        _processor = null;
        _factory = null;
    }

    /// <summary>
    /// Transcribe el audio con el motor cargado. Si la transcripción falla o se cancela, el contexto del
    /// modelo se libera y se vuelve a crear en el siguiente uso.
    /// </summary>
    internal async Task<string> TranscribeAsync(float[] samples, CancellationToken ct)
    {
        // Serializes warm-up and every transcription, so the single processor is never used by two
        // sessions at once.
        await _engineGate.WaitAsync(ct);
        try
        {
            EnsureEngine();
            var text = new StringBuilder();
            try
            {
                await foreach (var segment in _processor!.ProcessAsync(samples, ct))
                {
                    text.Append(segment.Text);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Any failure, including a cancel mid-decode, drops the context so the next use
                // starts fresh.
                ResetEngine();
                throw new InvalidOperationException("No se pudo transcribir el audio. Intente de nuevo.", ex);
            }
            catch (OperationCanceledException)
            {
                ResetEngine();
                throw;
            }
            return CleanText(text.ToString());
        }
        finally
        {
            _engineGate.Release();
        }
    }

    private static string CleanText(string raw)
    {
        // Quita marcadores entre corchetes o asteriscos y junta los espacios sobrantes.
        raw = Regex.Replace(raw, @"\[[^\]]*\]|\*[^*]*\*", " ");
        raw = Regex.Replace(raw, @"\s+", " ");
        return raw.Trim();
    }

    /// <summary>Comprueba Windows antes de abrir el micrófono, incluido el switch de apps de escritorio.</summary>
    internal static string? MicrophoneProblem()
    {
        static bool Denied(Microsoft.Win32.RegistryKey root, string path)
        {
            try
            {
                using var key = root.OpenSubKey(path);
                // Only a value of "Deny" blocks; a missing key or any other value counts as
                // allowed.
                return string.Equals(key?.GetValue("Value") as string, "Deny",
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Registro inaccesible: se asume permitido y deja que Windows decida al grabar.
                return false;
            }
        }

        try
        {
            // Any exception while counting devices is reported as a generic problem rather than
            // thrown.
            if (WaveInEvent.DeviceCount == 0)
            {
                return "No se encontró un micrófono. Conecte uno o revise Configuración → Sistema → Sonido.";
            }
        }
        catch
        {
            return "No se pudo revisar el micrófono de este equipo.";
        }

        const string MicrophoneKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
        // Checks the machine-wide key, the per-user key, and the per-user NonPackaged key that
        // governs desktop apps; a Deny in any one blocks.
        if (Denied(Microsoft.Win32.Registry.LocalMachine, MicrophoneKey) ||
            Denied(Microsoft.Win32.Registry.CurrentUser, MicrophoneKey) ||
            Denied(Microsoft.Win32.Registry.CurrentUser, MicrophoneKey + @"\NonPackaged"))
        {
            return "Windows no deja usar el micrófono. Actívelo en Configuración → Privacidad y seguridad → Micrófono (también «Permitir que las aplicaciones de escritorio accedan al micrófono»).";
        }
        return null;
    }

    public void Dispose()
    {
        ResetEngine();
        _engineGate.Dispose();
        _downloadGate.Dispose();
    }

    /// <summary>
    /// Sesión de grabación: captura PCM16 mono 16 kHz, corta sola por silencio (o al tope de 90 s) y
    /// deja la transcripción en <see cref="Completion"/>. El audio existe solo en memoria y se borra
    /// en cuanto se transcribe o se cancela. El VAD es un corte de silencio simple, no un detector de
    /// voz entrenado.
    /// </summary>
    private sealed class WhisperSession : IVoiceSession, IAsyncDisposable
    {
        private const int SampleRate = 16000;
        private const double SilenceAfterSpeechMs = 2500; // pausa tras el dictado que lo concluye
        private const double NoSpeechTimeoutMs = 15000;   // sin voz: aviso en vez de cuelgue
        private const double MaxRecordingMs = 90000;      // tope de grabación: protege la RAM
        private const double MinSpeechMs = 300;           // menos es ruido o clic

        private readonly WhisperVoiceInput _owner;
        private readonly WaveInEvent _wave;
        private readonly CancellationTokenSource _cts;
        private readonly CancellationTokenRegistration _ctReg;
        private readonly TaskCompletionSource<string> _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly object _lock = new();
        /// <summary>
        /// 16000 samples × 2 bytes × 10 s = 320,000 bytes.
        /// </summary>
        private byte[] _pcm = new byte[SampleRate * 2 * 10]; // PCM16 mono 16 kHz, buffer inicial de 10 s
        private int _pcmLength;
        private double _noiseFloor = -1;
        private int _stopRequested;
        private double _elapsedMs;
        private double _speechMs;
        private double _silenceMs;
        private bool _anySignal;

        public Task<string> Completion => _done.Task;

        public WhisperSession(WhisperVoiceInput owner, CancellationToken ct)
        {
            this._owner = owner;
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var context = SynchronizationContext.Current;
            // WaveInEvent keeps the current SynchronizationContext to raise its events. Clearing
            // it keeps OnData off the caller's thread, such as the UI thread.
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                // Each 100 ms buffer carries 1,600 samples, so the silence timers advance in
                // roughly 100 ms steps.
                _wave = new WaveInEvent
                {
                    WaveFormat = new WaveFormat(SampleRate, 16, 1),
                    BufferMilliseconds = 100,
                    NumberOfBuffers = 3,
                };
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
            _wave.DataAvailable += OnData;
            _wave.RecordingStopped += OnRecordingStopped;
            // Cancelling the caller's token only stops recording; OnRecordingStopped then sees the
            // cancellation and wipes the audio.
            _ctReg = _cts.Token.Register(Stop);
        }

        public void Begin()
        {
            _cts.Token.ThrowIfCancellationRequested();
            try
            {
                _wave.StartRecording();
            }
            catch (NAudio.MmException ex)
            {
                _wave.Dispose();
                var message = ex.Result switch
                {
                    NAudio.MmResult.BadDeviceId or NAudio.MmResult.NotEnabled or NAudio.MmResult.NoDriver =>
                        "No se encontró un micrófono. Conecte uno o revise Configuración → Sistema → Sonido.",
                    NAudio.MmResult.AlreadyAllocated =>
                        "Otro programa está usando el micrófono. Ciérrelo e intente de nuevo.",
                    _ => "No se pudo abrir el micrófono. Revise que esté conectado y permitido en " +
                         "Configuración → Privacidad y seguridad → Micrófono.",
                };
                throw new InvalidOperationException(message, ex);
            }
        }

        public void Stop()
        {
            // Runs at most once, whether called by the VAD, by cancellation or by dispose.
            if (Interlocked.Exchange(ref _stopRequested, 1) != 0) return;
            // StopRecording drena el buffer: los datos pendientes llegan a OnData y luego se
            // dispara RecordingStopped, donde se transcribe. Llamable desde cualquier hilo.
            try
            {
                _wave.StopRecording();
            }
            catch (Exception ex)
            {
                _done.TrySetException(new InvalidOperationException("No se pudo detener el micrófono.", ex));
            }
        }

        private void OnData(object? sender, WaveInEventArgs e)
        {
            if (e.BytesRecorded <= 0) return;

            double sum = 0;
            // Two bytes per sample: 3,200 bytes give 1,600 samples, which is 100 ms.
            var sampleCount = e.BytesRecorded / 2;
            for (var i = 0; i < sampleCount; i++)
            {
                var sample = BitConverter.ToInt16(e.Buffer, i * 2) / 32768.0;
                sum += sample * sample;
            }
            var rms = Math.Sqrt(sum / Math.Max(1, sampleCount));
            var chunkMs = sampleCount * 1000.0 / SampleRate;

            lock (_lock)
            {
                // Asegura el buffer antes de copiar. Al crecer se borra el anterior para no dejar
                // copias del audio fuera de uso.
                if (_pcmLength + e.BytesRecorded > _pcm.Length)
                {
                    // Doubling goes 320 KB → 640 KB → 1.28 MB → 2.56 MB → 5.12 MB. The 90 s cap
                    // (2.88 MB) needs at most four resizes.
                    var bigger = new byte[Math.Max(_pcm.Length * 2, _pcmLength + e.BytesRecorded)];
                    Buffer.BlockCopy(_pcm, 0, bigger, 0, _pcmLength);
                    Array.Clear(_pcm);
                    _pcm = bigger;
                }
                Buffer.BlockCopy(e.Buffer, 0, _pcm, _pcmLength, e.BytesRecorded);
                _pcmLength += e.BytesRecorded;

                // VAD adaptativo: nivel de ruido que baja enseguida y sube despacio + umbral a 3x.
                // El primer chunk siembra el nivel.
                if (rms > 0) _anySignal = true;
                // Example: with the floor at 0.01 and a chunk RMS of 0.05, the floor becomes
                // 0.0108, while a quieter chunk replaces it at once.
                _noiseFloor = _noiseFloor < 0
                    ? rms
                    : rms < _noiseFloor ? rms : _noiseFloor + (rms - _noiseFloor) * 0.02;
                // Speech needs both 3× the floor and at least 0.006, so a near-silent floor does
                // not turn faint noise into speech.
                var speech = rms > Math.Max(0.006, _noiseFloor * 3);

                _elapsedMs += chunkMs;
                // The silence counter resets on every speech chunk, so the 2.5 s pause must be
                // continuous.
                if (speech) { _speechMs += chunkMs; _silenceMs = 0; }
                else { _silenceMs += chunkMs; }
            }

            // Corta al tope total, tras una pausa después de haber hablado, o si no hubo voz en 15 s.
            if (_elapsedMs >= MaxRecordingMs
                || (_speechMs >= MinSpeechMs && _silenceMs >= SilenceAfterSpeechMs)
                || (_speechMs < MinSpeechMs && _elapsedMs >= NoSpeechTimeoutMs))
            {
                Stop();
            }
        }

        private void OnRecordingStopped(object? sender, StoppedEventArgs e)
        {
            // Marks the session stopped so a later Stop, for example from dispose, does not call
            // StopRecording again.
            Interlocked.Exchange(ref _stopRequested, 1);
            if (e.Exception != null)
            {
                WipeAudio();
                _done.TrySetException(new InvalidOperationException(
                    "Se perdió la conexión con el micrófono. Revise que siga conectado.", e.Exception));
                return;
            }
            if (_cts.IsCancellationRequested)
            {
                WipeAudio();
                _done.TrySetCanceled(_cts.Token);
                return;
            }
            // Sale del hilo del evento de NAudio: la transcripción corre en el pool.
            _ = Task.Run(TranscribeAsync);
        }

        private async Task TranscribeAsync()
        {
            float[]? samples = null;
            try
            {
                bool enoughSpeech;
                bool anySignal;
                int sampleCount;
                lock (_lock)
                {
                    enoughSpeech = _speechMs >= MinSpeechMs;
                    anySignal = _anySignal;
                    sampleCount = _pcmLength / 2;
                    // Mínimo de 1,2 s de audio: los clips más cortos se rellenan con silencio.
                    samples = new float[Math.Max(sampleCount, 320 * 60)];
                    for (int i = 0; i < sampleCount; i++) samples[i] = BitConverter.ToInt16(_pcm, i * 2) / 32768f;
                }
                // Wiped before the slow transcription so the PCM buffer does not linger; the float
                // copy is cleared in finally.
                WipeAudio();

                if (!anySignal)
                {
                    throw new InvalidOperationException(
                        "El micrófono no envía sonido. Revise que no esté silenciado y que Windows lo permita en " +
                        "Configuración → Privacidad y seguridad → Micrófono.");
                }
                // Under 300 ms of speech returns empty text without running Whisper. A clip with
                // no signal at all is an error instead.
                var text = enoughSpeech ? await _owner.TranscribeAsync(samples, _cts.Token) : "";
                _done.TrySetResult(text);
            }
            catch (OperationCanceledException)
            {
                _done.TrySetCanceled();
            }
            catch (Exception ex)
            {
                _done.TrySetException(ex);
            }
            finally
            {
                if (samples != null) Array.Clear(samples);
            }
        }

        private void WipeAudio()
        {
            lock (_lock)
            {
                // El audio dictado existe solo en memoria y se borra en cuanto se transcribe o se cancela.
                Array.Clear(_pcm);
                _pcmLength = 0;
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Cancels only when unfinished, so a completed result is not replaced.
            if (!_done.Task.IsCompleted) _cts.Cancel();
            Stop();
            // Espera a que NAudio entregue RecordingStopped antes de liberar el dispositivo; si no
            // llega en 3 s, libera igualmente.
            await Task.WhenAny(_done.Task, Task.Delay(3000));
            _ctReg.Dispose();
            _wave.Dispose();
            WipeAudio();
            _cts.Dispose();
            // Makes sure Completion ends even if RecordingStopped never arrived within the 3 s.
            _done.TrySetCanceled();
        }
    }
}
