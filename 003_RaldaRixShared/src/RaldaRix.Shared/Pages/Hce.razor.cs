/*
 * A Blazor page at /hce, built by hand with a RenderTreeBuilder, that shows a signing request
 * driven by the injected HceSigningFlow. BuildRenderTree picks one Render method based on
 * Flow.Stage, or shows a fixed notice when the host cannot sign locally. On init the page
 * subscribes to change events from the flow, the signing session, the renewal service and the link
 * service, and re-renders through InvokeAsync. When a link arrives or the flow changes, it tries
 * to open a pending request. The request's state lives in the flow and is read on every render.
 * The page keeps only a per-job acknowledgement flag, which is cleared when the flow's job id
 * changes, and Dispose removes the same four handlers.
 */
using RaldaRix.Core.Integration;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Pages;

/// <summary>
/// Vista del pedido de firma de la historia clínica: recibe los documentos,
/// deja que el doctor los revise y los firme con <b>su</b> firma,
/// y los devuelve firmados a quien pidió la firma.
///
/// <para>Si llega otro pedido mientras se firma, no se descarta: queda pendiente
/// y se ofrece al terminar.</para>
/// </summary>
[Route("/hce")]
public class Hce : ComponentBase, IDisposable
{
    /// <summary>
    /// Blazor sets [Inject] properties before OnInitializedAsync runs, so the null! initialisers
    /// only silence nullable warnings. Every other member here assumes these six services are
    /// present.
    /// </summary>
    [Inject] private RenewalService Renewal { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IPlatformHost Host { get; set; } = null!;
    [Inject] private SigningSession Session { get; set; } = null!;
    [Inject] private IIncomingLinkService Links { get; set; } = null!;
    [Inject] private HceSigningFlow Flow { get; set; } = null!;

    /// <summary>El doctor reconoce que el pedido venía por otra firma.</summary>
    private bool _ackMismatch;

    /// <summary>Pedido que se está mostrando, para reiniciar el reconocimiento al cambiar.</summary>
    private string? _jobId;

    /// <summary>
    /// Sequence numbers tell the Blazor diff which code position produced each frame, so each
    /// literal must stay constant and unique within its render path. Each Render method uses its
    /// own range (10s, 20s, 40s, 70s, 110–243, 250–344), so switching stages never reuses a
    /// position from another branch.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Pedido de firma · RaldaRix")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "stage hce");
        // When the host cannot sign locally, Flow.Stage is ignored entirely and only the remote
        // notice is drawn inside the wrapper div.
        if (!Host.CanSignLocally)
        {
            RenderRemote(builder);
        }
        else
        {
            // Review, Signing and Uploading share one view, and RenderReview uses the stage to
            // disable its controls. A stage not listed here leaves the wrapper div empty.
            switch (Flow.Stage)
            {
                case HceStage.Idle:
                    RenderIdle(builder);
                    break;
                case HceStage.Loading:
                    RenderLoading(builder);
                    break;
                case HceStage.Failed:
                    RenderFailed(builder);
                    break;
                case HceStage.Review:
                case HceStage.Signing:
                case HceStage.Uploading:
                    RenderReview(builder);
                    break;
                case HceStage.Done:
                    RenderDone(builder);
                    break;
            }
        }
        builder.CloseElement();
    }

