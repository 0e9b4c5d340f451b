/*
 * Loads the current profile into private edit fields when the component starts, lets the user edit
 * them in three collapsible FormStep sections, and writes them back trimmed on save. The progress
 * bar counts how many of the three steps are filled. Only one step is expanded at a time, tracked
 * by _open. Saving needs a name and a college number; the practice step is marked optional and
 * never blocks saving.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Core.Professions;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Los datos del profesional que van en sus documentos, en tres pasos
/// (<see cref="FormStep"/>): quién es, su colegiatura y su consultorio.
/// Se guardan con <see cref="ProfileStore.Save"/>.
/// </summary>
public class ProfileForm : ComponentBase
{
    /// <summary>
    /// Profiles.Current is read once in OnInitialized and then filled in and passed to Save, so the
    /// form works on the same profile object the store hands out.
    /// </summary>
    [Inject] private ProfileStore Profiles { get; set; } = default!;

    [Parameter] public EventCallback OnSaved { get; set; }

    /// <summary>Sin delegado no se ofrece «Cancelar» (el primer registro).</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Edit buffers bound to the inputs; they keep untrimmed text, and trimming happens only in
    /// Save.
    /// </summary>
    private string _name = "", _professionId = ProfessionCatalog.DefaultId, _cmp = "", _rne = "", _specialty = "";
    private string _establishment = "", _address = "", _city = "", _phone = "";
    /// <summary>
    /// Number of the expanded step, 1 to 3, or 0 when the user has collapsed them all; it starts on
    /// step 1.
    /// </summary>
    private int _open = 1;
    /// <summary>
    /// Null hides the error line; Save sets it only when a required field is missing.
    /// </summary>
    private string? _error;

    protected override void OnInitialized()
    {
        var p = Profiles.Current;
        _name = p.DoctorName;
        // A profile without a profession falls back to the catalog default, so the select always
        // has a value and Prof can resolve.
        _professionId = p.ProfessionId ?? ProfessionCatalog.DefaultId;
        _cmp = p.Cmp;
        _rne = p.Rne;
        _specialty = p.Specialty;
        _establishment = p.EstablishmentName;
        _address = p.Address;
        _city = p.City;
        _phone = p.Phone;
    }

    /// <summary>
    /// Whitespace-only input counts as empty in all three checks.
    /// </summary>
    private bool WhoDone => !string.IsNullOrWhiteSpace(_name);
    private bool CollegeDone => !string.IsNullOrWhiteSpace(_cmp);
    /// <summary>
    /// The practice step counts as done with either a name or an address; city and phone alone
    /// don't count.
    /// </summary>
    private bool PlaceDone => !string.IsNullOrWhiteSpace(_establishment) || !string.IsNullOrWhiteSpace(_address);

    /// <summary>
    /// Resolved again on every render from _professionId, so changing the profession in step 1
    /// updates the step summaries and the college acronym in step 2 straight away.
    /// </summary>
    private Profession Prof => ProfessionCatalog.Embedded.Resolve(_professionId);

    private async Task Save()
    {
        // Name is checked before college number: with both blank the error asks for the name and
        // step 1 opens; with only the number blank it asks for that and opens step 2.
        if (!WhoDone || !CollegeDone)
        {
            _error = !WhoDone ? "Escriba su nombre." : "Escriba su número de colegiatura.";
            _open = !WhoDone ? 1 : 2;
            return;
        }
        _error = null;
        // Fields are copied onto the profile and saved before OnSaved runs, so the parent sees the
        // stored data.
        var p = Profiles.Current;
        p.DoctorName = _name.Trim();
        p.ProfessionId = _professionId;
        p.Cmp = _cmp.Trim();
        p.Rne = _rne.Trim();
        p.Specialty = _specialty.Trim();
        p.EstablishmentName = _establishment.Trim();
        p.Address = _address.Trim();
        p.City = _city.Trim();
        p.Phone = _phone.Trim();
        Profiles.Save(p);
        await OnSaved.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Number of finished steps, 0 to 3; the percent uses integer division, so two steps give
        // 200 / 3 = 66.
        var done = (WhoDone ? 1 : 0) + (CollegeDone ? 1 : 0) + (PlaceDone ? 1 : 0);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "profile-form");

        builder.OpenComponent<FormProgress>(2);
        builder.AddComponentParameter(3, "Percent", done * 100 / 3);
        builder.AddComponentParameter(4, "Label", done + " de 3 pasos");
        builder.CloseComponent();

        // A step gets a summary only when it is done; otherwise null is passed.
        Step(builder, 100, 1, "Quién es", "Identidad", WhoDone ? _name + " · " + Prof.Name : null, WhoDone, false, b =>
        {
            Field(b, 0, "Nombre completo *", _name, v => _name = v, "Dra. Ana Quispe Huamán");
            b.OpenElement(10, "label");
            b.AddAttribute(11, "class", "field");
            b.AddMarkupContent(12, "<span>Profesión</span>");
            b.OpenElement(13, "select");
            b.AddAttribute(14, "value", _professionId);
            // The binder writes the chosen option into _professionId on change, which re-renders
            // with the new Prof.
            b.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, v => _professionId = v, _professionId));
            foreach (var prof in ProfessionCatalog.Embedded.All)
            {
                b.OpenElement(16, "option");
                b.AddAttribute(17, "value", prof.Id);
                b.AddContent(18, prof.Name);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        });

        Step(builder, 200, 2, "Colegiatura", null, CollegeDone ? Prof.CollegeAcronym + " " + _cmp : null, CollegeDone, false, b =>
        {
            Field(b, 0, "N.º de colegiatura (" + Prof.CollegeAcronym + ") *", _cmp, v => _cmp = v, "012345");
            Field(b, 10, "RNE (si tiene especialidad)", _rne, v => _rne = v, "");
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "field-row");
            b.OpenComponent<SpecialtyIcon>(22);
            b.AddComponentParameter(23, "Name", "stethoscope");
            b.CloseComponent();
            Field(b, 30, "Especialidad", _specialty, v => _specialty = v, "Medicina general");
            b.CloseElement();
        });

        // Empty parts are skipped in the summary: establishment "Clínica Sol" with an empty city
        // shows just "Clínica Sol", and with only an address filled the summary is an empty
        // string.
        Step(builder, 300, 3, "Consultorio", null, PlaceDone ? string.Join(" · ", new[] { _establishment, _city }.Where(s => s.Length > 0)) : null, PlaceDone, true, b =>
        {
            Field(b, 0, "Nombre del consultorio o establecimiento", _establishment, v => _establishment = v, "");
            Field(b, 10, "Dirección", _address, v => _address = v, "");
            Field(b, 20, "Ciudad", _city, v => _city = v, "Lima");
            Field(b, 30, "Teléfono", _phone, v => _phone = v, "");
        });

        FormParts.Error(builder, 40, _error);

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "actions");
        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "type", "button");
        builder.AddAttribute(48, "class", "btn primary glow");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.OpenComponent<Icon>(50);
        builder.AddComponentParameter(51, "Name", "save");
        builder.CloseComponent();
        builder.AddContent(52, " Guardar mis datos");
        builder.CloseElement();
        // «Cancelar» is rendered only when the parent bound OnCancel.
        if (OnCancel.HasDelegate)
        {
            builder.OpenElement(53, "button");
            builder.AddAttribute(54, "type", "button");
            builder.AddAttribute(55, "class", "btn ghost");
            builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancel.InvokeAsync()));
            builder.AddContent(57, "Cancelar");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers seq to seq + 10, which is why the three steps start at 100, 200 and
    /// 300.
    /// </summary>
    private void Step(RenderTreeBuilder builder, int seq, int number, string title, string? kicker, string? summary,
        bool done, bool optional, RenderFragment body)
    {
        builder.OpenComponent<FormStep>(seq);
        builder.AddComponentParameter(seq + 1, "Number", number);
        builder.AddComponentParameter(seq + 2, "Title", title);
        builder.AddComponentParameter(seq + 3, "Kicker", kicker);
        builder.AddComponentParameter(seq + 4, "Summary", summary);
        // Only the step whose number equals _open is passed Open = true.
        builder.AddComponentParameter(seq + 5, "Open", _open == number);
        builder.AddComponentParameter(seq + 6, "Done", done);
        builder.AddComponentParameter(seq + 7, "Optional", optional);
        // Clicking the open step collapses it (sets 0); clicking another step opens that one
        // instead.
        builder.AddComponentParameter(seq + 8, "OnToggle", EventCallback.Factory.Create(this, () => _open = _open == number ? 0 : number));
        // Steps 1 and 2 get a «Next» callback that opens the following step; step 3 gets none.
        if (number < 3)
            builder.AddComponentParameter(seq + 9, "Next", (EventCallback?)EventCallback.Factory.Create(this, () => _open = number + 1));
        builder.AddComponentParameter(seq + 10, "ChildContent", body);
        builder.CloseComponent();
    }

    /// <summary>
    /// Passes this component as the receiver so the setter's change re-renders this form.
    /// </summary>
    private void Field(RenderTreeBuilder b, int seq, string label, string value, Action<string> set, string placeholder) =>
        FormParts.Field(b, seq, this, label, value, set, placeholder: placeholder);
}
