using RaldaRix.Core.Admin;
using RaldaRix.Core.Billing;

namespace RaldaRix.Shared.Services;

/// <summary>
/// La cuenta del equipo con RaldaRix: qué plan tiene este equipo, hasta cuándo y qué se le ofrece.
///
/// <para>El plan es de la estación (el PC de la clínica), no de cada médico: en una clínica varios
/// médicos usan la misma computadora.</para>
///
/// <para>Dos mundos conviven:</para>
/// <list type="bullet">
/// <item><description><b>Con instalación</b>: guarda el código del equipo y el permiso. El código lo
/// crea el programa, en un archivo, la primera vez, y es también el número que se le entrega a quien
/// emite la licencia.</description></item>
/// <item><description><b>Sin instalación</b> (la web): no se guarda nada en el equipo; lo que se ve
/// son los planes tal como los tiene el servidor.</description></item>
/// </list>
/// </summary>
public sealed class PlanService
{
    public const string DeviceFile = "equipo.txt";
    public const string LicenseFile = "licencia.txt";
    public const string CacheFile = "planes.json";
    public const string EverFile = "tuvo-plan.txt";
    public const string DokiPlan = "profesional";
    public const string ProNotice = "Esto es del plan Pro. Puede verlo en «Planes».";
    public static readonly TimeSpan ReannounceAfter = TimeSpan.FromMinutes(30);

    private readonly IBillingSource _source;
    private readonly IPlatformHost _host;
    private readonly TimeProvider _clock;
    private readonly FeatureFlags _flags;
    private readonly TelehealthIdentity? _identity;
    private readonly ProfileStore? _profiles;
    private readonly PlanService? _pc;
    private Task? _init;
    private string? _code;
    private bool _everPaid;
    private DateTimeOffset _announcedAt;

    // De lo que todavía no pasa por el PC de la clínica.
    private BillingConfig _config = BillingConfig.Defaults;
    private bool _online;
    private LicenseCheck? _check;
    private DateOnly _checkedOn;
    // Avisos propios, cuando el plan no viene del PC de la clínica.
    private event Action? OwnChanged;

