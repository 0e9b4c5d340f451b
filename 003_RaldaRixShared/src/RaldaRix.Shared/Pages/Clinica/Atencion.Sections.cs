using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages.Clinica;

/// <summary>
/// Lo que la atención usa y ninguna otra pieza tenía: quién puede escribir, la llamada en
/// curso, los grupos y secciones (cabeceras, «puertas» de llenar o subir, la tira de archivos)
/// y el envío de documentos al paciente por la videollamada.
/// </summary>
public partial class Atencion
{
    /// <summary>
    /// GroupHead indexes this array by group number, so any group outside 0..2 throws. The order
    /// here decides which title each group gets.
    /// </summary>
    private static readonly string[] GroupTitles = { "Mi paciente", "Consulta y diagnóstico", "Firmar y cerrar" };

    /// <summary>
    /// This is the date on the local clock, not UTC.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>Puede escribir en la atención: su perfil atiende.</summary>
    private bool CanWrite => Clinic.User is not null && Clinic.Can(ClinicAction.WriteEncounter);

    /// <summary>La videollamada en curso es la de esta atención.</summary>
    private bool InThisCall => _e is not null && Video.IsActive && Video.ClinicEncounterId == _e.Id;

    private static string AppendLine(string? cur, string text) => AppendText(cur, text);

    /// <summary>Si la sección admite archivos subidos.</summary>
    private static bool CanUploadIn(int section) => ClinicUploads.OptionsFor(section).Count > 0;

    /// <summary>Lo emitido aquí se puede mandar al paciente mientras la llamada lo permita.</summary>
    private bool CanSendInCall(PatientDocument d) => InThisCall && Video.CanSendDocuments && !d.Uploaded;

    private static string DocState(PatientDocument d) => ClinicUploads.StateOf(d);

    /// <summary>
    /// Only one send can run at a time. _sending holds the document id until finally clears it, so
    /// a second click during a send returns at once. A missing file, a read error or a failure from
    /// the call ends as a message in _sendMsg instead of an exception. Only documents that arrived
    /// enter _sentDocs.
    /// </summary>
    private async Task SendToPatient(PatientDocument d)
    {
        if (_sending is not null) return;
        _sending = d.Id;
        // The previous result is cleared so it is not shown while the new send is running.
        _sendMsg = null;
        try
        {
            var path = await Clinic.Store.GetDocumentPathAsync(Clinic.Actor, d.Id);
            if (path is null) { _sendOk = false; _sendMsg = "El archivo ya no está en la carpeta de la HCE."; return; }
            var pdf = await File.ReadAllBytesAsync(path);
            // The verification link is sent only when the document has a VerificationId; otherwise
            // null is passed.
            var url = d.VerificationId is { } id ? VerificationIds.Url(Profiles.Current.VerificationBaseUrl, id) : null;
            // An empty FileName falls back to the title plus ".pdf", so a title of "Receta" is
            // sent as "Receta.pdf".
            var result = await Video.SendDocumentAsync(pdf, d.FileName.Length > 0 ? d.FileName : d.Title + ".pdf",
                d.Kind == PatientDocumentKind.Receta, url, _openedAt, d.Signed, "hce");
            _sendOk = result.Ok;
            if (result.Ok) _sentDocs.Add(d.Id);
            _sendMsg = result.Ok ? "«" + d.Title + "» llegó al paciente." : "No llegó: " + (result.Error ?? "la llamada no respondió.");
        }
        catch (Exception ex) when (ex is ClinicException or IOException or InvalidOperationException)
        {
            _sendOk = false;
            _sendMsg = "No se pudo enviar: " + ex.Message;
        }
        finally { _sending = null; }
    }

    /// <summary>Lo que dijo el botón de compartir (copiado, abierto en WhatsApp…).</summary>
    private void SaidAboutSharing(string text)
    {
        // Messages from the share button use the success tone, not the error tone.
        _sendOk = true;
        _sendMsg = text;
    }