    // En este equipo no se puede firmar: la firma solo se hace en la app de escritorio.
    private void RenderRemote(RenderTreeBuilder builder)
    {
        // AddIcon takes two sequence numbers (14 and 15), which is why the next content starts at
        // 16. The same gap appears after every AddIcon call in this file.
        builder.OpenElement(10, "header");
        builder.AddAttribute(11, "class", "stage-head");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "eyebrow");
        AddIcon(builder, 14, "pen");
        builder.AddContent(16, " Pedido de firma");
        builder.CloseElement();
        builder.AddMarkupContent(17, "<h1>Se firma en su equipo</h1>");
        builder.AddMarkupContent(18, "<p class=\"stage-sub\">Los pedidos de firma de su historia clínica se abren en la app de RaldaRix para Windows, porque su firma nunca sale de su equipo.</p>");
        builder.CloseElement();
    }

    private void RenderIdle(RenderTreeBuilder builder)
    {
        builder.OpenElement(20, "header");
        builder.AddAttribute(21, "class", "stage-head");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "eyebrow");
        AddIcon(builder, 24, "pen");
        builder.AddContent(26, " Pedido de firma");
        builder.CloseElement();
        builder.AddMarkupContent(27, "<h1>No hay pedidos de firma</h1>");
        builder.AddMarkupContent(28, "<p class=\"stage-sub\">Cuando pulse «Firmar con RaldaRix» en su historia clínica, RaldaRix se abrirá aquí con los documentos.</p>");
        // The idle state has no flow actions; its only control is a plain relative link to the
        // connected-systems section of the home page.
        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "stage-actions");
        builder.OpenElement(31, "a");
        builder.AddAttribute(32, "class", "btn");
        builder.AddAttribute(33, "href", "inicio#sistemas");
        AddIcon(builder, 34, "external");
        builder.AddContent(36, " Sistemas conectados");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLoading(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "section");
        builder.AddAttribute(41, "class", "hce-card glass strong fade-in");
        builder.AddAttribute(42, "aria-live", "polite");
        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "eyebrow");
        AddIcon(builder, 45, "download");
        builder.AddContent(47, " Pedido de firma");
        builder.CloseElement();
        builder.AddMarkupContent(48, "<h1 class=\"hce-title\">Recibiendo los documentos…</h1>");
        builder.OpenElement(49, "p");
        builder.AddAttribute(50, "class", "muted");
        builder.AddContent(51, "Desde ");
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "mono");
        // The origin may not be known yet while loading, so a generic phrase stands in when
        // Flow.Origin is null.
        builder.AddContent(54, Flow.Origin ?? "su historia clínica");
        builder.CloseElement();
        builder.AddContent(55, ", por conexión segura.");
        builder.CloseElement();
        builder.AddMarkupContent(56, "<div class=\"progress hce-progress\"><div class=\"indeterminate\"></div></div>");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "hce-actions");
        builder.OpenElement(59, "button");
        builder.AddAttribute(60, "class", "btn ghost");
        // Cancel is the only action offered while documents are being received. The resulting
        // stage change reaches the page through Flow.Changed, not through this callback.
        builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flow.Cancel()));
        AddIcon(builder, 62, "x");
        builder.AddContent(64, " Cancelar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFailed(RenderTreeBuilder builder)
    {
        builder.OpenElement(70, "section");
        builder.AddAttribute(71, "class", "hce-card glass strong fade-in");
        builder.OpenElement(72, "span");
        builder.AddAttribute(73, "class", "eyebrow");
        AddIcon(builder, 74, "alert");
        builder.AddContent(76, " Pedido de firma");
        builder.CloseElement();
        builder.AddMarkupContent(77, "<h1 class=\"hce-title\">No se pudo abrir el pedido</h1>");
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "alert bad");
        AddIcon(builder, 80, "alert");
        builder.AddContent(82, " ");
        builder.OpenElement(83, "div");
        // Flow.Error is shown as plain text content, so the renderer escapes it instead of
        // treating it as markup.
        builder.AddContent(84, Flow.Error);
        builder.CloseElement();
        builder.CloseElement();

        // El pedido vino de una historia clínica que el doctor no agregó.
        if (Flow.UntrustedOrigin is { } origin)
        {
            builder.OpenElement(85, "p");
            builder.AddAttribute(86, "class", "small muted hce-text");
            builder.AddMarkupContent(87, "Por seguridad, RaldaRix solo acepta pedidos de las historias clínicas que usted agregó en <b>Sistemas conectados</b>. Si ");
            builder.OpenElement(88, "span");
            builder.AddAttribute(89, "class", "mono");
            builder.AddContent(90, origin);
            builder.CloseElement();
            builder.AddMarkupContent(91, " es la historia clínica de su consultorio, escriba esa dirección allí y vuelva a pulsar «Firmar con RaldaRix».");
            builder.CloseElement();
        }

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "hce-actions");
        // UntrustedOrigin is checked a second time so the connected-systems button appears only
        // for a rejected origin. The Close button below is rendered in every failure.
        if (Flow.UntrustedOrigin != null)
        {
            builder.OpenElement(94, "a");
            builder.AddAttribute(95, "class", "btn primary");
            builder.AddAttribute(96, "href", "inicio#sistemas");
            // The anchor navigates through its href and also resets the flow with
            // restorePendingLink set to true, the same reset that the Close button performs.
            builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flow.Reset(restorePendingLink: true)));
            AddIcon(builder, 98, "external");
            builder.AddContent(100, " Ir a Sistemas conectados");
            builder.CloseElement();
        }
        builder.OpenElement(101, "button");
        builder.AddAttribute(102, "class", "btn ghost");
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flow.Reset(restorePendingLink: true)));
        AddIcon(builder, 104, "x");
        builder.AddContent(106, " Cerrar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Revisión de los documentos, y el avance mientras se firman y se envían.</summary>
    private void RenderReview(RenderTreeBuilder builder)
    {
        // This view assumes Job is set in the Review, Signing and Uploading stages, and reads
        // job.ExpiresAt and other fields directly.
        var job = Flow.Job!;
        var docs = Flow.Documents;
        var count = docs.Count;
        // busy is true in Signing and Uploading. It disables the Ver buttons, the acknowledgement
        // checkbox, the sign button and the No firmar button.
        var busy = Flow.Stage != HceStage.Review;
        // When the renewal service reports SignedPdf as disabled, the sign button is disabled and
        // a PausedNote is shown next to it. Viewing and cancelling still work.
        var paused = !Renewal.IsEnabled(Feature.SignedPdf);
        // Acknowledgement is required only when a session is open, its signer differs from the
        // request and the box is unchecked. For example, an open session for another doctor with
        // the box unchecked gives true and blocks signing; checking the box makes it false on the
        // next render.
        var mustAck = Session.IsOpen && !Flow.SignerMatches && !_ackMismatch;

        builder.OpenElement(110, "section");
        builder.AddAttribute(111, "class", "hce-card glass strong fade-in");
        builder.OpenElement(112, "span");
        builder.AddAttribute(113, "class", "eyebrow");
        AddIcon(builder, 114, "pen");
        builder.AddContent(116, " Pedido de firma");
        builder.CloseElement();
        builder.OpenElement(117, "h1");
        builder.AddAttribute(118, "class", "hce-title");
        builder.AddContent(119, Flow.RequesterName);
        builder.AddContent(120, " pide firmar ");
        builder.AddContent(121, CountLabel(count));
        builder.CloseElement();

        builder.OpenElement(122, "p");
        builder.AddAttribute(123, "class", "muted small hce-from");
        builder.AddContent(124, "Desde ");
        builder.OpenElement(125, "span");
        builder.AddAttribute(126, "class", "mono");
        builder.AddContent(127, Flow.Origin);
        builder.CloseElement();
        // The sender segment appears only when Requester and its User are non-null and User is a
        // non-empty string.
        if (job.Requester?.User is { Length: > 0 } user)
        {
            builder.OpenElement(128, "span");
            builder.AddContent(129, " · enviado por ");
            builder.AddContent(130, user);
            builder.CloseElement();
        }
        builder.OpenElement(131, "span");
        builder.AddContent(132, " · vence a las ");
        // The expiry is converted to the machine's local time and formatted on a 24-hour clock,
        // for example 14:05.
        builder.AddContent(133, job.ExpiresAt.ToLocalTime().ToString("HH:mm"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(134, "ul");
        builder.AddAttribute(135, "class", "doc-list hce-docs");
        // Each iteration reuses sequence numbers 136–164, so the diff matches list items by their
        // position in Flow.Documents.
        foreach (var doc in docs)
        {
            builder.OpenElement(136, "li");
            builder.OpenElement(137, "span");
            builder.AddAttribute(138, "class", "chip-ico hce-ico");
            AddIcon(builder, 139, IconOf(doc.Source));
            builder.CloseElement();
            builder.OpenElement(142, "span");
            builder.AddAttribute(143, "class", "hce-doc");
            builder.OpenElement(144, "b");
            builder.AddAttribute(145, "class", "name");
            builder.AddAttribute(146, "title", doc.Title);
            builder.AddContent(147, doc.Title);
            builder.CloseElement();
            builder.OpenElement(148, "span");
            builder.AddAttribute(149, "class", "muted small");
            builder.AddContent(150, KindOf(doc.Source));
            // The patient name is appended only when the document carries a patient; otherwise an
            // empty string is added.
            builder.AddContent(151, doc.Source.Patient is { } patient ? " · " + patient.FullName : "");
            builder.AddContent(152, " · N.° ");
            builder.OpenElement(153, "span");
            builder.AddAttribute(154, "class", "mono");
            builder.AddContent(155, doc.VerificationId);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(157, "button");
            builder.AddAttribute(158, "class", "btn small");
            builder.AddAttribute(159, "disabled", busy);
            builder.AddAttribute(160, "title", "Ver el documento antes de firmar");
            // The lambda captures the current loop variable, and C# gives each foreach iteration
            // its own variable. Each Ver button therefore previews its own document.
            builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Preview(doc)));
            AddIcon(builder, 162, "file");
            builder.AddContent(164, " Ver");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // With no session open, the user sees a prompt to open a signature, and the action bar
        // offers Abrir mi firma instead of the sign button.
        if (!Session.IsOpen)
        {
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "alert info hce-gap");
            AddIcon(builder, 172, "key");
            builder.AddContent(174, " ");
            builder.AddMarkupContent(175, "<div>Para firmar, abra su firma (certificado o DNIe). Este pedido lo espera aquí.</div>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(176, "p");
            builder.AddAttribute(177, "class", "small hce-signer");
            builder.AddContent(178, "Firmará como ");
            builder.OpenElement(179, "b");
            builder.AddContent(180, Session.SignerName);
            builder.CloseElement();
            builder.AddContent(181, " ");
            builder.OpenElement(182, "span");
            builder.AddAttribute(183, "class", "muted");
            builder.AddContent(184, "· ");
            builder.AddContent(185, Session.Source);
            builder.CloseElement();
            builder.CloseElement();

            // La firma abierta no es la del médico del pedido: hay que reconocerlo para firmar.
            if (!Flow.SignerMatches)
            {
                builder.OpenElement(186, "div");
                builder.AddAttribute(187, "class", "alert warn hce-gap");
                AddIcon(builder, 188, "alert");
                builder.AddContent(190, " ");
                builder.OpenElement(191, "div");
                builder.AddContent(192, "El pedido es para ");
                builder.OpenElement(193, "b");
                // Prescriber may be null, in which case the bold element is rendered empty.
                builder.AddContent(194, job.Prescriber?.FullName);
                builder.CloseElement();
                builder.AddContent(195, ", pero la firma abierta es de ");
                builder.OpenElement(196, "b");
                builder.AddContent(197, Session.SignerName);
                builder.CloseElement();
                builder.AddContent(198, ". ");
                builder.OpenElement(199, "label");
                builder.AddAttribute(200, "class", "check hce-ack");
                builder.OpenElement(201, "input");
                builder.AddAttribute(202, "type", "checkbox");
                builder.AddAttribute(203, "disabled", busy);
                // The checkbox is bound by hand. FormatValue writes the current flag, the binder
                // stores the new value in _ackMismatch, and because the callback targets this
                // component, the page re-renders and mustAck is recomputed.
                builder.AddAttribute(204, "checked", BindConverter.FormatValue(_ackMismatch));
                builder.AddAttribute(205, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => _ackMismatch = value, _ackMismatch));
                // SetUpdatesAttributeName tells the renderer that onchange updates the checked
                // attribute, so the DOM value and the render tree stay in step.
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddContent(206, " Revisé los documentos y firmo yo");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // During review, an error from a failed sign or upload is shown above the actions instead
        // of switching to a separate view.
        if (Flow.Error != null)
        {
            builder.OpenElement(207, "div");
            builder.AddAttribute(208, "class", "alert bad hce-gap");
            AddIcon(builder, 209, "alert");
            builder.AddContent(211, " ");
            builder.OpenElement(212, "div");
            builder.AddContent(213, Flow.Error);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Links.HasPending reflects another request that arrived during this one. The page only
        // shows the note; the request is opened later by AutoStartAsync or NextRequest.
        if (Links.HasPending)
        {
            builder.OpenElement(214, "p");
            builder.AddAttribute(215, "class", "small muted hce-note");
            AddIcon(builder, 216, "info");
            builder.AddContent(218, " Llegó otro pedido de firma: se abrirá al terminar este.");
            builder.CloseElement();
        }

        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "action-bar hce-bar");
        if (!Session.IsOpen)
        {
            builder.OpenElement(221, "button");
            builder.AddAttribute(222, "class", "btn primary big glow pulse");
            // The request is not cleared before navigating away to open the signature. The volver
            // query carries /hce as the return path.
            builder.AddAttribute(223, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("mi-firma?volver=/hce")));
            AddIcon(builder, 224, "key");
            builder.AddContent(226, " Abrir mi firma");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(227, "button");
            // The pulse animation is dropped while busy; the trailing space left in the class
            // string has no effect.
            builder.AddAttribute(228, "class", "btn primary big glow " + (busy ? "" : "pulse"));
            // The button is disabled by any one of four conditions: busy, the feature paused,
            // acknowledgement pending, or an empty document list. For example, a job with zero
            // documents can never be signed from here.
            builder.AddAttribute(229, "disabled", busy || paused || mustAck || count == 0);
            // The callback captures the count rendered in this frame and hands it to SignAsync; it
            // does not re-read the documents at click time.
            builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Sign(count)));
            AddIcon(builder, 231, "pen");
            builder.AddContent(233, " ");
            // The label follows the stage, so the same button shows progress while signing or
            // uploading. In Review it shows the number of documents, for example Firmar 3.
            builder.AddContent(234, Flow.Stage switch
            {
                HceStage.Signing => "Firmando…",
                HceStage.Uploading => "Enviando a la historia clínica…",
                _ => $"Firmar {count}",
            });
            builder.CloseElement();
            if (paused)
            {
                builder.OpenComponent<PausedNote>(235);
                builder.CloseComponent();
            }
        }
        builder.AddMarkupContent(236, "<span class=\"spacer\"></span>");
        builder.OpenElement(237, "button");
        builder.AddAttribute(238, "class", "btn ghost");
        builder.AddAttribute(239, "disabled", busy);
        builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flow.Cancel()));
        AddIcon(builder, 241, "x");
        builder.AddContent(243, " No firmar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Resultado del pedido: qué se firmó, si se devolvió y dónde quedaron las copias.</summary>
    private void RenderDone(RenderTreeBuilder builder)
    {
        // signed counts only the outcomes marked Signed, so failed documents do not count toward
        // the title or the saved-copies note.
        var signed = Flow.Outcomes.Count(o => o.Signed);

        builder.OpenElement(250, "section");
        builder.AddAttribute(251, "class", "hce-card glass strong fade-in");
        builder.OpenElement(252, "span");
        builder.AddAttribute(253, "class", "eyebrow");
        AddIcon(builder, 254, "check");
        builder.AddContent(256, " Pedido de firma");
        builder.CloseElement();
        builder.OpenElement(257, "h1");
        builder.AddAttribute(258, "class", "hce-title");
        // Zero gives a fixed sentence. One gives Capital("1 documento") + " firmado", which is "1
        // documento firmado"; three give "3 documentos firmados". Capital leaves a leading digit
        // unchanged.
        builder.AddContent(259, signed == 0
            ? "No se firmó ningún documento"
            : Capital(CountLabel(signed)) + " firmado" + (signed == 1 ? "" : "s"));
        builder.CloseElement();

        // A successful upload takes precedence over UploadError. When neither is set, no status
        // alert is drawn.
        if (Flow.Uploaded)
        {
            builder.OpenElement(260, "div");
            builder.AddAttribute(261, "class", "alert ok");
            AddIcon(builder, 262, "check");
            builder.AddContent(264, " ");
            builder.OpenElement(265, "div");
            builder.AddContent(266, "Se devolvieron a ");
            builder.OpenElement(267, "b");
            builder.AddContent(268, Flow.RequesterName);
            builder.CloseElement();
            builder.AddContent(269, ". Ya puede volver a su historia clínica.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Flow.UploadError != null)
        {
            builder.OpenElement(270, "div");
            builder.AddAttribute(271, "class", "alert warn");
            AddIcon(builder, 272, "alert");
            builder.AddContent(274, " ");
            builder.OpenElement(275, "div");
            builder.AddContent(276, Flow.UploadError);
            // The note about local copies is added only when at least one document was signed.
            if (signed > 0)
            {
                builder.AddMarkupContent(277, "<span> Las copias firmadas quedaron guardadas en su equipo.</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(278, "ul");
        builder.AddAttribute(279, "class", "doc-list hce-docs");
        foreach (var outcome in Flow.Outcomes)
        {
            builder.OpenElement(280, "li");
            builder.OpenElement(281, "span");
            builder.AddAttribute(282, "class", "chip-ico hce-ico " + (outcome.Signed ? "grad" : ""));
            AddIcon(builder, 283, outcome.Signed ? "check" : "alert");
            builder.CloseElement();
            builder.OpenElement(285, "span");
            builder.AddAttribute(286, "class", "hce-doc");
            builder.OpenElement(287, "b");
            builder.AddAttribute(288, "class", "name");
            builder.AddAttribute(289, "title", outcome.Title);
            builder.AddContent(290, outcome.Title);
            builder.CloseElement();
            if (outcome.Signed)
            {
                builder.OpenElement(291, "span");
                builder.AddAttribute(292, "class", "muted small");
                builder.AddContent(293, "N.° ");
                builder.OpenElement(294, "span");
                builder.AddAttribute(295, "class", "mono");
                builder.AddContent(296, outcome.VerificationId);
                builder.CloseElement();
                builder.CloseElement();
                // The registry badge appears only for signed outcomes that carry a registry entry.
                // Unsigned outcomes show their error text instead.
                if (outcome.Registry != null)
                {
                    builder.OpenElement(297, "span");
                    builder.OpenComponent<RegistryBadge>(298);
                    builder.AddComponentParameter(299, "Entry", outcome.Registry);
                    builder.CloseComponent();
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(300, "span");
                builder.AddAttribute(301, "class", "small hce-err");
                builder.AddContent(302, outcome.Error);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The Open and Folder/Share buttons depend only on SavedPath being non-null, not on
            // whether the outcome is marked Signed.
            if (outcome.SavedPath is { } path)
            {
                builder.OpenElement(303, "span");
                builder.AddAttribute(304, "class", "hce-btns");
                builder.OpenElement(305, "button");
                builder.AddAttribute(306, "class", "btn small");
                builder.AddAttribute(307, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.OpenFileAsync(path)));
                AddIcon(builder, 308, "file");
                builder.AddContent(310, " Abrir");
                builder.CloseElement();
                builder.AddContent(311, " ");
                builder.OpenElement(312, "button");
                builder.AddAttribute(313, "class", "btn small ghost");
                builder.AddAttribute(314, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Host.RevealAsync(path)));
                // The icon and label both follow Host.CanRevealFolder, so the same RevealAsync
                // call is presented as opening a folder or as sharing.
                AddIcon(builder, 315, Host.CanRevealFolder ? "folder" : "share");
                builder.AddContent(317, " ");
                builder.AddContent(318, Host.CanRevealFolder ? "Carpeta" : "Compartir");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (Links.HasPending)
        {
            builder.OpenElement(320, "p");
            builder.AddAttribute(321, "class", "small muted hce-note");
            AddIcon(builder, 322, "info");
            builder.AddContent(324, " Llegó otro pedido de firma.");
            builder.CloseElement();
        }

        builder.OpenElement(325, "div");
        builder.AddAttribute(326, "class", "hce-actions");
        // Opening the other request goes through NextRequest, which resets this flow before
        // starting the pending one.
        if (Links.HasPending)
        {
            builder.OpenElement(327, "button");
            builder.AddAttribute(328, "class", "btn primary");
            builder.AddAttribute(329, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NextRequest()));
            AddIcon(builder, 330, "arrow");
            builder.AddContent(332, " Abrir el otro pedido");
            builder.CloseElement();
        }
        if (Flow.CanRetryUpload)
        {
            builder.OpenElement(333, "button");
            builder.AddAttribute(334, "class", "btn primary");
            builder.AddAttribute(335, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Flow.RetryUploadAsync()));
            AddIcon(builder, 336, "upload");
            builder.AddContent(338, " Reintentar envío");
            builder.CloseElement();
        }
        builder.OpenElement(339, "button");
        // Listo is the primary button unless an upload retry is offered, in which case it drops to
        // a ghost style.
        builder.AddAttribute(340, "class", "btn " + (Flow.CanRetryUpload ? "ghost" : "primary"));
        builder.AddAttribute(341, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Finish()));
        AddIcon(builder, 342, "check");
        builder.AddContent(344, " Listo");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>Agrega un ícono; ocupa el número de secuencia dado y el siguiente.</summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name)
    {
        // The Icon component gets its Name parameter at sequence + 1. Callers must therefore leave
        // that number unused; most of them skip two.
        builder.OpenComponent<Icon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // El primer pedido que llega se abre solo: el doctor ya pidió firmar allá.
        Flow.Changed += OnFlowChanged;
        Session.Changed += Refresh;
        Renewal.Changed += Refresh;
        Links.Received += OnLink;
        await AutoStartAsync();
    }

    /// <summary>
    /// Abre el pedido recibido al entrar a esta pantalla, o al llegar uno, siempre que
    /// no se esté recibiendo, firmando o enviando otro.
    /// </summary>
    private async Task<bool> AutoStartAsync()
    {
        // Only Idle, Review and Failed allow a new request to start; Loading, Signing, Uploading
        // and Done leave the current one in place. Without local signing, nothing starts. The
        // result reports whether TryStartPendingAsync opened one.
        if (Host.CanSignLocally && Flow.Stage is HceStage.Idle or HceStage.Review or HceStage.Failed)
        {
            return await Flow.TryStartPendingAsync();
        }
        return false;
    }

    // El estado del flujo cambió (llegó aviso, firmó, envió).
    private void OnFlowChanged()
    {
        // The acknowledgement belongs to one job. When the job id changes, including to null, the
        // flag is cleared so a new request must be acknowledged again. The same job keeps its
        // flag.
        if (Flow.Job?.JobId != _jobId)
        {
            _jobId = Flow.Job?.JobId;
            _ackMismatch = false;
        }
        // Flow events may be raised off the renderer's synchronization context. InvokeAsync moves
        // StateHasChanged and the auto-start there.
        InvokeAsync(async () =>
        {
            StateHasChanged();
            // Si ya hay otro pedido recibido, se abre en cuanto la pantalla lo permite.
            if (Links.HasPending)
            {
                // A pending link that arrived while the page was busy is picked up here once the
                // flow reaches a stage that AutoStartAsync accepts, such as Review after a cancel
                // or Failed.
                await AutoStartAsync();
            }
        });
    }

    // Llegó un pedido de firma.
    private void OnLink() => InvokeAsync(async () =>
    {
        // When a request is opened, the flow's own change event has already caused a render, so
        // the extra StateHasChanged is skipped. Otherwise the page re-renders to show the pending
        // note.
        if (await AutoStartAsync())
        {
            return; // StateHasChanged ya se disparó al abrirse
        }
        StateHasChanged();
    });

    /// <summary>
    /// Session and renewal changes only need a re-render, marshalled onto the renderer through
    /// InvokeAsync.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    private async Task Sign(int shownCount) => await Flow.SignAsync(shownCount);

    /// <summary>
    /// The flow prepares a file for the document. When it returns null, nothing is opened, and any
    /// error is left to the flow's state.
    /// </summary>
    private async Task Preview(PreparedDocument p)
    {
        var path = await Flow.PreviewFileAsync(p);
        if (path != null)
        {
            await Host.OpenFileAsync(path);
        }
    }

    private async Task NextRequest()
    {
        // The reset runs before the start, and TryStartPendingAsync is called directly, bypassing
        // AutoStartAsync's stage check; this button is only shown in the Done view.
        Flow.Reset(restorePendingLink: true);
        await Flow.TryStartPendingAsync();
    }

    private void Finish()
    {
        // Resetting before navigating leaves any pending link in the flow, so it can be opened on
        // a later visit to this page.
        Flow.Reset(restorePendingLink: true);
        Nav.NavigateTo("inicio");
    }

    /// <summary>
    /// Only 1 takes the singular; 0 gives "0 documentos".
    /// </summary>
    private static string CountLabel(int n) => n == 1 ? "1 documento" : $"{n} documentos";

    private static string Capital(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>
    /// Types other than the two literals, including null, fall through to the generic file icon.
    /// </summary>
    private static string IconOf(JobDocument d) => d.Type switch
    {
        "receta" => "rx",
        "descanso" => "bed",
        _ => "file",
    };

    /// <summary>Cómo aparecerá cada documento al firmarse.</summary>
    private static string KindOf(JobDocument d) => d.Type switch
    {
        "receta" => "Receta (diseño RaldaRix)",
        "descanso" => "Descanso médico (diseño RaldaRix)",
        _ => "PDF de la historia clínica",
    };

    public void Dispose()
    {
        // Each handler attached in OnInitializedAsync is removed here, so the injected services no
        // longer hold references to this page once it is disposed.
        Flow.Changed -= OnFlowChanged;
        Session.Changed -= Refresh;
        Renewal.Changed -= Refresh;
        Links.Received -= OnLink;
    }
}