    public PlanService(IBillingSource source, IPlatformHost host, TimeProvider clock, FeatureFlags flags,
                       TelehealthIdentity? identity = null, ClinicPcPlan? clinicPc = null,
                       ProfileStore? profiles = null)
    {
        _source = source; _host = host; _clock = clock; _flags = flags; _identity = identity;
        _profiles = profiles;
        _pc = clinicPc?.Plans;
        // Extra keys only apply in the dev preview and only when the variable is non-empty. The
        // embedded keys come first and the extras are appended. Otherwise this is null.
        PublicKeys = _host.IsDevPreview
            ? Environment.GetEnvironmentVariable("RALDARIX_LICENSE_PUBLIC_KEYS") is { Length: > 0 } extra
                ? [.. LicenseCodes.EmbeddedPublicKeys, .. extra.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)]
                : null
            : null;
    }

    /// <summary>
    /// Solo el de pruebas lee las llaves de prueba de una variable. La aplicación real reconoce de todos
    /// modos las nuestras, las que lleva guardadas; una variable de entorno en un equipo cualquiera no
    /// es algo en lo que esta aplicación se apoye.
    /// </summary>
    public IReadOnlyList<string>? PublicKeys { get; init; }

    /// <summary>
    /// Si este equipo es un puesto de la clínica o toma el plan del PC principal: aquí no se guarda,
    /// activa ni anuncia un plan propio.
    /// </summary>
    public bool IsStation => _pc != null || _host.IsClinicStation;

    /// <summary>
    /// Los planes que rigen en este navegador. En el PC de la clínica son los de su archivo: si Doki
    /// manda uno nuevo, lo que plantea esta página ya es el nuevo — no hay nada guardado aquí que mande
    /// encima.
    /// </summary>
    public BillingConfig Config
    {
        // When a clinic PC is attached, its values always win over this instance's own fields.
        get => _pc?.Config ?? _config;
        private set => _config = value;
    }

    /// <summary>Si lo que se ve es lo último que respondió el servidor (allí vive lo que se vende).</summary>
    public bool Online
    {
        get => _pc?.Online ?? _online;
        private set => _online = value;
    }

    /// <summary>
    /// Si esta vista acaba de coincidir con el servidor: <see cref="Online"/> (la caché del navegador,
    /// que sigue sirviendo por si se cae el PC de la clínica) no alcanza para dejar escribir — mandaría
    /// lo que ve solo este navegador, y el PC recibiría algo que nadie más ha leído.
    /// </summary>
    public bool Fresh { get; private set; }

    /// <summary>
    /// El número de este equipo (el mismo de siempre, del archivo). En un puesto de la clínica no hay
    /// equipo propio: el plan es del PC principal.
    /// </summary>
    public string? DeviceCodeValue { get; private set; }

    public LicenseCheck? Check
    {
        get
        {
            if (_pc is not null) return _pc.Check;
            // The getter re-verifies once per local day, because whether a license still holds
            // depends on Today. A stored value can therefore expire while the app stays open.
            if (_check is not null && _checkedOn != Today) Evaluate();
            return _check;
        }
        private set
        {
            _check = value;
            _checkedOn = Today;
        }
    }

    /// <summary>Todo lo que ve la interfaz; se llama en el hilo de la interfaz.</summary>
    public event Action? Changed
    {
        // Handlers attach to the PC's event when there is one, so they fire on its changes. _pc is
        // readonly, so the choice never shifts.
        add { if (_pc is not null) _pc.Changed += value; else OwnChanged += value; }
        remove { if (_pc is not null) _pc.Changed -= value; else OwnChanged -= value; }
    }

    /// <summary>
    /// Este equipo tiene lugar para guardar su permiso; en la web no. Aviso: no es «el equipo de la
    /// clínica» — ese es <see cref="IsStation"/>, y son cosas distintas.
    /// </summary>
    public bool HasInstall => _host.CanSignLocally;

    /// <summary>
    /// Uses the local date, so license days turn over at local midnight.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock.GetLocalNow().DateTime);

    /// <summary>La licencia vigente, o <see langword="null"/> si no hay ninguna que siga sirviendo.</summary>
    public License? Active => Check is { Ok: true } ok ? ok.License : null;

    public string PlanId => Active?.PlanId ?? "gratis";
    public bool IsPaid => Active is not null;
    public PlanInfo Plan => Config.InfoOf(PlanId);
    public int DaysLeft => Active?.DaysLeft(Today) ?? 0;

    /// <summary>
    /// Seven days or fewer counts as expiring soon, including day 0.
    /// </summary>
    public bool ExpiresSoon => Active is not null && DaysLeft <= 7;

    /// <summary>Si todavía no ha pagado nunca con RaldaRix.</summary>
    public bool FirstPurchase => _pc?.FirstPurchase ?? !_everPaid;
    public decimal? PromoPrice(string planId, bool yearly) => FirstPurchase ? Config.PromoPrice(planId, yearly, Today) : null;

    /// <summary>Lo que tendría que pagar hoy por <paramref name="planId"/>, rebajado si aplica la promoción.</summary>
    public decimal? AmountDue(string planId, bool yearly)
    {
        var discounted = PromoPrice(planId, yearly);
        if (discounted != null) return discounted;
        var offer = Config.OfferOf(planId);
        return yearly ? offer.PriceYear : offer.PriceMonth;
    }

    public string? PromoHeadline
    {
        get
        {
            if (!FirstPurchase || Config.PromoOn(Today) is not { } p) return null;
            var parts = new List<string>();
            if (p.MonthPercent > 0) parts.Add($"{p.MonthPercent} % de descuento en su primer mes");
            if (p.YearPercent > 0) parts.Add($"{p.YearPercent} % en su primer año si paga el plan anual");
            var text = "Por ser su primera vez con RaldaRix: " + string.Join(", o ", parts) + ".";
            return p.Until is { } until ? $"{text} Válido hasta el {until:dd/MM/yyyy}." : text;
        }
    }

    /// <summary>Si entre los planes visibles hay uno de pago que el suyo todavía no incluye.</summary>
    public bool HasUpgrade =>
        Config.VisiblePlans().Any(p => BillingPlans.IsPaid(p.Id) && !Includes(p.Id));

    /// <summary>
    /// Si el plan de este equipo ya incluye <paramref name="planId"/> (rango igual o superior).
    /// </summary>
    public bool Includes(string planId)
    {
        // Un plan que no figura en la lista tiene rango -1 y no se incluye nunca.
        static int Rank(string id) => BillingPlans.All.Select((p, i) => (p, i)).FirstOrDefault(x => x.p.Id == id, (null!, -1)).i;
        // Unknown ids have rank -1. Asking about one gives false, and a PlanId missing from
        // BillingPlans.All includes nothing.
        return Rank(planId) >= 0 && Rank(PlanId) >= Rank(planId);
    }
    /// <summary>
    /// Si estos planes se venden — la compuerta de las dos anteriores (el plan de pago y Doki). En el
    /// PC de la clínica manda su archivo, no la bandera de este equipo.
    /// </summary>
    public bool OnSale => _pc?.OnSale ?? _flags.StateOf("planes") is FeatureState.Encendida or FeatureState.Prueba;
    /// <summary>
    /// Doki responde en este equipo: si los planes no se venden todavía, para el superadministrador, o
    /// si el plan lo incluye.
    /// </summary>
    public bool DokiUnlocked => DokiOpen(OnSale, !IsStation && _flags.IsSuperAdmin, Includes(DokiPlan));

    /// <summary>
    /// El plan Pro. Con instalación o en un puesto de la clínica sigue la misma compuerta de Doki; sin
    /// instalación queda siempre abierto.
    /// </summary>
    public bool ProUnlocked => HasInstall || IsStation ? DokiUnlocked : true;

    /// <summary>
    /// Los médicos que caben ahora en esta agenda: sin límite si Pro está abierto sin que el plan lo
    /// incluya; si no, lo que fija el plan.
    /// </summary>
    public int MaxProfessionals => ProUnlocked && !Includes(DokiPlan) ? int.MaxValue : BillingPlans.ProfessionalsFor(PlanId);

    /// <summary>
    /// Uses non-short-circuit |, so all three inputs are computed. Doki is open when plans are not
    /// on sale, for a superadmin, or when the plan includes it.
    /// </summary>
    public static bool DokiOpen(bool plansOnSale, bool superAdmin, bool planIncludesDoki)
        => !plansOnSale | superAdmin | planIncludesDoki;

    /// <summary>Pregunta el estado al servidor y avisa. Segura de llamar aunque no haya red.</summary>
    /// <remarks>Una sola por arranque: las páginas se montan varias veces (doble pintado, navegación) y no hay por qué pedirle tres veces lo mismo a Doki.</remarks>
    public Task InitializeAsync()
    {
        // ??= keeps any BrandingAllowed set earlier. It runs even on a station, before delegating.
        if (_profiles is not null) _profiles.BrandingAllowed ??= () => ProUnlocked;
        // A station hands initialization to the main PC's service, and this instance's _init stays
        // unused.
        if (_pc is not null) return _pc.InitializeAsync();   // el plan vive en su archivo; no aquí
        if (_init is not null) return _init;
        // RunContinuationsAsynchronously keeps awaiters from running inline inside Core when the
        // result is set.
        var mine = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only the caller that swaps _init from null starts Core; a racing caller gets the
        // winner's task instead. The task stays stored even if it fails, so a failed start is not
        // retried on later calls.
        if (Interlocked.CompareExchange(ref _init, mine.Task, null) is { } other) return other;
        _ = Core();
        return mine.Task;

        async Task Core()
        {
            try { await InitCoreAsync(); mine.TrySetResult(); }
            catch (Exception error) { mine.TrySetException(error); }
        }
    }

    private async Task InitCoreAsync()
    {
        // A station keeps no files and does not fetch or announce.
        if (IsStation) return;   // el plan de la clínica lo tiene el PC principal

        if (HasInstall)
        {
            DeviceCodeValue = ReadOrCreateDeviceCode();
            _code = ReadFile(LicenseFile);
            _everPaid = ReadFile(EverFile) is not null;
            // If a license file exists without the ever-paid mark, the mark is written here. After
            // that, Forget does not bring the first-purchase promo back.
            if (!_everPaid && _code is not null) { _everPaid = true; WriteFile(EverFile, Today.ToString("yyyy-MM-dd")); }

            // Lo último que se supo, para no arrancar a ciegas; el servidor manda encima.
            if (BillingConfig.Parse(ReadFile(CacheFile)) is { } cached) Config = cached;
            // This evaluates against the cached revocations so the screen has a plan before the
            // server answers.
            Evaluate();
            OwnChanged?.Invoke();
        }

        // Refresh runs before Announce because Announce relies on Active, which Evaluate
        // recomputes against the newly fetched revocation list.
        await RefreshAsync();
        await AnnounceAsync();
    }

    /// <summary>
    /// Si el plan de este equipo ya se ha anunciado al servidor — lo que permite decirle después el
    /// mensaje y el enlace del pago.
    /// </summary>
    public bool Announced { get; private set; }

    /// <summary>
    /// Le dice al servidor el plan de este equipo, si tiene una licencia vigente. En el PC de la
    /// clínica no se anuncia nada: el plan es el suyo.
    /// </summary>
    public async Task AnnounceAsync()
    {
        // Announced is reset whenever there is nothing to announce, so EnsureAnnouncedAsync
        // retries later.
        if (IsStation || Active is null || _code is null || _identity?.Subject is not { } subject)
        { Announced = false; return; }
        Announced = await _source.AnnounceAsync(subject, _code);
        if (Announced) _announcedAt = _clock.GetUtcNow();
    }

    /// <summary>Se anuncia si todavía no se ha hecho esta conexión en un rato.</summary>
    public async Task EnsureAnnouncedAsync()
    {
        await InitializeAsync();
        if (IsStation) return;
        // Re-announces once ReannounceAfter (30 minutes) has passed since the last success.
        if (!Announced || _clock.GetUtcNow() - _announcedAt > ReannounceAfter) await AnnounceAsync();
    }

    /// <summary>Trae los planes, el pago y lo revocado. Devuelve si el servidor respondió.</summary>
    public async Task<bool> RefreshAsync()
    {
        if (IsStation) return false;   // el plan de la clínica lo tiene el PC principal
        var config = await _source.GetAsync();
        // A failed fetch clears Fresh but leaves Online and Config as they were, so the last known
        // plans keep showing.
        Fresh = config is not null;
        if (config is not null)
        {
            Online = true;
            Config = config;
            WriteFile(CacheFile, config.ToJson());
        }

        // Evaluate and notify even without a reply, so the date and revocation check still runs.
        Evaluate();
        OwnChanged?.Invoke();
        return Fresh;
    }

    /// <summary>
    /// Evalúa un código que pegó la clínica. Si sirve, queda guardado en este equipo.
    /// </summary>
    public LicenseCheck Activate(string code)
    {
        // Stations and the web have nowhere to store a license, so they always get NotEntitled.
        if (IsStation || !HasInstall) return new LicenseCheck((License?)null, LicenseProblem.NotEntitled);

        var result = LicenseCodes.Verify(code, DeviceCodeValue, Today, Config.Revoked, PublicKeys);
        if (!result.Ok) return result;

        // Verify saw the pasted text as it was, but what gets saved drops whitespace, '*' and '`'.
        // For example, "AB CD*" is saved as "ABCD".
        _code = new([.. code.Where(c => !char.IsWhiteSpace(c) && c is not '*' and not '`')]);
        WriteFile(LicenseFile, _code);
        if (!_everPaid) { _everPaid = true; WriteFile(EverFile, Today.ToString("yyyy-MM-dd")); }
        Check = result;
        OwnChanged?.Invoke();
        // Fire-and-forget: Activate returns without waiting, and errors from the announce are not
        // observed here.
        _ = AnnounceAsync();   // sin esperar la respuesta del servidor
        return result;
    }

    /// <summary>Quita la licencia de este equipo.</summary>
    public void Forget()
    {
        if (IsStation) return;
        _code = null;
        // Setting Check also stamps today's date, so the getter does not re-evaluate today.
        Check = null;
        // Only the license file is removed. The ever-paid file stays, so the first-purchase promo
        // does not return. IO and permission errors are ignored.
        try { if (PathOf(LicenseFile) is { } p && File.Exists(p)) File.Delete(p); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        OwnChanged?.Invoke();
    }

    /// <summary>
    /// A blank or whitespace-only code counts as no license.
    /// </summary>
    private void Evaluate() => Check = string.IsNullOrWhiteSpace(_code) ? null
        : LicenseCodes.Verify(_code, DeviceCodeValue, Today, Config.Revoked, PublicKeys);

    // ------------------------------------------------------------------ pago

    /// <summary>Lo que se le escribe por el programa a la clínica con su comprobante.</summary>
    public string PaymentNotice(string planId, bool yearly, string? holder)
    {
        var info = Config.InfoOf(planId);
        var offer = Config.OfferOf(planId);
        var price = yearly ? offer.PriceYear : offer.PriceMonth;
        var text = $"Hola, pagué el plan {info.Name} de RaldaRix ({(yearly ? "anual" : "mensual")}";
        // With a promo, both prices are quoted. Without one, the normal price is included only
        // when it is not null.
        if (PromoPrice(planId, yearly) is { } promo) text += $", {BillingConfig.PriceLabel(promo)} con el descuento de primera compra; precio normal {BillingConfig.PriceLabel(price)}";
        else if (price is not null) text += $", {BillingConfig.PriceLabel(price)}";
        text += ").";
        if (!string.IsNullOrWhiteSpace(holder)) text += $" A nombre de: {holder.Trim()}.";
        text += $" Código de mi equipo: {DeviceCodeValue ?? "(lo ve en la app, pantalla Planes)"}. Adjunto la constancia del pago.";
        return text;
    }

    /// <summary>
    /// Numbers shorter than 9 characters give no link. The text is URL-escaped.
    /// </summary>
    public string? WhatsAppLink(string text) =>
        Config.Payment.WhatsApp is { Length: >= 9 } n ? $"https://wa.me/{n}?text={Uri.EscapeDataString(text)}" : null;

    // ------------------------------------------------------------------ Doki (desde la web)

    /// <summary>
    /// Lo que se le avisa a quien quiere cambiar el plan desde un puesto de la clínica.
    /// </summary>
    public const string OnlyAtTheClinicPc = "El plan se cambia solo en la computadora principal de la clínica.";

    /// <summary>
    /// Sin cuenta de superadministrador no se puede ni intentar: aquí ni se le pregunta al servidor.
    /// </summary>
    public async Task<string?> SaveConfigAsync(BillingConfig config)
    {
        if (IsStation) return OnlyAtTheClinicPc;
        if (_flags.Login is not { } login) return "Abra primero su cuenta de superadministrador.";
        // Writing needs Fresh and not just Online. The cached copy can show Online while holding
        // something the server no longer has, and saving it would overwrite the server.
        if (!Fresh) return "No se pudo leer lo que el servidor tiene guardado. Pulse «Actualizar» y vuelva a intentar: así no se pisa nada.";

        // Sends the normalized config. On failure, local state is left as it was.
        if (await _source.SaveAsync(config.Normalized(), login) is not { } saved) return "No se pudo guardar. Revise su internet o vuelva a entrar con su usuario y contraseña.";
        Config = saved;
        Online = true;
        // The server's reply to the save is itself fresh, so a second save can follow without
        // refreshing.
        Fresh = true;
        WriteFile(CacheFile, saved.ToJson());
        Evaluate();
        OwnChanged?.Invoke();
        return null;
    }

    public Task<IssueResult> IssueAsync(IssueRequest request)
        => IsStation ? Task.FromResult(new IssueResult(null, OnlyAtTheClinicPc))
           : _flags.Login is not { } login ? Task.FromResult(new IssueResult(null, "Abra primero su cuenta de superadministrador."))
           : _source.IssueAsync(request, login);
    public Task<IssuedList?> ListIssuedAsync()
        => IsStation || _flags.Login is not { } login ? Task.FromResult<IssuedList?>(null) : _source.ListIssuedAsync(login);

    // ------------------------------------------------------------------ archivos del equipo

    private string? PathOf(string file) => HasInstall && !IsStation ? Path.Combine(_host.DataDirectory, file) : null;

    private string ReadOrCreateDeviceCode()
    {
        // A missing or unreadable file produces a new code. That is the number the license issuer
        // receives.
        if (DeviceCode.Normalize(ReadFile(DeviceFile)) is { } existing) return existing;
        var fresh = DeviceCode.New();
        WriteFile(DeviceFile, fresh);
        return fresh;
    }

    private string? ReadFile(string file)
    {
        // Content is trimmed. Read errors, stations and the web all read as "no file".
        try { return PathOf(file) is { } p && File.Exists(p) ? File.ReadAllText(p).Trim() : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private void WriteFile(string file, string content)
    {
        if (PathOf(file) is not { } p) return;
        // The directory is created first. Write errors are swallowed, so the in-memory state still
        // changes.
        try { Directory.CreateDirectory(_host.DataDirectory); File.WriteAllText(p, content); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