    /// <summary>
    /// En teleconsulta no se emite un medicamento de receta especial (estupefacientes y
    /// psicotrópicos): el texto que lo dice, o null.
    /// </summary>
    private string? SpecialBlock()
    {
        // Only teleconsultations are checked. Nothing is blocked while the assist catalog is
        // unavailable.
        if (_e?.Kind != EncounterKind.Teleconsulta || Assist.Catalog is not { } cat) return null;
        // This reports the first prescription line whose trimmed DCI carries the "receta_especial"
        // condition. Lines with a blank DCI are skipped.
        var dci = _f.Rx.Select(r => r.Dci.Trim()).FirstOrDefault(d => d.Length > 0
            && cat.ConditionFor(d).Any(c => c.Condition == "receta_especial"));
        return dci is null ? null
            : dci + " es de receta especial (estupefacientes y psicotrópicos): no se emite por teleconsulta ni de forma electrónica. Use el recetario especial oficial en una consulta presencial.";
    }

    /// <summary>Si la llamada en curso es de esta atención, su grupo de firma y envío queda a la vista.</summary>
    private void FollowCallLink()
    {
        if (!InThisCall) return;
        // This only opens the group and never closes it.
        _group[ClinicUploads.GroupSign] = true;
    }

    /// <summary>
    /// InvokeAsync puts the re-render on the component's dispatcher, so this handler can be raised
    /// from any thread. The returned task is not awaited.
    /// </summary>
    private void OnCall() => _ = InvokeAsync(StateHasChanged);

    private void OnVideo() => _ = InvokeAsync(StateHasChanged);

    /// <summary>Atención rápida: directo a la consulta, con sus secciones para llenar.</summary>
    private void StartQuick()
    {
        _quick = true;
        // Every section from Anamnesis through Orders is marked as filled here, so Choosing skips
        // their upload doors. This relies on those constants being contiguous and ascending.
        for (var i = ClinicUploads.Anamnesis; i <= ClinicUploads.Orders; i++) _fill[i] = true;
        _group[ClinicUploads.GroupConsult] = true;
        GoTo(ClinicUploads.Anamnesis);
    }

    private void LeaveQuick()
    {
        _quick = false;
        // _fill is not reset, so sections already opened for filling stay that way.
        _group[ClinicUploads.GroupPatient] = true;
    }

    private void FillAll() => Array.Fill(_fill, true);

    private void OpenGroup(int group)
    {
        // Clicking the active group toggles it. Clicking any other group always opens it and makes
        // it active.
        _group[group] = !_group[group] || _activeGroup != group;
        _activeGroup = group;
    }

    private string NavOn(int group) => _activeGroup == group ? "on" : "";

    private string SubOn(int section) => _activeSec == section ? "on" : "";

    private void SetActive(int section)
    {
        _activeSec = section;
        // The active group follows the section, so the nav highlight stays in step.
        _activeGroup = ClinicUploads.GroupOf(section);
    }

    /// <summary>La sección aún no eligió entre llenarla aquí o subir un archivo; el triaje y los
    /// antecedentes los llena también quien solo toma el triaje.</summary>
    private bool Choosing(int section) =>
        section < _fill.Length && _e is { IsOpen: true } && !_fill[section] && !_quick
        && (CanWrite || section < ClinicUploads.Anamnesis && Clinic.Can(ClinicAction.RecordTriage));

