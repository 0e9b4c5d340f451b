/*
 * A hand-built Blazor render tree for the first run of the HCE, which either creates a new
 * establishment with its Administración user or restores a backup file. When `Unreadable` is null,
 * it shows the establishment and user form and calls `Create`, which saves the user and the
 * settings through `Clinic.Store`, signs in and then raises `OnDone`. When `Unreadable` holds a
 * reason, it shows only that reason and opens the restore panel. The restore panel is rendered in
 * both cases and sends the picked file's stream to `Clinic.RestoreBackupAsync`. The `_busy` field
 * is shared by both actions, so neither button can start while the other is running.
 */
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Primer uso de la HCE: unos pocos campos para tener un establecimiento y un
/// Administración, y — si ya se usaba la HCE en otra computadora — restaurar su
/// respaldo.
/// </summary>
public class ClinicSetup : ComponentBase
{
    // Holgura: 4 GB solo corta archivos absurdos antes de leerlos.
    private const long MaxBackupBytes = 4L << 30;

    /// <summary>
    /// Text fields bound through `onchange`. `OnInitialized` fills them from the current profile,
    /// and after that they change only when an input loses focus after an edit.
    /// </summary>
    private string? _clinicName, _city, _ruc, _ipress, _address;
    /// <summary>
    /// `_pin` is the only field bound through `oninput`. The repeat-PIN field depends on it, so it
    /// must update on each keystroke.
    /// </summary>
    private string? _name, _college, _specialty, _pin, _pin2;
    /// <summary>
    /// Set only by `Create` and shown only in the first-use branch. `Create` clears it at the start
    /// of each attempt.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Shown inside the restore panel. Picking another file or starting a new restore clears it.
    /// </summary>
    private string? _backupPassword, _restoreError;
    /// <summary>
    /// `_busy` disables both buttons while `Create` or `Restore` runs. `_restoring` is set only by
    /// `Restore`, so the "Restaurando…" label does not appear while `Create` is busy.
    /// </summary>
    private bool _busy, _restoring;
    /// <summary>
    /// The file from the picker. While it is null, the restore button stays disabled and no name or
    /// size is shown.
    /// </summary>
    private IBrowserFile? _backup;

    /// <summary>Se llama al terminar: el establecimiento queda abierto.</summary>
    [Parameter] public EventCallback OnDone { get; set; }

    /// <summary>
    /// Motivo de que no se pueda abrir (clave perdida por migración): con él el
    /// asistente se abre de entrada y ofrece restaurar. <c>null</c> = primer uso:
    /// se crea una historia nueva. No acusa: la llave es local y se alcanza perderla.
    /// </summary>
    [Parameter] public string? Unreadable { get; set; }
    [Inject] private ProfileStore Profiles { get; set; } = default!;
    [Inject] private ClinicSession Clinic { get; set; } = default!;

