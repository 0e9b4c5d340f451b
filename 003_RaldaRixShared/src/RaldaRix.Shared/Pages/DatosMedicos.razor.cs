/*
 * Renders a Blazor page at /datos that searches a clinical catalog in three tabs (drugs, diagnoses
 * and alerts) and lists the results as cards. Typing in the box or switching tab runs Search.
 * Search cancels the previous run through the shared _cts, clears every result field and queries
 * the injected ClinicalAssist's ICatalogSearch for the active tab only. BuildRenderTree then reads
 * those fields. While the search service or its catalog info is missing, a notice replaces the
 * search UI. The page subscribes to Assist.CatalogLoaded on init to re-render when the catalog
 * arrives, and unsubscribes on Dispose.
 */
using System.Diagnostics;
using RaldaRix.Core.Clinical;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages;

[Route("/datos")]
public class DatosMedicos : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies Search, SearchInfo, SearchProblem and the CatalogLoaded event. The null!
    /// initializer is only there because injection sets the property before the component renders.
    /// </summary>
    [Inject] private ClinicalAssist Assist { get; set; } = null!;

    /// <summary>
    /// Sets the page title, then wraps the whole stage in a FeatureGate keyed to
    /// Feature.MedicalData. BuildStage is passed as the gate's ChildContent, so what the gate does
    /// with its child content decides whether the stage appears at all.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Datos médicos · RaldaRix")));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n\r\n");
        __builder.OpenComponent<FeatureGate>(4);
        __builder.AddComponentParameter(5, "For", Feature.MedicalData);
        __builder.AddComponentParameter(6, "Title", "La búsqueda de datos médicos");
        __builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildStage);
        __builder.CloseComponent();
    }

    /// <summary>
    /// Builds the header and then picks one of two bodies: a notice while the catalog is not ready,
    /// or tabs, search box, metadata, results and sources. All of these read the fields that Search
    /// fills.
    /// </summary>
    private void BuildStage(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(8, "div");
        __builder.AddAttribute(9, "class", "stage dm");
        __builder.OpenElement(11, "header");
        __builder.AddAttribute(12, "class", "stage-head");
        __builder.OpenElement(14, "span");
        __builder.AddAttribute(15, "class", "eyebrow");
        AddIcon(__builder, 17, "zap");
        __builder.AddContent(19, " ");
        ICatalogSearch? search = Assist.Search;
        // Shows "En línea" only when a search service exists and reports itself online. A null
        // service shows the same offline label as an offline one.
        __builder.AddContent(20, search is not null && !search.IsOffline ? "En línea" : "Sin internet");
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\r\n        ");
        __builder.AddMarkupContent(22, "<h1>Datos médicos</h1>");
        __builder.CloseElement();

        CatalogInfo? info = Assist.SearchInfo;
        // Both the service and its CatalogInfo must be present. Checking them here lets the else
        // branch pass info on as non-null to BuildDiagnoses and BuildSources.
        if (Assist.Search is null || info is null)
        {
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "alert note");
            AddIcon(__builder, 26, "clock");
            __builder.AddContent(28, " ");
            __builder.OpenElement(29, "div");
            // A problem message from the service takes precedence over the generic loading text.
            __builder.AddContent(31, Assist.SearchProblem ?? "Cargando el catálogo médico…");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "pills");
            __builder.AddAttribute(34, "role", "tablist");
            __builder.AddAttribute(35, "aria-label", "Qué buscar");
            // AddTab uses sequence numbers seq through seq+8, so the bases 37, 47 and 57 are
            // spaced ten apart, with the separators at 46 and 56 in the gaps. Adding a frame to
            // AddTab beyond seq+8 would collide with the next call's numbers.
            AddTab(__builder, 37, 0, "rx", " Medicamentos");
            __builder.AddMarkupContent(46, "\r\n            ");
            AddTab(__builder, 47, 1, "activity", " Diagnósticos");
            __builder.AddMarkupContent(56, "\r\n            ");
            AddTab(__builder, 57, 2, "alert", " Alertas DIGEMID");
            __builder.CloseElement();

            __builder.OpenElement(66, "div");
            __builder.AddAttribute(67, "class", "dm-search");
            __builder.OpenComponent<Icon>(69);
            __builder.AddComponentParameter(70, "Name", "search");
            __builder.AddComponentParameter(71, "Class", "dm-lens");
            __builder.CloseComponent();
            __builder.AddMarkupContent(72, "\r\n            ");
            __builder.OpenElement(73, "input");
            __builder.AddAttribute(74, "class", "big-field");
            __builder.AddAttribute(75, "type", "search");
            __builder.AddAttribute(76, "autofocus");
            __builder.AddAttribute(77, "aria-label", "Buscar");
            // Any tab value other than 0 or 1 gets the alerts placeholder, matching the default
            // branches used elsewhere.
            __builder.AddAttribute(78, "placeholder", _tab switch
            {
                0 => "panadol, amoxicilina…",
                1 => "neumonía, J18…",
                _ => "Producto o laboratorio",
            });
            __builder.AddAttribute(79, "value", BindConverter.FormatValue(_q));
            // Each keystroke stores the raw text in _q and awaits a full Search. Because this is
            // an EventCallback, the component re-renders after the handler's task completes.
            __builder.AddAttribute(80, "oninput", EventCallback.Factory.CreateBinder(this, async (string value) =>
            {
                _q = value;
                await Search();
            }, _q));
            // Tells the renderer that this event updates the input's value attribute, so the DOM
            // value and _q stay in step during diffing.
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(82, "\r\n        ");
            __builder.OpenElement(83, "p");
            __builder.AddAttribute(84, "class", "dm-meta small muted");
            // _ms is non-null only after Search finishes a query without being cancelled or
            // failing. Example: typing "pa" that returns 12 drugs in 35 ms shows "12 resultado(s)
            // en 35 ms". Otherwise the line shows catalog totals for the current tab.
            if (_ms.HasValue)
            {
                __builder.OpenElement(86, "span");
                __builder.AddContent(88, _count);
                __builder.AddContent(89, " resultado(s) en ");
                __builder.AddContent(90, _ms);
                __builder.AddContent(91, " ms");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(92, "span");
                __builder.AddContent(94, _tab switch
                {
                    0 => $"{info.Products:N0} productos · {info.DciEntries:N0} DCI",
                    1 => $"{info.Cie10Codes:N0} códigos CIE-10 · {info.RareDiseases:N0} enfermedades raras",
                    _ => "Alertas de DIGEMID",
                });
                __builder.CloseElement();
            }
            __builder.CloseElement();

            // Condition badges appear only on the drugs tab. _condition holds the conditions for
            // the DCI of the first drug result. Controlled entries get the "warn" badge and others
            // "ok".
            if (_tab == 0 && _condition is { Count: > 0 } conditions)
            {
                __builder.OpenElement(95, "div");
                __builder.AddAttribute(96, "class", "pills small dm-cond");
                foreach (DrugCondition condition in conditions)
                {
                    __builder.OpenElement(98, "span");
                    __builder.AddAttribute(99, "class", "badge " + (condition.IsControlled ? "warn" : "ok"));
                    __builder.AddAttribute(100, "title", condition.Source);
                    __builder.AddContent(102, ConditionLabel(condition.Condition));
                    __builder.AddMarkupContent(103, " · ");
                    __builder.AddContent(104, condition.ListName);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }

            __builder.OpenElement(105, "div");
            __builder.AddAttribute(106, "class", "dm-results");
            // Keying the results container by _searchId makes the renderer discard and recreate it
            // whenever the id changes, so the cards' stagger styling starts over. The id changes
            // only when the top results differ (see Search).
            __builder.SetKey(_searchId);
            if (_tab == 0) BuildDrugs(__builder);
            else if (_tab == 1) BuildDiagnoses(__builder, info);
            else BuildAlerts(__builder);
            __builder.CloseElement();

            // Uses the trimmed length, matching Search's two-character minimum. Because Search
            // zeroes _count before awaiting, this message can also show while a query is still
            // running or after it failed.
            if (_q.Trim().Length >= 2 && _count == 0)
            {
                __builder.OpenElement(222, "div");
                __builder.AddAttribute(223, "class", "empty");
                __builder.AddContent(225, "Sin resultados para \"");
                __builder.AddContent(226, _q);
                __builder.AddContent(227, "\".");
                __builder.CloseElement();
            }

            BuildSources(__builder, info);
        }
        __builder.CloseElement();
    }

    /// <summary>
    /// Renders one tab pill. It is marked "on" and aria-selected only when its index equals _tab.
    /// </summary>
    private void AddTab(RenderTreeBuilder __builder, int seq, int tab, string icon, string label)
    {
        __builder.OpenElement(seq, "button");
        __builder.AddAttribute(seq + 1, "class", "pill " + (_tab == tab ? "on" : ""));
        __builder.AddAttribute(seq + 2, "role", "tab");
        __builder.AddAttribute(seq + 3, "aria-selected", _tab == tab ? "true" : "false");
        // tab is a parameter, so each pill's lambda captures its own index.
        __builder.AddAttribute(seq + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Switch(tab)));
        AddIcon(__builder, seq + 6, icon);
        __builder.AddContent(seq + 8, label);
        __builder.CloseElement();
    }

    /// <summary>
    /// Uses seq and seq+1, so callers leave a two-number gap after each icon.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder __builder, int seq, string name)
    {
        __builder.OpenComponent<Icon>(seq);
        __builder.AddComponentParameter(seq + 1, "Name", name);
        __builder.CloseComponent();
    }

    /// <summary>
    /// Produces a CSS custom property capped at 12. Index 3 gives "--i:3" and index 20 gives
    /// "--i:12", so every card from the thirteenth on gets the same value.
    /// </summary>
    private static string Stagger(int index) => "--i:" + Math.Min(index, 12);

    /// <summary>
    /// Writes one card per drug, then an orphan-drug section when Search found any. Cards carry no
    /// keys, so the renderer matches them by position inside the keyed container.
    /// </summary>
    private void BuildDrugs(RenderTreeBuilder __builder)
    {
        for (int i = 0; i < _drugs.Count; i++)
        {
            DrugProduct drug = _drugs[i];
            // The comparison is an exact, case-sensitive match, so any other Kind value is shown
            // as "Marca".
            bool generic = drug.Kind == "GENERICO";
            __builder.OpenElement(108, "div");
            __builder.AddAttribute(109, "class", "dm-card");
            __builder.AddAttribute(110, "style", Stagger(i));
            __builder.OpenElement(112, "div");
            __builder.AddAttribute(113, "class", "dm-title");
            __builder.OpenElement(115, "b");
            __builder.AddContent(117, drug.Brand);
            __builder.CloseElement();
            __builder.AddContent(118, " ");
            __builder.OpenElement(119, "span");
            __builder.AddAttribute(120, "class", "badge " + (generic ? "ok" : ""));
            __builder.AddContent(122, generic ? "Genérico" : "Marca");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(123, "\r\n                        ");
            __builder.OpenElement(124, "div");
            __builder.AddAttribute(125, "class", "dm-line");
            __builder.AddContent(127, drug.Concentration);
            __builder.AddMarkupContent(128, " · ");
            __builder.AddContent(129, drug.Form);
            __builder.CloseElement();
            __builder.AddMarkupContent(130, "\r\n                        ");
            __builder.OpenElement(131, "div");
            __builder.AddAttribute(132, "class", "small muted");
            __builder.AddContent(134, drug.Dci);
            __builder.AddMarkupContent(135, " · ");
            __builder.AddContent(136, drug.Presentation);
            __builder.AddMarkupContent(137, " · RS ");
            __builder.AddContent(138, drug.RegistroSanitario);
            __builder.AddMarkupContent(139, " · ");
            __builder.AddContent(140, drug.Holder);
            __builder.AddContent(141, " (");
            __builder.AddContent(142, drug.Country);
            __builder.AddMarkupContent(143, ")\r\n");
            // The price line appears only when a median exists. It is formatted with two decimals
            // in the current culture, for example 1.5 becomes "1.50".
            if (drug.PriceMedian is decimal price)
            {
                __builder.OpenElement(144, "span");
                __builder.AddMarkupContent(146, " · S/ ");
                __builder.AddContent(147, price.ToString("0.00"));
                __builder.AddContent(148, " por unidad (mediana)");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // _orphans is filled only by drug searches of four or more characters, so this heading
        // never appears for shorter queries.
        if (_orphans.Count > 0)
        {
            __builder.AddMarkupContent(149, "<h3 class=\"small\">Medicamentos huérfanos en la Unión Europea y EE. UU.</h3>\r\n                    ");
            __builder.AddMarkupContent(150, "<p class=\"small muted\">Designación de la EMA o la FDA para una enfermedad rara. No significa que tenga registro sanitario en el Perú.</p>");
            foreach (OrphanDrug orphan in _orphans)
                __builder.AddContent(151, OrphanItem(orphan));
        }
    }

    /// <summary>
    /// Writes one card per diagnosis hit. Rare diseases show their ORPHA code badge. Other entries
    /// show their code, coloured by whether it is active.
    /// </summary>
    private void BuildDiagnoses(RenderTreeBuilder __builder, CatalogInfo info)
    {
        for (int i = 0; i < _dx.Count; i++)
        {
            DiagnosisHit hit = _dx[i];
            __builder.OpenElement(152, "div");
            __builder.AddAttribute(153, "class", "dm-card");
            __builder.AddAttribute(154, "style", Stagger(i));
            __builder.OpenElement(156, "div");
            __builder.AddAttribute(157, "class", "dm-title");
            if (hit.IsRareDisease)
            {
                __builder.OpenElement(159, "span");
                __builder.AddAttribute(160, "class", "badge brand");
                __builder.AddContent(162, "ORPHA:");
                __builder.AddContent(163, hit.OrphaCode);
                __builder.CloseElement();
                __builder.AddContent(164, " ");
                __builder.OpenElement(165, "b");
                __builder.AddContent(167, hit.Description);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(168, "span");
                __builder.AddAttribute(169, "class", "badge " + (hit.Active ? "ok" : "bad"));
                __builder.AddContent(171, hit.Code);
                __builder.CloseElement();
                __builder.AddContent(172, " ");
                __builder.OpenElement(173, "b");
                __builder.AddContent(175, hit.Description);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The CIE-10 cross-reference line is shown only for rare diseases that carry at least
            // one code.
            if (hit.IsRareDisease && hit.Cie10Codes is { Count: > 0 } codes)
            {
                __builder.OpenElement(176, "div");
                __builder.AddAttribute(177, "class", "small muted");
                __builder.AddContent(179, "CIE-10 ");
                __builder.AddContent(180, string.Join(", ", codes));
                __builder.CloseElement();
            }
            // Only non-rare codes can be flagged as out of use. Rare-disease hits never show this
            // line.
            if (!hit.IsRareDisease && !hit.Active)
            {
                __builder.AddMarkupContent(181, "<div class=\"small\" style=\"color:var(--bad)\">En desuso (RM 447-2024)</div>");
            }
            if (hit.Synonyms is { Length: > 0 } synonyms)
            {
                __builder.OpenElement(182, "div");
                __builder.AddAttribute(183, "class", "small muted");
                __builder.AddMarkupContent(185, "También: ");
                __builder.AddContent(186, synonyms);
                __builder.CloseElement();
            }
            // Requires both an ORPHA code on the hit and a catalog that contains orphan drugs. The
            // cache then selects one of three states: a button when nothing is cached, an empty
            // message when the cached list is empty, or the list itself.
            if (hit.OrphaCode is int orphaCode && info.OrphanDrugs > 0)
            {
                if (_rareDrugs.TryGetValue(orphaCode, out var rare))
                {
                    if (rare.Count == 0)
                    {
                        __builder.AddMarkupContent(187, "<div class=\"small muted\">Sin medicamentos huérfanos registrados por la EMA o la FDA para esta enfermedad.</div>");
                    }
                    else
                    {
                        __builder.AddMarkupContent(188, "<div class=\"small muted\">Medicamentos huérfanos (EMA/FDA; no implica registro en el Perú):</div>");
                        foreach (OrphanDrug orphan in rare)
                            __builder.AddContent(189, OrphanItem(orphan));
                    }
                }
                else
                {
                    __builder.OpenElement(190, "button");
                    __builder.AddAttribute(191, "class", "btn ghost small");
                    // orphaCode is a pattern variable scoped to this iteration, so each button
                    // loads its own disease's drugs.
                    __builder.AddAttribute(192, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadRareDrugs(orphaCode)));
                    AddIcon(__builder, 194, "rx");
                    __builder.AddMarkupContent(196, " Ver medicamentos huérfanos");
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Each alert is a whole-card link that opens in a new tab. rel="noopener" keeps the opened
    /// page from reaching this window through window.opener.
    /// </summary>
    private void BuildAlerts(RenderTreeBuilder __builder)
    {
        for (int i = 0; i < _alerts.Count; i++)
        {
            DrugAlert alert = _alerts[i];
            __builder.OpenElement(197, "a");
            __builder.AddAttribute(198, "class", "dm-card link");
            __builder.AddAttribute(199, "style", Stagger(i));
            __builder.AddAttribute(200, "href", alert.Url);
            __builder.AddAttribute(201, "target", "_blank");
            __builder.AddAttribute(202, "rel", "noopener");
            __builder.OpenElement(204, "div");
            __builder.AddAttribute(205, "class", "dm-title");
            __builder.OpenElement(207, "span");
            __builder.AddAttribute(208, "class", "badge");
            __builder.AddContent(210, alert.Type);
            __builder.CloseElement();
            __builder.AddContent(211, " ");
            __builder.OpenElement(212, "b");
            __builder.AddContent(214, alert.Title);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(215, "\r\n                        ");
            __builder.OpenElement(216, "div");
            __builder.AddAttribute(217, "class", "small muted");
            __builder.AddContent(219, alert.Date);
            __builder.AddMarkupContent(220, " · ");
            __builder.AddContent(221, alert.Summary);
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Static because it needs only CatalogInfo. It lists the catalog build date, the price period,
    /// the orphan-designation count when there are any, and each attribution followed by ". ".
    /// </summary>
    private static void BuildSources(RenderTreeBuilder __builder, CatalogInfo info)
    {
        __builder.OpenElement(228, "details");
        __builder.AddAttribute(229, "class", "drawer dm-sources");
        __builder.OpenElement(231, "summary");
        __builder.OpenElement(233, "span");
        __builder.AddAttribute(234, "class", "chip-ico");
        AddIcon(__builder, 236, "file");
        __builder.CloseElement();
        __builder.AddContent(238, " Fuentes ");
        __builder.OpenElement(239, "span");
        __builder.AddAttribute(240, "class", "muted small");
        __builder.AddMarkupContent(242, "Catálogo del ");
        __builder.AddContent(243, info.BuildDate);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(244, "\r\n            ");
        __builder.OpenElement(245, "div");
        __builder.AddAttribute(246, "class", "drawer-body small muted");
        __builder.AddMarkupContent(248, "\r\n                DIGEMID (precios ");
        __builder.AddContent(249, info.PricePeriod);
        __builder.AddMarkupContent(250, ", PNUME, SISMED, listas de controlados, alertas, nuevas entidades químicas), CIE-10 MINSA (RM 447-2024).\r\n");
        if (info.OrphanDrugs > 0)
        {
            __builder.OpenElement(251, "span");
            __builder.AddMarkupContent(253, "Medicamentos huérfanos: ");
            // "N0" formats the count with the current culture's group separators and no decimals.
            __builder.AddContent(254, info.OrphanDrugs.ToString("N0"));
            __builder.AddContent(255, " designaciones de la EMA y la FDA. ");
            __builder.CloseElement();
        }
        foreach (string attribution in info.Attributions)
        {
            __builder.OpenElement(256, "span");
            __builder.AddContent(258, attribution);
            __builder.AddContent(259, ". ");
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(260, "                Es información de referencia: verifique siempre la ficha técnica.\r\n            ");
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// A static, reusable fragment used by both BuildDrugs and BuildDiagnoses. Its sequence numbers
    /// start at 0 because a fragment is its own render region. An approved designation shows
    /// "aprobado" in place of its Status.
    /// </summary>
    private static readonly RenderFragment<OrphanDrug> OrphanItem = o => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "dm-card");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "dm-title");
        __builder.OpenElement(4, "span");
        __builder.AddAttribute(5, "class", "badge " + (o.Approved ? "ok" : ""));
        __builder.AddContent(6, o.Region);
        __builder.AddMarkupContent(7, " · ");
        __builder.AddContent(8, o.Approved ? "aprobado" : o.Status);
        __builder.CloseElement();
        __builder.AddMarkupContent(9, "\r\n                ");
        __builder.OpenElement(10, "b");
        __builder.AddContent(11, o.Substance);
        __builder.CloseElement();
        string? trade = o.TradeName;
        // The trade name, DCI and date each appear only when non-null and non-empty. The link, in
        // contrast, appears whenever Url is non-null.
        if (trade is { Length: > 0 })
        {
            __builder.OpenElement(12, "span");
            __builder.AddContent(13, " (");
            __builder.AddContent(14, trade);
            __builder.AddContent(15, ")");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(16, "\r\n            ");
        __builder.OpenElement(17, "div");
        __builder.AddAttribute(18, "class", "small");
        __builder.AddContent(19, o.Condition);
        __builder.CloseElement();
        __builder.AddMarkupContent(20, "\r\n            ");
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "class", "small muted");
        string? dci = o.Dci;
        if (dci is { Length: > 0 })
        {
            __builder.OpenElement(23, "span");
            __builder.AddMarkupContent(24, "DCI en el catálogo peruano: ");
            __builder.AddContent(25, dci);
            __builder.AddMarkupContent(26, " (coincidencia por nombre) · ");
            __builder.CloseElement();
        }
        string? fecha = o.Date;
        if (fecha is { Length: > 0 })
        {
            __builder.OpenElement(27, "span");
            __builder.AddContent(28, "Designado el ");
            __builder.AddContent(29, fecha);
            __builder.CloseElement();
        }
        string? url = o.Url;
        if (url is not null)
        {
            __builder.OpenElement(30, "span");
            __builder.AddMarkupContent(31, " · ");
            __builder.OpenElement(32, "a");
            __builder.AddAttribute(33, "href", url);
            __builder.AddAttribute(34, "target", "_blank");
            __builder.AddAttribute(35, "rel", "noopener");
            __builder.AddContent(36, "ficha EMA");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Fetches up to 30 orphan drugs for one ORPHA code and caches them, which turns the button
    /// into a list on the next render. It returns silently when the search service is gone.
    /// </summary>
    private async Task LoadRareDrugs(int orphaCode)
    {
        ICatalogSearch? cat = Assist.Search;
        if (cat is null) return;
        try { _rareDrugs[orphaCode] = await cat.OrphanDrugsForAsync(orphaCode, 30); }
        catch (HttpRequestException) { _rareDrugs[orphaCode] = Array.Empty<OrphanDrug>(); }
    }

    /// <summary>
    /// Raw text from the box. Search trims it before using it.
    /// </summary>
    private string _q = "";
    private int _tab;                    // 0 medicamentos, 1 diagnósticos, 2 alertas
    private IReadOnlyList<DrugProduct> _drugs = Array.Empty<DrugProduct>();
    private IReadOnlyList<DiagnosisHit> _dx = Array.Empty<DiagnosisHit>();
    private IReadOnlyList<DrugAlert> _alerts = Array.Empty<DrugAlert>();
    private IReadOnlyList<OrphanDrug> _orphans = Array.Empty<OrphanDrug>();
    /// <summary>
    /// Per-disease orphan-drug cache. A missing key means not yet requested, and an empty list
    /// means none were found or the request failed. Search clears it on every run.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<OrphanDrug>> _rareDrugs = new();
    /// <summary>
    /// Holds the active tab plus the first three results, in the form built in Search.
    /// </summary>
    private string _signature = "";      // para el key y que el stagger vuelva a correr
    /// <summary>
    /// Total results shown in the metadata line. For drugs it includes orphan matches.
    /// </summary>
    private int _count;
    /// <summary>
    /// Bumped whenever _signature changes. It is used as the key of the results container.
    /// </summary>
    private int _searchId;
    /// <summary>
    /// Elapsed milliseconds of the last completed search. It is null while the metadata line should
    /// show catalog totals.
    /// </summary>
    private long? _ms;
    private IReadOnlyList<DrugCondition>? _condition;
    /// <summary>
    /// Token source of the newest search. Each run captures its own instance, so older runs can
    /// detect that they were superseded.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// CatalogLoaded lets the page leave the loading notice once the catalog arrives. The
    /// subscription must be undone in Dispose.
    /// </summary>
    protected override void OnInitialized() => Assist.CatalogLoaded += Refresh;

    /// <summary>
    /// Re-runs the current query against the newly selected tab, since result fields for other tabs
    /// are cleared anyway.
    /// </summary>
    private Task Switch(int tab)
    {
        _tab = tab;
        return Search();
    }

    /// <summary>
    /// Runs one query for the active tab and stores its results. Overlapping calls are possible
    /// while typing. Cancelling the previous source, and checking the captured cts after the
    /// awaits, ensures only the newest run writes results.
    /// </summary>
    private async Task Search()
    {
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        var q = _q.Trim();
        // Results are cleared before the length check. A query under two characters therefore
        // leaves empty results with _ms null.
        _drugs = Array.Empty<DrugProduct>();
        _dx = Array.Empty<DiagnosisHit>();
        _alerts = Array.Empty<DrugAlert>();
        _orphans = Array.Empty<OrphanDrug>();
        _rareDrugs.Clear();
        _condition = null;
        _count = 0;
        _ms = null;
        // Length is measured after trimming, so " a " counts as one character and returns here.
        if (q.Length < 2 || Assist.Search is not ICatalogSearch cat) return;

        var sw = Stopwatch.StartNew();
        try
        {
            switch (_tab)
            {
                case 0:
                    var drugs = await cat.SearchDrugsAsync(q, 40, cts.Token);
                    // Ampliación en línea: si la palabra coincide con el nombre de una sustancia
                    // registrada por la EMA/FDA, se listan —aunque el catálogo peruano no las
                    // traiga, que suele ser el caso (p. ej. "avutometinib")—. Los genéricos no
                    // se ocultan: conviviendo se ven ambas denominaciones.
                    var dci = drugs.FirstOrDefault()?.Dci;
                    // Only the first drug's DCI drives the condition lookup. When there are no
                    // drugs, no lookup is made.
                    var condition = dci is null ? null : await cat.ConditionForAsync(dci, cts.Token);
                    // Orphan designations are searched only for queries of at least four
                    // characters. Up to 20 are requested when no drug matched, otherwise 6.
                    // Example: "pana" with five drug hits asks for at most 6.
                    var orphans = q.Length >= 4
                        ? await cat.SearchOrphanDrugsAsync(q, drugs.Count == 0 ? 20 : 6, cts.Token)
                        : Array.Empty<OrphanDrug>();
                    // Checked after all awaits, so a superseded run leaves the newer run's fields
                    // untouched.
                    if (cts.IsCancellationRequested) return;
                    _drugs = drugs;
                    _count = _drugs.Count + orphans.Count;
                    _condition = condition;
                    _orphans = orphans;
                    break;
                case 1:
                    var dxs = await cat.SearchDiagnosesAsync(q, 40, cts.Token);
                    if (cts.IsCancellationRequested) return;
                    _dx = dxs;
                    _count = _dx.Count;
                    break;
                default:
                    var alerts = await cat.AlertsForAsync(q, 30, cts.Token);
                    if (cts.IsCancellationRequested) return;
                    _alerts = alerts;
                    _count = _alerts.Count;
                    break;
            }
        }
        catch (Exception) when (cts.IsCancellationRequested) { return; }
        catch (HttpRequestException) { return; }

        // The timing covers every await in the chosen branch, including the condition and orphan
        // lookups.
        _ms = sw.ElapsedMilliseconds;
        // Example: on tab 2 with alert titles A, B and C first, the signature is "2|A|B|C".
        var sig = _tab + "|" + _tab switch
        {
            0 => string.Join("|", _drugs.Take(3).Select(x => x.Brand + x.Presentation)),
            1 => string.Join("|", _dx.Take(3).Select(x => x.Code + x.Description)),
            _ => string.Join("|", _alerts.Take(3).Select(x => x.Title)),
        };
        // Bumping the key only on change keeps the existing cards, and their finished stagger,
        // when another keystroke returns the same top three.
        if (sig != _signature) { _signature = sig; _searchId++; }
    }

    /// <summary>
    /// Maps the three known condition codes to labels. Every other value, including unexpected
    /// ones, reads "Con receta".
    /// </summary>
    private static string ConditionLabel(string c) => c switch
    {
        "receta_especial" => "Receta especial",
        "receta_retenida" => "Receta retenida",
        "venta_libre" => "Venta sin receta",
        _ => "Con receta",
    };

    /// <summary>
    /// The event may be raised outside the renderer's context. InvokeAsync marshals StateHasChanged
    /// back onto it.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribing stops the service from calling Refresh on a disposed page. Cancelling makes
    /// any in-flight search return without writing results.
    /// </summary>
    public void Dispose()
    {
        Assist.CatalogLoaded -= Refresh;
        _cts?.Cancel();
    }
}
