/*
 * Clinic administration page: on start it copies the clinic settings into edit fields and loads
 * the staff list if the user may manage users. Each button runs its work through Do, which sets
 * the busy flag, clears old messages, and turns ClinicException or IOException into an error line.
 * The render shows one section per permission (users, settings, backup); a user with none of the
 * three sees only a warning. The LAN panel is rendered for anyone who passes that check.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages.Clinica;

/// <summary>
/// Administración de la clínica: el personal y sus PIN, los datos de la clínica,
/// el respaldo cifrado y la red local (<see cref="ClinicLanPanel"/>).
/// </summary>
[Layout(typeof(Layout.ClinicLayout))]
[Route("/clinica/admin")]
public sealed class Admin : ComponentBase
{
    /// <summary>
    /// Supplies the current user, the actor passed to every store write, the settings, the store
    /// and the permission checks.
    /// </summary>
    [Inject] private ClinicSession Clinic { get; set; } = default!;
    [Inject] private IPlatformHost Host { get; set; } = default!;

    /// <summary>
    /// Stays empty when the user may not manage users, since LoadUsers then returns early.
    /// </summary>
    private IReadOnlyList<ClinicUser> _users = [];
    private string _newName = "", _newPin = "";
    private ClinicRole _newRole = ClinicRole.Medico;
    private string _name = "", _address = "", _city = "", _phone = "";
    /// <summary>
    /// Cleared only after a backup succeeds, so a failed attempt keeps the typed password.
    /// </summary>
    private string _backupPassword = "";
    /// <summary>
    /// Both are cleared at the start of each Do; at most one is set by the end.
    /// </summary>
    private string? _msg, _error;
    /// <summary>
    /// Disables every button while an action runs, so a second click can't start another one.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Array order sets both the select options and the order of role labels in the staff list.
    /// </summary>
    private static readonly (ClinicRole Role, string Label)[] Roles =
    [
        (ClinicRole.Medico, "Médico"),
        (ClinicRole.Enfermeria, "Enfermería"),
        (ClinicRole.Admision, "Admisión"),
        (ClinicRole.Administrador, "Administrador"),
    ];

    protected override async Task OnInitializedAsync()
    {
        var s = Clinic.Settings;
        (_name, _address, _city, _phone) = (s.Name, s.Address, s.City, s.Phone);
        await LoadUsers();
    }

    private async Task LoadUsers()
    {
        // Returns without touching _users when nobody is signed in or the user lacks ManageUsers.
        if (Clinic.User is null || !Clinic.Can(ClinicAction.ManageUsers)) return;
        _users = await Clinic.Store.ListUsersAsync();
    }

    private async Task Do(Func<Task> action, string done)
    {
        _busy = true; _msg = null; _error = null;
        // ??= lets an action set its own message first; Backup sets "Respaldo guardado en …", so
        // that replaces the generic "Respaldo guardado.". Other exception types propagate, but
        // finally still clears _busy.
        try { await action(); _msg ??= done; }
        catch (ClinicException ex) { _error = ex.Message; }
        catch (IOException ex) { _error = "No se pudo guardar: " + ex.Message; }
        finally { _busy = false; }
    }

    private Task AddUser() => Do(async () =>
    {
        // The trimmed name must have at least 3 characters: "Al" is rejected and shown as _error
        // before anything is saved.
        if (_newName.Trim().Length < 3) throw new ClinicException("Escriba el nombre de la persona.");
        // The user goes in with an empty Id, and the PIN is passed exactly as typed, without
        // trimming.
        await Clinic.Store.SaveUserAsync(Clinic.Actor, new ClinicUser { Id = "", DisplayName = _newName.Trim(), Roles = _newRole }, _newPin);
        // Inputs are cleared only after a successful save, so a rejected entry stays on screen for
        // correction.
        _newName = _newPin = "";
        await LoadUsers();
    }, "Persona agregada.");

    private Task SaveSettings() => Do(async () =>
    {
        // The with-expression copies the current settings and replaces the four edited fields; the
        // reload afterwards brings Clinic.Settings in line with what was stored.
        await Clinic.Store.SaveSettingsAsync(Clinic.Actor, Clinic.Settings with
        {
            Name = _name.Trim(), Address = _address.Trim(), City = _city.Trim(), Phone = _phone.Trim(),
        });
        await Clinic.ReloadSettingsAsync();
    }, "Datos de la clínica guardados.");

    private Task Backup() => Do(async () =>
    {
        // A non-null message from the password check aborts before any data is written.
        if (ClinicBackup.Weakness(_backupPassword) is { } weak) throw new ClinicException(weak);
        // The whole backup is built in memory and then handed to the host as one byte array.
        using var ms = new MemoryStream();
        await Clinic.Store.BackupAsync(Clinic.Actor, ms, _backupPassword);
        // The file name is "respaldo-clinica-" plus the local date and time to the minute; the
        // host returns the path it used, shown in the message.
        var path = await Host.SaveOutputAsync($"respaldo-clinica-{DateTime.Now:yyyyMMdd-HHmm}.dfhce", ms.ToArray());
        _backupPassword = "";
        _msg = "Respaldo guardado en " + path;
    }, "Respaldo guardado.");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, "Administración · HCE")));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "cz-page");
        builder.AddMarkupContent(5, "<header class=\"cz-head\"><div><span class=\"eyebrow\">Clínica</span><h1>Administración</h1></div></header>");

        // The page needs at least one of the three permissions; otherwise it closes the open div
        // and returns early.
        if (!Clinic.Can(ClinicAction.ManageUsers) && !Clinic.Can(ClinicAction.ManageSettings) && !Clinic.Can(ClinicAction.Backup))
        {
            builder.AddMarkupContent(6, "<p class=\"alert warn\">Solo un administrador de la clínica entra aquí.</p>");
            builder.CloseElement();
            return;
        }

        if (_msg != null) { builder.OpenElement(7, "p"); builder.AddAttribute(8, "class", "alert ok"); builder.AddContent(9, _msg); builder.CloseElement(); }
        FormParts.Error(builder, 10, _error);

        if (Clinic.Can(ClinicAction.ManageUsers))
        {
            builder.OpenElement(20, "section");
            builder.AddAttribute(21, "class", "card");
            builder.AddMarkupContent(22, "<h2>Personal</h2>");
            builder.OpenElement(23, "ul");
            builder.AddAttribute(24, "class", "cz-list");
            foreach (var u in _users)
            {
                builder.OpenElement(25, "li");
                // Keyed by user id so the list diff follows each user rather than its position.
                builder.SetKey(u.Id);
                builder.AddContent(26, $"{u.DisplayName} · {string.Join(", ", Roles.Where(r => u.Roles.HasFlag(r.Role)).Select(r => r.Label))}{(u.Active ? "" : " · inactivo")}{(u.HasPin ? "" : " · sin PIN")}");
                builder.CloseElement();
            }
            builder.CloseElement();
            Field(builder, 30, "Nombre", _newName, v => _newName = v, "text");
            builder.OpenElement(40, "label");
            builder.AddAttribute(41, "class", "field");
            builder.AddMarkupContent(42, "<span>Función</span>");
            builder.OpenElement(43, "select");
            builder.AddAttribute(44, "value", _newRole.ToString());
            // Option values are enum names parsed back with Enum.Parse; a null value falls back to
            // Medico.
            builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => _newRole = Enum.Parse<ClinicRole>(e.Value?.ToString() ?? nameof(ClinicRole.Medico))));
            foreach (var (role, label) in Roles)
            {
                builder.OpenElement(46, "option");
                builder.AddAttribute(47, "value", role.ToString());
                builder.AddContent(48, label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            // Last argument is the input type, so the PIN is typed in a password field.
            Field(builder, 50, "PIN (6 dígitos o más)", _newPin, v => _newPin = v, "password");
            Button(builder, 60, "plus", "Agregar", AddUser);
            builder.CloseElement();
        }

        if (Clinic.Can(ClinicAction.ManageSettings))
        {
            builder.OpenElement(70, "section");
            builder.AddAttribute(71, "class", "card");
            builder.AddMarkupContent(72, "<h2>Datos de la clínica</h2>");
            Field(builder, 73, "Nombre", _name, v => _name = v, "text");
            Field(builder, 83, "Dirección", _address, v => _address = v, "text");
            Field(builder, 93, "Ciudad", _city, v => _city = v, "text");
            Field(builder, 103, "Teléfono", _phone, v => _phone = v, "text");
            Button(builder, 113, "save", "Guardar", SaveSettings);
            builder.CloseElement();
        }

        if (Clinic.Can(ClinicAction.Backup))
        {
            builder.OpenElement(120, "section");
            builder.AddAttribute(121, "class", "card");
            builder.AddMarkupContent(122, "<h2>Respaldo cifrado</h2><p class=\"muted small\">Guarda toda la historia clínica en un archivo protegido con una contraseña. Sin ella no se puede abrir: anótela en un lugar seguro.</p>");
            Field(builder, 123, "Contraseña del respaldo", _backupPassword, v => _backupPassword = v, "password");
            Button(builder, 133, "download", "Crear respaldo", Backup);
            builder.CloseElement();
        }

        // Rendered after all sections, for any user who got past the permission check.
        builder.OpenComponent<ClinicLanPanel>(140);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void Field(RenderTreeBuilder b, int seq, string label, string value, Action<string> set, string type) =>
        FormParts.Field(b, seq, this, label, value, set, type);

    private void Button(RenderTreeBuilder b, int seq, string icon, string label, Func<Task> action)
    {
        b.OpenElement(seq, "button");
        b.AddAttribute(seq + 1, "type", "button");
        b.AddAttribute(seq + 2, "class", "btn primary");
        // Every button takes the same _busy flag, so one running action disables all of them.
        b.AddAttribute(seq + 3, "disabled", _busy);
        b.AddAttribute(seq + 4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, action));
        b.OpenComponent<Icon>(seq + 5);
        b.AddComponentParameter(seq + 6, "Name", icon);
        b.CloseComponent();
        b.AddContent(seq + 7, " " + label);
        b.CloseElement();
    }
}