    /// <summary>
    /// Each sequence number marks a fixed place in this code, so the renderer can match frames
    /// between renders. The unreadable branch uses 2–17, the first-use branch 18–140 and the
    /// restore panel 141 onward. Any edit must keep every number unique and unchanged for its
    /// position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cz-setup fade-in");
        // With a reason present, no setup form is rendered, so `Create` cannot run and `_error` is
        // never shown. Only restoring is offered.
        if (Unreadable is not null)
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "eyebrow");
            builder.OpenComponent<Icon>(4);
            builder.AddComponentParameter(5, "Name", "alert");
            builder.CloseComponent();
            builder.AddMarkupContent(6, " No se puede abrir la historia clínica");
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n    ");
            builder.AddMarkupContent(8, "<h1>Restaure su respaldo</h1>\r\n    ");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "alert bad");
            builder.OpenComponent<Icon>(11);
            builder.AddComponentParameter(12, "Name", "alert");
            builder.CloseComponent();
            builder.AddContent(13, " ");
            builder.OpenElement(14, "div");
            // `AddContent` writes the reason as text, so any markup inside it is escaped rather
            // than rendered.
            builder.AddContent(15, Unreadable);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n    ");
            builder.AddMarkupContent(17, "<p class=\"muted\">Esto pasa cuando se reinstaló Windows o se llevó el disco a otra computadora: la llave que protegía las historias se quedó en la instalación anterior. Con su archivo de respaldo vuelve todo. Los archivos que hoy no se pueden leer no se borran: quedan apartados en una subcarpeta, por si la llave aparece.</p>");
        }
        else
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "eyebrow");
            builder.OpenComponent<Icon>(20);
            builder.AddComponentParameter(21, "Name", "hospital");
            builder.CloseComponent();
            builder.AddContent(22, " Primera vez");
            builder.CloseElement();
            builder.AddMarkupContent(23, "\r\n    ");
            builder.AddMarkupContent(24, "<h1>Su historia clínica, en 1 minuto</h1>\r\n    ");
            builder.AddMarkupContent(25, "<p class=\"muted\">Todo se guarda en esta computadora: las historias no van a internet ni a nuestros servidores. Usted decide quién entra y con qué perfil.</p>");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "cz-steps");

            // 1: el establecimiento.
            builder.OpenElement(28, "section");
            builder.AddAttribute(29, "class", "card");
            builder.AddMarkupContent(30, "<h2><span class=\"cz-num\">1</span> Su establecimiento</h2>\r\n            ");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "grid grid-2 cols-1-mobile");

            builder.OpenElement(33, "label");
            builder.AddAttribute(34, "class", "field");
            builder.AddContent(35, "Nombre del establecimiento ");
            builder.OpenElement(36, "input");
            builder.AddAttribute(37, "placeholder", "Consultorio Médico San José");
            builder.AddAttribute(38, "autofocus");
            // This is the two-way binding pattern used for every input here. The value is
            // formatted from the field, and the binder on the event writes the text back.
            // `SetUpdatesAttributeName` tells the renderer that the event changes `value`, so the
            // frame matches the browser's state.
            builder.AddAttribute(39, "value", BindConverter.FormatValue(_clinicName));
            builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, v => _clinicName = v, _clinicName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(41, "\r\n                ");

            builder.OpenElement(42, "label");
            builder.AddAttribute(43, "class", "field");
            builder.AddContent(44, "Ciudad ");
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "placeholder", "Huánuco");
            builder.AddAttribute(47, "value", BindConverter.FormatValue(_city));
            builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, v => _city = v, _city));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n                ");

            builder.OpenElement(50, "label");
            builder.AddAttribute(51, "class", "field");
            builder.AddContent(52, "RUC (opcional) ");
            builder.OpenElement(53, "input");
            builder.AddAttribute(54, "inputmode", "numeric");
            // This limit is applied by the browser only. `Create` passes `_ruc` on without
            // checking its length.
            builder.AddAttribute(55, "maxlength", "11");
            builder.AddAttribute(56, "value", BindConverter.FormatValue(_ruc));
            builder.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(this, v => _ruc = v, _ruc));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n                ");

            builder.OpenElement(59, "label");
            builder.AddAttribute(60, "class", "field");
            builder.AddMarkupContent(61, "Código IPRESS (opcional) ");
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "inputmode", "numeric");
            builder.AddAttribute(64, "value", BindConverter.FormatValue(_ipress));
            builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder(this, v => _ipress = v, _ipress));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(66, "\r\n                ");

            builder.OpenElement(67, "label");
            builder.AddAttribute(68, "class", "field");
            builder.AddAttribute(69, "style", "grid-column:1/-1");
            builder.AddMarkupContent(70, "Dirección (opcional) ");
            builder.OpenElement(71, "input");
            builder.AddAttribute(72, "value", BindConverter.FormatValue(_address));
            builder.AddAttribute(73, "onchange", EventCallback.Factory.CreateBinder(this, v => _address = v, _address));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(74, "\r\n\r\n        ");

            // 2: quien administra y atiende.
            builder.OpenElement(75, "section");
            builder.AddAttribute(76, "class", "card");
            builder.AddMarkupContent(77, "<h2><span class=\"cz-num\">2</span> Usted (Administración y atención)</h2>\r\n            ");
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "grid grid-2 cols-1-mobile");

            builder.OpenElement(80, "label");
            builder.AddAttribute(81, "class", "field");
            builder.AddContent(82, "Nombre como sale en los documentos ");
            builder.OpenElement(83, "input");
            builder.AddAttribute(84, "placeholder", "Dr. Juan Pérez");
            builder.AddAttribute(85, "value", BindConverter.FormatValue(_name));
            builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, v => _name = v, _name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n                ");

            builder.OpenElement(88, "label");
            builder.AddAttribute(89, "class", "field");
            builder.AddMarkupContent(90, "N.° de colegiatura ");
            builder.OpenElement(91, "input");
            builder.AddAttribute(92, "inputmode", "numeric");
            builder.AddAttribute(93, "value", BindConverter.FormatValue(_college));
            builder.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this, v => _college = v, _college));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(95, "\r\n                ");

            builder.OpenElement(96, "label");
            builder.AddAttribute(97, "class", "field");
            builder.AddContent(98, "Especialidad (opcional) ");
            builder.OpenElement(99, "input");
            builder.AddAttribute(100, "value", BindConverter.FormatValue(_specialty));
            builder.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, v => _specialty = v, _specialty));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            // The empty span fills one cell of the two-column grid. Because of it, the PIN field
            // starts a new row, and the repeat field, when present, sits beside it.
            builder.AddMarkupContent(102, "\r\n                <span></span>\r\n                ");

            builder.OpenElement(103, "label");
            builder.AddAttribute(104, "class", "field");
            builder.AddMarkupContent(105, "PIN de 4 a 12 números (opcional) ");
            builder.OpenElement(106, "input");
            builder.AddAttribute(107, "type", "password");
            builder.AddAttribute(108, "inputmode", "numeric");
            builder.AddAttribute(109, "autocomplete", "new-password");
            builder.AddAttribute(110, "placeholder", "Déjelo vacío si solo usted usa esta PC");
            builder.AddAttribute(111, "value", BindConverter.FormatValue(_pin));
            // With `oninput`, typing the first digit re-renders the form and the repeat field
            // appears without the user leaving this input.
            builder.AddAttribute(112, "oninput", EventCallback.Factory.CreateBinder(this, v => _pin = v, _pin));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // Whitespace alone does not show the repeat field, which matches `Create`, where a
            // blank PIN is treated as no PIN. If the PIN is cleared, `_pin2` keeps its value but
            // is ignored.
            if (!string.IsNullOrWhiteSpace(_pin))
            {
                builder.OpenElement(113, "label");
                builder.AddAttribute(114, "class", "field");
                builder.AddContent(115, "Repita el PIN ");
                builder.OpenElement(116, "input");
                builder.AddAttribute(117, "type", "password");
                builder.AddAttribute(118, "inputmode", "numeric");
                builder.AddAttribute(119, "autocomplete", "new-password");
                builder.AddAttribute(120, "value", BindConverter.FormatValue(_pin2));
                builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder(this, v => _pin2 = v, _pin2));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(122, "\r\n            ");
            builder.AddMarkupContent(123, "<p class=\"small muted\" style=\"margin:10px 0 0\">Si varias personas usan esta computadora, ponga un PIN: cada una entra con el suyo y queda registrado quién abrió cada historia. <b>Anótelo en un lugar seguro:</b> usted es la única persona de Administración y nadie más puede cambiarlo.</p>");
            builder.CloseElement();
            builder.CloseElement();

            if (_error is not null)
            {
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "alert bad");
                builder.OpenComponent<Icon>(126);
                builder.AddComponentParameter(127, "Name", "alert");
                builder.CloseComponent();
                builder.AddContent(128, " ");
                builder.OpenElement(129, "div");
                builder.AddContent(130, _error);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(131, "div");
            builder.AddAttribute(132, "class", "row");
            builder.AddAttribute(133, "style", "margin-top:16px");
            builder.OpenElement(134, "button");
            builder.AddAttribute(135, "class", "btn primary big glow");
            // A `false` bool makes Blazor leave out the `disabled` attribute. This stops a second
            // click while `Create` is awaiting.
            builder.AddAttribute(136, "disabled", _busy);
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Create));
            builder.OpenComponent<Icon>(138);
            builder.AddComponentParameter(139, "Name", "check");
            builder.CloseComponent();
            builder.AddMarkupContent(140, " Crear mi historia clínica");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Restaurar: plegado en el primer uso, abierto si la historia no se puede leer.
        builder.OpenElement(141, "details");
        builder.AddAttribute(142, "class", "cz-restore");
        // Collapsed on first use and expanded when there is a reason. The boolean attribute is
        // omitted when the value is false.
        builder.AddAttribute(143, "open", Unreadable is not null);
        builder.OpenElement(144, "summary");
        builder.AddContent(145, Unreadable is not null
            ? "Restaurar un respaldo"
            : "¿Ya usaba la HCE en otra computadora? Restaurar un respaldo");
        builder.CloseElement();
        builder.AddMarkupContent(146, "\r\n        ");
        builder.OpenElement(147, "section");
        builder.AddAttribute(148, "class", "card");
        builder.AddMarkupContent(149, "<p class=\"small muted\" style=\"margin-top:0\">Elija el archivo de respaldo (<b>.dfhce</b>) y escriba la contraseña con la que lo creó. Vuelven todas las historias, los documentos y las personas con su PIN.</p>\r\n            ");
        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "grid grid-2 cols-1-mobile");
        builder.AddAttribute(152, "style", "align-items:end");

        builder.OpenElement(153, "label");
        builder.AddAttribute(154, "class", "field");
        builder.AddContent(155, "Archivo de respaldo ");
        builder.OpenComponent<InputFile>(156);
        builder.AddComponentParameter(157, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, PickBackup));
        // This is not a declared parameter. `InputFile` passes unknown attributes on to its
        // `<input>` element, where the value only narrows what the browser's file dialog shows.
        builder.AddComponentParameter(158, "accept", ".dfhce");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(159, "\r\n                ");

        builder.OpenElement(160, "label");
        builder.AddAttribute(161, "class", "field");
        builder.AddMarkupContent(162, "Contraseña del respaldo ");
        builder.OpenElement(163, "input");
        builder.AddAttribute(164, "type", "password");
        builder.AddAttribute(165, "autocomplete", "off");
        builder.AddAttribute(166, "value", BindConverter.FormatValue(_backupPassword));
        builder.AddAttribute(167, "onchange", EventCallback.Factory.CreateBinder(this, v => _backupPassword = v, _backupPassword));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_restoreError is not null)
        {
            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "alert bad");
            builder.AddAttribute(170, "style", "margin-top:10px");
            builder.OpenComponent<Icon>(171);
            builder.AddComponentParameter(172, "Name", "alert");
            builder.CloseComponent();
            builder.AddContent(173, " ");
            builder.OpenElement(174, "div");
            builder.AddContent(175, _restoreError);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "row");
        builder.AddAttribute(178, "style", "margin-top:12px");
        builder.OpenElement(179, "button");
        builder.AddAttribute(180, "class", "btn");
        // The button is disabled when a job is running, when no file is picked or when the
        // password is null or empty. A password of spaces alone still enables it.
        builder.AddAttribute(181, "disabled", _busy || _backup is null || string.IsNullOrEmpty(_backupPassword));
        builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Restore));
        builder.OpenComponent<Icon>(183);
        builder.AddComponentParameter(184, "Name", "upload");
        builder.CloseComponent();
        builder.AddContent(185, " ");
        // The handler is async, so Blazor re-renders at its first incomplete await, which is when
        // this label changes. It re-renders again when the handler finishes and `finally` has
        // reset both flags.
        builder.AddContent(186, _busy && _restoring ? "Restaurando…" : "Restaurar respaldo");
        builder.CloseElement();
        if (_backup is not null)
        {
            builder.OpenElement(187, "span");
            builder.AddAttribute(188, "class", "small muted");
            builder.AddContent(189, _backup.Name);
            builder.AddMarkupContent(190, " · ");
            // Integer division rounds down. A 1,536-byte file shows "1 KB", and anything under
            // 1,024 bytes shows "0 KB".
            builder.AddContent(191, _backup.Size / 1024);
            builder.AddContent(192, " KB");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once, before the first render. If the profile is filled in later, these fields do not
    /// change.
    /// </summary>
    protected override void OnInitialized()
    {
        // Lo que el médico ya cargó al hacer su primera firma (Perfil) se reusa: no
        // se le pide el mismo nombre y colegiatura dos veces.
        var profile = Profiles.Current;
        _clinicName = profile.EstablishmentName;
        _city = profile.City;
        _ruc = profile.Ruc;
        _ipress = profile.Renipress;
        _address = profile.Address;
        _name = profile.DoctorName;
        _college = profile.Cmp;
        _specialty = profile.Specialty;
    }
    /// <summary>
    /// It checks the input first, then saves the user, then saves the settings as that user, and
    /// signs in last. `OnDone` is raised only if every awaited step succeeds.
    /// </summary>
    private async Task Create()
    {
        _error = null;
        // The establishment name is the only required field. A blank doctor name passes this check
        // and is saved as an empty `DisplayName`.
        if (string.IsNullOrWhiteSpace(_clinicName))
        {
            _error = "Escriba el nombre del establecimiento.";
            return;
        }

        // PIN vacío: la computadora es para una sola persona y pedir un PIN sería
        // trabajo innecesario. Al abrirse, se entra como Administración.
        var pin = string.IsNullOrWhiteSpace(_pin) ? null : _pin.Trim();
        // Both values are trimmed before they are compared, so " 1234" and "1234 " match. If the
        // repeat field was never typed in, `_pin2` is null, it compares as "" and the check fails.
        if (pin is not null && pin != (_pin2 ?? "").Trim())
        {
            _error = "Los dos PIN no coinciden. Escríbalos otra vez.";
            return;
        }

        // `_busy` is set only after validation, so the early returns above never leave the buttons
        // disabled.
        _busy = true;
        try
        {
            // This runs under the setup actor because no user exists yet. The empty `Id` is passed
            // as is, and the returned user's `Id` is what the sign-in below uses. The roles flags
            // give this one user both Administrador and Medico, and the profession falls back to
            // "medico" when the profile has none.
            var admin = await Clinic.Store.SaveUserAsync(ClinicActor.Setup, new ClinicUser
            {
                Id = "",
                DisplayName = _name ?? "",
                Roles = ClinicRole.Administrador | ClinicRole.Medico,
                // Su profesión viene del Perfil; no se pregunta otra vez aquí.
                ProfessionId = Profiles.Current.ProfessionId ?? "medico",
                CollegeNumber = _college,
                Specialty = _specialty,
            }, pin);

            // The settings are saved under the new administrator's identity rather than the setup
            // actor's, so they need the user returned above.
            var actor = ClinicActor.Of(admin);
            await Clinic.Store.SaveSettingsAsync(actor, new ClinicSettings
            {
                Name = _clinicName,
                City = _city,
                Ruc = _ruc,
                Renipress = _ipress,
                Address = _address,
                // PIN vacío: sin seguro solo (la computadora es de una persona).
                // Con PIN: se asegura a los 15 minutos sin tocar nada.
                LockMinutes = pin is null ? 0 : 15,
            });

            // This is the same PIN the user was saved with, or null when none was set, so the
            // sign-in matches the stored credentials.
            await Clinic.SignInAsync(admin.Id, pin);
            await OnDone.InvokeAsync();
        }
        catch (ClinicException ex)
        {
            // Only `ClinicException` is turned into a message on screen. Any other exception
            // leaves this handler after `finally` has reset `_busy`.
            _error = ex.Message;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Each pick replaces the earlier file. The old restore error is cleared, because it described
    /// the previous file.
    /// </summary>
    private void PickBackup(InputFileChangeEventArgs e)
    {
        _backup = e.File;
        _restoreError = null;
    }

    // Lee el respaldo elegido y lo restaura con su contraseña. Aquí solo se
    // atajan los archivos evidentemente absurdos antes de leerlos.
    private async Task Restore()
    {
        // This covers a call when no file is picked, because the disabled button does not
        // guarantee that on its own.
        if (_backup is null) return;
        _restoreError = null;
        // The size comes from the file's metadata and is checked before any read. `4L << 30` is
        // 4,294,967,296 bytes, so a 5 GB file is rejected with a message instead of failing
        // partway through.
        if (_backup.Size > MaxBackupBytes)
        {
            _restoreError = "El archivo es demasiado grande para ser un respaldo de la HCE.";
            return;
        }

        _busy = true;
        // `_restoring` is set together with `_busy`, so the button label shows progress only for
        // this action.
        _restoring = true;
        try
        {
            // `OpenReadStream` is given the same limit, so the stream itself refuses more bytes
            // than the size check allowed. `await using` disposes the stream after the restore
            // call returns or throws.
            await using var stream = _backup.OpenReadStream(MaxBackupBytes);
            // A null password is sent as "". Since the button stays disabled for an empty
            // password, this matters only when `Restore` is reached some other way.
            await Clinic.RestoreBackupAsync(stream, _backupPassword ?? "");
            // The password is cleared only after a successful restore. After a failure it is kept,
            // so the user can retry or correct it.
            _backupPassword = null;
            await OnDone.InvokeAsync();
        }
        catch (ClinicException ex)
        {
            // Restore errors appear inside the restore panel, separate from `_error`, so a failed
            // restore never changes the setup form's alert.
            _restoreError = ex.Message;
        }
        catch (IOException ex)
        {
            // Read failures get a Spanish prefix before the exception's own message, so the user
            // knows the file itself could not be read.
            _restoreError = "No se pudo leer el archivo: " + ex.Message;
        }
        finally
        {
            // Both flags are reset on every exit from the handler, whether it succeeds or fails,
            // which enables the buttons again and restores the normal label.
            _busy = false;
            _restoring = false;
        }
    }
}
