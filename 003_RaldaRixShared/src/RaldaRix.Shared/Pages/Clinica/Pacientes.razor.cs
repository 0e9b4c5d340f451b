/*
 * Renders a patient search page that starts with the total patient count and up to 40 patients
 * from an empty-query search, loaded only when the session has a user. Each keystroke trims the
 * input, cancels any pending search and waits 120 ms before querying. A search writes its hits and
 * elapsed time only if no newer keystroke has cancelled it, so a slow earlier search cannot
 * overwrite newer results. Clicking a hit navigates to that patient's page by id.
 */
using System.Diagnostics;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using RaldaRix.Shared.Layout;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages.Clinica;

/// <summary>
/// Búsqueda global de pacientes: búsqueda-mientras-escribe (debounce 120 ms) por DNI,
/// N.° de historia, apellidos o nombres. En vacío lista recientes.
/// </summary>
[Layout(typeof(ClinicLayout))]
[Route("/clinica/pacientes")]
public class Pacientes : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ClinicSession Clinic { get; set; } = default!;

    /// <summary>
    /// Trimmed query text; when there are no hits, an empty value shows the recent-patients hint
    /// instead of "Sin resultados."
    /// </summary>
    private string _q = "";
    private IReadOnlyList<PatientSummary> _hits = Array.Empty<PatientSummary>();
    private int _total;
    /// <summary>
    /// Null until the first typed search finishes, so the timing badge is hidden on the initial
    /// list.
    /// </summary>
    private long? _ms;
    private ElementReference _box;
    /// <summary>
    /// Token source of the newest pending search; each keystroke cancels the previous one before
    /// replacing it.
    /// </summary>
    private CancellationTokenSource? _cts;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Pacientes · HCE")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "cz-page");

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "cz-head");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "eyebrow");
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Name", "users");
        builder.CloseComponent();
        builder.AddContent(13, " ");
        builder.AddContent(14, _total);
        builder.AddContent(15, " paciente(s)");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n            ");
        builder.AddMarkupContent(17, "<h1>Pacientes</h1>");
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n        <span class=\"spacer\"></span>\r\n        ");
        builder.OpenElement(19, "a");
        builder.AddAttribute(20, "class", "btn primary");
        builder.AddAttribute(21, "href", "clinica/admision");
        builder.OpenComponent<Icon>(22);
        builder.AddComponentParameter(23, "Name", "plus");
        builder.CloseComponent();
        builder.AddContent(24, " Nuevo");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n    ");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "cz-search");
        builder.OpenComponent<Icon>(28);
        builder.AddComponentParameter(29, "Name", "search");
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\r\n        ");
        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "placeholder", "DNI, N.° de historia, apellidos o nombres");
        builder.AddAttribute(33, "value", _q);
        builder.AddAttribute(34, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnQuery));
        builder.AddAttribute(35, "autocomplete", "off");
        builder.AddAttribute(36, "aria-label", "Buscar paciente");
        // Captured so OnAfterRenderAsync can focus the input on first render.
        builder.AddElementReferenceCapture(37, value => _box = value);
        builder.CloseElement();
        if (_ms is long ms)
        {
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "small muted");
            builder.AddContent(40, ms);
            builder.AddContent(41, " ms");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n    ");

        builder.OpenElement(43, "ul");
        builder.AddAttribute(44, "class", "cz-hits");
        foreach (var h in _hits)
        {
            builder.OpenElement(45, "li");
            // The foreach variable is fresh on each iteration, so each row's handler navigates to
            // its own patient id.
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("clinica/paciente/" + h.Id)));
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "cz-avatar");
            // First character of the list name as the avatar, or '?' when the name is empty.
            builder.AddContent(49, h.ListName.Length > 0 ? h.ListName[0] : '?');
            builder.CloseElement();
            builder.AddMarkupContent(50, "\r\n                ");
            builder.OpenElement(51, "span");
            builder.AddAttribute(52, "class", "cz-hit-text");
            builder.OpenElement(53, "b");
            builder.AddContent(54, h.ListName);
            builder.CloseElement();
            builder.OpenElement(55, "small");
            // Type "SD" shows the record number; any other type shows type and number, e.g. "DNI"
            // and "12345678" give "DNI 12345678".
            builder.AddContent(56, h.DocumentType == "SD" ? h.RecordNumber : h.DocumentType + " " + h.DocumentNumber);
            // A throwaway PatientRecord exists only to reuse AgeLabel with today's local date.
            builder.AddContent(57, h.BirthDate is DateOnly birth
                ? " · " + new PatientRecord { Id = "", BirthDate = birth }.AgeLabel(DateOnly.FromDateTime(DateTime.Now))
                : "");
            builder.AddContent(58, h.Phone != null ? " · " + h.Phone : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(59, "\r\n                ");
            builder.OpenElement(60, "small");
            builder.AddAttribute(61, "class", "muted");
            builder.AddContent(62, h.LastEncounterAt is DateTime last
                ? "última: " + last.ToString("dd/MM/yyyy")
                : "sin atenciones");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (_hits.Count == 0)
        {
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "empty");
            builder.AddContent(65, _q.Length > 0 ? "Sin resultados." : "Los atendidos recientemente aparecen aquí.");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Without a user nothing loads, so the header shows 0 and the list stays empty.
        if (Clinic.User is null) return;
        _total = await Clinic.Store.CountPatientsAsync();
        _hits = await Clinic.Store.SearchPatientsAsync(Clinic.Actor, "", 40);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Focus failures are ignored so they cannot break the first render.
            try { await _box.FocusAsync(); } catch { }
        }
    }

    private async Task OnQuery(ChangeEventArgs e)
    {
        _q = (e.Value?.ToString() ?? "").Trim();
        _cts?.Cancel();
        // The local copy lets this call check later whether a newer keystroke has cancelled it.
        var cts = _cts = new CancellationTokenSource();
        // Debounce: typing "a" then "b" within 120 ms cancels the "a" wait, so only "ab" is
        // searched.
        try { await Task.Delay(120, cts.Token); }
        catch (TaskCanceledException) { return; }
        var sw = Stopwatch.StartNew();
        IReadOnlyList<PatientSummary> hits;
        // A ClinicException becomes an empty result; other exceptions are not caught here.
        try { hits = await Clinic.Store.SearchPatientsAsync(Clinic.Actor, _q, 40); }
        catch (ClinicException) { hits = Array.Empty<PatientSummary>(); }
        // A newer keystroke cancelled this search while it ran, so its hits are dropped.
        if (cts.IsCancellationRequested) return;
        _hits = hits;
        // Times only the store call, not the 120 ms wait.
        _ms = sw.ElapsedMilliseconds;
    }

    /// <summary>
    /// Cancels a pending wait so that call returns without searching; a search already running
    /// finishes, but its results are dropped by the cancellation check.
    /// </summary>
    public void Dispose() => _cts?.Cancel();
}