    /// <summary>
    /// Focus waits until after render, when the section's element exists. _focusSection is cleared
    /// first, so each request focuses only once. Errors from an unattached reference or from JS
    /// interop are ignored.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusSection is not { } section) return;
        _focusSection = null;
        try { await _sec[section].FocusAsync(); }
        catch (Exception ex) when (ex is InvalidOperationException or JSException) { }
    }

    /// <summary>La cabecera de un grupo: su título, y abrirlo o plegarlo.</summary>
    private RenderFragment GroupHead(int group) => b =>
    {
        // Sequence numbers are fixed per source position, as the render-tree diff expects. Keep
        // them unique and ascending when adding elements.
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", "cz-group-head");
        b.AddAttribute(3, "aria-expanded", _group[group] ? "true" : "false");
        b.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenGroup(group)));
        b.OpenElement(5, "b");
        b.AddContent(6, GroupTitles[group]);
        b.CloseElement();
        b.OpenComponent<Icon>(7);
        b.AddComponentParameter(8, "Name", "chevron");
        b.AddComponentParameter(9, "Class", _group[group] ? "nav-chev open" : "nav-chev");
        b.CloseComponent();
        b.CloseElement();
    };

    /// <summary>Las dos puertas de una sección vacía: llenarla aquí o subir lo que ya trae el paciente.</summary>
    private RenderFragment Doors(int section) => b =>
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "cz-doors");
        b.OpenElement(2, "button");
        b.AddAttribute(3, "type", "button");
        b.AddAttribute(4, "class", "btn primary");
        b.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _fill[section] = true; GoTo(section); }));
        b.OpenComponent<Icon>(6);
        b.AddComponentParameter(7, "Name", "pen");
        b.CloseComponent();
        b.AddContent(8, " Llenar aquí");
        b.CloseElement();
        foreach (var option in ClinicUploads.OptionsFor(section))
        {
            b.OpenElement(10, "label");
            // Each label is keyed by upload kind, so its InputFile stays tied to that option when
            // the option list changes.
            b.SetKey(option.Kind);
            b.AddAttribute(11, "class", "btn");
            b.OpenComponent<Icon>(12);
            b.AddComponentParameter(13, "Name", "upload");
            b.CloseComponent();
            b.AddContent(14, " " + option.Label);
            b.OpenComponent<InputFile>(15);
            b.AddComponentParameter(16, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, e => Upload(section, option.Kind, e)));
            b.AddComponentParameter(17, "multiple", true);
            b.AddComponentParameter(18, "accept", UploadAccept);
            b.AddComponentParameter(19, "style", "display:none");
            b.CloseComponent();
            b.CloseElement();
        }
        b.CloseElement();
        // Note starts at sequence 20, above every number used in this fragment, and takes 20 to
        // 23.
        Note(b, 20, section);
    };

    /// <summary>Los archivos subidos a la sección, para abrirlos o imprimirlos.</summary>
    private RenderFragment Strip(int section) => b =>
    {
        // The list is materialised once, so the count check and the loop share a single
        // enumeration.
        var files = ClinicUploads.OfSection(_docs, section).ToList();
        if (files.Count > 0)
        {
            b.OpenElement(0, "ul");
            b.AddAttribute(1, "class", "cz-docs cz-strip");
            foreach (var d in files)
            {
                b.OpenElement(2, "li");
                b.SetKey(d.Id);
                b.OpenElement(3, "span");
                b.AddAttribute(4, "class", "cz-grow-text");
                b.OpenElement(5, "b");
                b.AddContent(6, d.Title);
                b.CloseElement();
                b.OpenElement(7, "small");
                b.AddAttribute(8, "class", "muted");
                b.AddContent(9, ClinicUploads.LabelOf(d.Kind) + " · " + DocState(d));
                b.CloseElement();
                b.CloseElement();
                b.OpenElement(10, "button");
                b.AddAttribute(11, "type", "button");
                b.AddAttribute(12, "class", "btn small");
                b.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(d)));
                b.AddContent(14, "Abrir");
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        Note(b, 20, section);
    };

    private void Note(RenderTreeBuilder b, int seq, int section)
    {
        // Nothing renders when the section has no note. role="status" lets screen readers announce
        // the note when it changes.
        if (_notes[section] is not { } note) return;
        b.OpenElement(seq, "p");
        b.AddAttribute(seq + 1, "class", "small muted");
        b.AddAttribute(seq + 2, "role", "status");
        b.AddContent(seq + 3, note);
        b.CloseElement();
    }
}
