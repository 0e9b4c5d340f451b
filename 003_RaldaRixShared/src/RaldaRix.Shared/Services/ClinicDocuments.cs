using RaldaRix.Core.Clinical;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Hce;
using RaldaRix.Core.Professions;
using RaldaRix.Core.Signing;

namespace RaldaRix.Shared.Services;

/// <summary>
/// Emisión de documentos clínicos desde la atención: receta, descanso médico,
/// hoja de atención, historia clínica completa y orden de exámenes. Lo que
/// emite queda guardado en el expediente del paciente.
/// </summary>
public sealed class ClinicDocuments(
    ClinicSession clinic, SigningSession session, ProfileStore profiles,
    IHistoryStore history, VerificationRegistry registry)
{
    /// <summary>
    /// One engine per instance; only the background task in EmitAsync uses it.
    /// </summary>
    private readonly PdfSignEngine _engine = new();

    // ---------------- Emisor ----------------

    /// <summary>
    /// Profesional que prescribe: la credencial registrada en su usuario de la
    /// clínica (rol, matrícula); si el usuario no tiene, la del perfil local
    /// del equipo.
    /// </summary>
    public Prescriber PrescriberFor(ClinicUser? user)
    {
        // A user's credential counts only when it has a college number. A user without one, or no
        // user at all, gets the device profile's credential, so a user's name is never paired with
        // the profile's number.
        if (user is not null && !string.IsNullOrEmpty(user.CollegeNumber))
        {
            var prof = ProfessionCatalog.Embedded.Resolve(user.ProfessionId);
            return new Prescriber(user.DisplayName, user.CollegeNumber, user.Rne,
                user.Specialty, prof.Title, prof.CollegeAcronym);
        }
        return profiles.Current.ToPrescriber();
    }

    /// <summary>
    /// Establecimiento de la clínica: los datos del encabezado de la clínica
    /// (talonario propio); si no hay nombre, los del perfil local.
    /// </summary>
    public Establishment EstablishmentFor(ClinicSettings s)
        => !string.IsNullOrWhiteSpace(s.Name)
            ? new Establishment(s.Name, s.Ruc, s.Renipress, s.Address, s.Phone)
            : profiles.Current.ToEstablishment();

    /// <summary>
    /// Lugar de los documentos: la ciudad de la clínica; si no tiene, la del
    /// perfil local; ninguno si ambas están vacías.
    /// </summary>
    public string? PlaceFor(ClinicSettings s)
        => s.City is { Length: > 0 } c ? c : profiles.Current.City is { Length: > 0 } p ? p : null;

    // ---------------- Construcción ----------------

    /// <summary>
    /// Receta de la atención: prescriptor del usuario de la clínica, paciente
    /// del HCE, ítems estructurados.
    /// </summary>
    public Prescription BuildPrescription(string id, PatientRecord patient, Encounter e, DateOnly today)
    {
        // Only the first diagnosis goes on the prescription. With no diagnoses, both the code and
        // the text stay null.
        var dx = e.Diagnoses.FirstOrDefault();
        return new Prescription
        {
            VerificationId = id,
            Prescriber = PrescriberFor(clinic.User),
            Establishment = EstablishmentFor(clinic.Settings),
            Patient = patient.ToDocumentPatient(today),
            DiagnosisCie10 = string.IsNullOrWhiteSpace(dx?.Code) ? null : dx!.Code,
            DiagnosisText = dx?.Text,
            Items = [.. e.Prescription],
            Instructions = e.PrescriptionNotes ?? e.Treatment,
            Attention = e.Kind == EncounterKind.Teleconsulta ? AttentionMode.Teleconsulta : null,
            Place = PlaceFor(clinic.Settings),
        };
    }

    /// <summary>
    /// Descanso médico de la atención: plazo, diagnóstico CIE-10, datos del
    /// paciente del HCE y el profesional que lo emite.
    /// </summary>
    public SickLeave BuildLeave(string id, PatientRecord patient, Encounter e, DateOnly today)
    {
        // Throws before any field is built, so a leave document never goes out without dates.
        var lv = e.Leave ?? throw new ClinicException("La atención no tiene descanso médico.", ClinicError.Invalid);
        var dx = e.Diagnoses.FirstOrDefault();
        return new SickLeave
        {
            VerificationId = id,
            Prescriber = PrescriberFor(clinic.User),
            Establishment = EstablishmentFor(clinic.Settings),
            Patient = patient.ToDocumentPatient(today),
            From = lv.From,
            To = lv.To,
            DiagnosisCie10 = string.IsNullOrWhiteSpace(dx?.Code) ? null : dx!.Code,
            DiagnosisText = dx?.Text,
            Observations = lv.Observations,
            Attention = e.Kind == EncounterKind.Teleconsulta ? AttentionMode.Teleconsulta : null,
            Place = PlaceFor(clinic.Settings),
        };
    }

    // ---------------- Emisión ----------------

    /// <summary>
    /// Emite y guarda el documento de la atención. <paramref name="prescription"/>
    /// indica receta (true) o descanso (false). Con <paramref name="sign"/>
    /// firma con la firma digital abierta y lo registra en el catálogo de
    /// verificación; sin él, el documento se guarda sin firmar. Fuera del
    /// consultorio y de las estaciones, lo anota en el historial de emitidos.
    /// </summary>
    public async Task<ClinicEmitResult> EmitAsync(
        PatientRecord patient, Encounter e, bool prescription, bool sign)
    {
        // Every check runs before the PDF, the key or the store is touched, so a rejected emission
        // leaves nothing rendered, signed or saved.
        if (prescription && e.Prescription.Count == 0)
            throw new ClinicException("La receta no tiene medicamentos.", ClinicError.Invalid);
        if (prescription)
        {
            // Ficha completa antes de firmar: un medicamento a medio
            // cargar no entra al documento ni a la firma.
            var incompleto = IncompleteItem(e);
            if (incompleto is not null)
                throw new ClinicException(incompleto, ClinicError.Invalid);
        }
        if (!prescription && e.Leave is null)
            throw new ClinicException("No hay descanso médico indicado.", ClinicError.Invalid);
        var who = PrescriberFor(clinic.User);
        var prof = ProfessionCatalog.Embedded.Resolve(clinic.User?.ProfessionId ?? profiles.Current.ProfessionId, who.Profession);
        if (prescription && !prof.CanPrescribe)
            throw new ClinicException(ProfessionCatalog.Notice(prof, prescriptionRequest: true) ?? "Su profesión no emite recetas.", ClinicError.Invalid);
        if (!prescription && !prof.CanIssueSickLeave)
            throw new ClinicException(ProfessionCatalog.Notice(prof, prescriptionRequest: false) ?? "Su profesión no emite descansos médicos.", ClinicError.Invalid);

        // Un consultorio emite sin certificado. Con certificado, no se firma
        // desde una estación y la firma abierta tiene que ser de quien emite.
        if (clinic.IsPractice)
            sign = false;
        // Practice mode has already cleared sign, so these two checks only apply outside practice.
        if (sign && clinic.IsStation)
            throw new ClinicException("Desde este equipo no se firma con certificado. Emita «sin certificado (firmar a mano)» o firme en la computadora principal de la clínica.", ClinicError.NotAllowed);
        if (sign && !clinic.SignatureIsMine)
            throw new ClinicException("La firma abierta es de otra persona. Abra su propia firma en «Mi firma» y vuelva a firmar.", ClinicError.NotAllowed);

        var p = profiles.Current;
        // One id per call. It goes into the PDF, the registry entry and the file name, and it ties
        // the three together.
        var id = VerificationIds.New();
        // Local date, not UTC, so the document carries the clinic's calendar day.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // The with expression changes only this copy of the design, not the stored profile design.
        var design = await profiles.CurrentPdfDesignAsync() with { DigitalSignature = sign };
        // Assigned inside the background task and read only after it is awaited. It stays null for
        // unsigned documents.
        RegistryEntry? reg = null;
        // Rendering and signing run off the caller's thread.
        var bytes = await Task.Run(() =>
        {
            var pdf = prescription
                ? ClinicalPdf.Render(BuildPrescription(id, patient, e, today), p.VerificationBaseUrl, design)
                : ClinicalPdf.Render(BuildLeave(id, patient, e, today), p.VerificationBaseUrl, design);
            // Unsigned documents never ask for the key, so they need no open signature.
            if (!sign)
                return pdf;
            var key = session.RequireKey();
            var signed = _engine.Sign(
                pdf,
                key,
                p.ToSignOptions(prescription ? "Prescripción médica" : "Certificado médico de descanso") with
                {
                    Stamp = new VisibleStamp
                    {
                        Position = StampPosition.BottomRight,
                        Page = 1,
                        Rect = ClinicalPdf.SignatureRect(prescription, design),
                        Subtitle = $"{who.College} {who.Cmp}",
                    },
                });
            // Built from the signed bytes, so it has to come after Sign.
            reg = RegistryEntry.ForSigned(id, prescription ? "receta" : "descanso", signed, key.Certificate, p);
            return signed;
        });

        var kind = prescription ? PatientDocumentKind.Receta : PatientDocumentKind.Descanso;
        var title = prescription ? $"Receta {e.Number}" : $"Descanso médico {e.Number}";
        // The document is saved before the history and the registry, so a failure in those later
        // steps never loses it. For encounter number 12 the file is named "Receta_12_<id>.pdf".
        var doc = await clinic.Store.AddDocumentAsync(clinic.Actor, new NewDocument(
            patient.Id, e.Id, kind, title,
            $"{(prescription ? "Receta" : "Descanso")}_{e.Number}_{id}.pdf",
            "application/pdf", Signed: sign, VerificationId: id), bytes);
        // Practice and station emissions return as unsigned with no registry entry, and they skip
        // both the history and publishing.
        if (clinic.IsPractice)
            return new ClinicEmitResult(doc, id, false, null);
        if (clinic.IsStation)
            return new ClinicEmitResult(doc, id, false, null);

        // Constancia en el historial de emitidos: quién, cuándo y adónde
        // salió el documento.
        try
        {
            // The history records the stored path, so it needs the document saved first.
            var ruta = await clinic.Store.GetDocumentPathAsync(clinic.Actor, doc.Id);
            await history.AddAsync(HistoryLogic.Emitted(
                prescription ? HistoryDocKind.Receta : HistoryDocKind.Descanso,
                sign, patient.FullName, patient.DocumentNumber, id, ruta,
                p.PdfStyle.ToString(), DateTime.Now));
        }
        catch (Exception) { /* el historial no frena la emisión */ }

        // Not awaited: the result returns without waiting for the catalogue. PublishQuietly
        // swallows its failures.
        if (reg is not null)
            _ = PublishQuietly(reg);

        return new ClinicEmitResult(doc, id, sign, reg);
    }

    /// <summary>Descripción del medicamento sin ficha completa, o null si todos están completos.</summary>
    public static string? IncompleteItem(Encounter e)
    {
        // Items are numbered from 1 in the message, so the third item reads "medicamento 3".
        for (var i = 0; i < e.Prescription.Count; i++)
        {
            PrescriptionItem item = e.Prescription[i];
            var faltantes = DrugCategory.Missing(null, item.Dci, item.Concentration, item.PharmaceuticalForm,
                item.Dose, item.Frequency, item.Duration, item.Route, item.Quantity);
            if (faltantes.Count > 0)
                return $"Complete el medicamento {i + 1} ({(string.IsNullOrWhiteSpace(item.Dci) ? "sin nombre" : item.Dci)}): falta {string.Join(", ", faltantes)}.";
        }
        return null;
    }

    /// <summary>
    /// El catálogo es accesorio: una falla de red no anula el documento ya
    /// emitido y guardado, así que solo se intenta.
    /// </summary>
    private async Task PublishQuietly(RegistryEntry entry)
    {
        try { await registry.PublishAsync(entry); }
        catch (Exception) { /* el catálogo es accesorio */ }
    }

    // ---------------- Hoja de atención ----------------

    /// <summary>
    /// Guarda en el expediente la hoja de la atención (PDF) y la registra.
    /// </summary>
    public async Task<(PatientDocument Doc, string Path)> SaveSheetAsync(PatientRecord patient, PatientBackground background, Encounter e)
    {
        // DateTime.Now becomes the print time shown on the sheet.
        var bytes = await Task.Run(() => ClinicSheetPdf.Render(clinic.Settings, patient, background, e, DateTime.Now));
        var doc = await clinic.Store.AddDocumentAsync(clinic.Actor, new NewDocument(
            patient.Id, e.Id, PatientDocumentKind.HojaAtencion, $"Hoja de atención {e.Number}",
            ClinicSheetPdf.FileName(e), "application/pdf"), bytes);
        await clinic.Store.LogAsync(clinic.Actor, AccessKind.PrescriptionEmitted, patient.Id, e.Id,
            $"Hoja de atención {e.Number}");
        return (doc, await clinic.Store.GetDocumentPathAsync(clinic.Actor, doc.Id));
    }

    // ---------------- Historia clínica completa ----------------

    /// <summary>
    /// Datos completos de la historia clínica de un paciente: sus atenciones,
    /// la hoja de antecedentes y los estudios, con el diseño del establecimiento
    /// y el nombre de quien la imprime. Un paciente que no existe en
    /// el almacén es error.
    /// </summary>
    public async Task<FullRecordData> BuildFullRecordAsync(string patientId)
    {
        var actor = clinic.Actor;
        // The permission is checked before any store read.
        if (!clinic.Can(ClinicAction.ViewClinicalRecord))
            throw new ClinicException("Su perfil no ve la historia clínica.", ClinicError.NotAllowed);
        var store = clinic.Store;
        var patient = await store.GetPatientAsync(actor, patientId)
            ?? throw new ClinicException("Ese paciente ya no existe.", ClinicError.NotFound);
        PatientBackground background = await store.GetBackgroundAsync(actor, patientId);
        var encounters = await store.ListEncountersAsync(actor, patientId);
        var documents = await store.ListDocumentsAsync(actor, patientId);
        return new FullRecordData
        {
            Clinic = clinic.Settings,
            Patient = patient,
            Background = background,
            Encounters = [.. encounters.OrderBy(e => e.OpenedAt)],
            Documents = [.. documents.OrderBy(d => d.CreatedAt)],
            Design = await profiles.CurrentPdfDesignAsync(),
            PrintedBy = actor.DisplayName,
            PrintedAt = DateTime.Now,
        };
    }

    /// <summary>
    /// Guarda en el expediente la historia clínica completa del paciente (PDF)
    /// y la registra. Si quien la guarda es asistente, el archivo queda ligado
    /// a la última atención reservada del paciente.
    /// </summary>
    public async Task<(PatientDocument Doc, string Path)> SaveFullRecordAsync(string patientId)
    {
        var data = await BuildFullRecordAsync(patientId);
        var bytes = await Task.Run(() => ClinicPdf.FullRecord(data));
        // Only users with the Enfermeria role flag get a linked encounter. Everyone else saves the
        // file with no encounter id.
        var asistencial = clinic.User is { } u && u.Roles.HasFlag(ClinicRole.Enfermeria);
        var guard = asistencial
            ? data.Encounters.Where(e => e.Sensitive).OrderBy(e => e.OpenedAt).LastOrDefault()?.Id
            : null;
        var store = clinic.Store;
        var doc = await store.AddDocumentAsync(clinic.Actor, new NewDocument(
            patientId, guard, PatientDocumentKind.Otro,
            $"Historia clínica completa {data.PrintedAt:dd/MM/yyyy}",
            "historia-clinica.pdf", "application/pdf"), bytes);
        await store.LogAsync(clinic.Actor, AccessKind.FullRecordPrinted, patientId, guard,
            $"Historia clínica completa · {doc.Id}");
        return (doc, await store.GetDocumentPathAsync(clinic.Actor, doc.Id));
    }

    // ---------------- Orden de laboratorio ----------------

    /// <summary>
    /// Armado de la orden de la atención: datos del paciente y del
    /// establecimiento, las órdenes, y el profesional que
    /// pidió — el que cerró la atención o, si todavía no se cerró, el asignado;
    /// sin ninguno, quien emite.
    /// </summary>
    public async Task<OrdersSheetData> BuildOrdersAsync(PatientRecord patient, string encounterId)
    {
        var actor = clinic.Actor;
        if (!clinic.Can(ClinicAction.ViewClinicalRecord))
            throw new ClinicException("Su perfil no ve la historia clínica.", ClinicError.NotAllowed);
        var store = clinic.Store;
        var e = await store.GetEncounterAsync(actor, encounterId)
            ?? throw new ClinicException("Esa atención ya no existe.", ClinicError.NotFound);
        // An encounter that belongs to another patient is refused even though its id exists.
        if (e.PatientId != patient.Id)
            throw new ClinicException("La atención no es de este paciente.", ClinicError.Invalid);
        // Orders whose text is blank or whitespace count as no orders.
        if (!e.Orders.Any(o => !string.IsNullOrWhiteSpace(o.Text)))
            throw new ClinicException("La atención no tiene órdenes.", ClinicError.Invalid);
        // The closing user wins over the assigned one. The user list is read only when one of them
        // is set. If the id matches no user, the current clinic user is used.
        var ownerId = e.ClosedBy ?? e.AssignedTo;
        var owner = ownerId is null ? null : (await store.ListUsersAsync()).FirstOrDefault(x => x.Id == ownerId);
        return new OrdersSheetData
        {
            Clinic = clinic.Settings,
            Patient = patient,
            Encounter = e,
            Professional = PrescriberFor(owner ?? clinic.User),
            Place = PlaceFor(clinic.Settings),
            Design = await profiles.CurrentPdfDesignAsync(),
            PrintedBy = actor.DisplayName,
            PrintedAt = DateTime.Now,
        };
    }

    /// <summary>
    /// Guarda en el expediente la orden de laboratorio de la atención (PDF) y
    /// la registra.
    /// </summary>
    public async Task<(PatientDocument Doc, string Path)> SaveOrdersAsync(PatientRecord patient, Encounter e)
    {
        var data = await BuildOrdersAsync(patient, e.Id);
        var bytes = await Task.Run(() => ClinicPdf.OrdersSheet(data));
        // The sheet and the file use the encounter as re-read from the store, not the one passed
        // in.
        var saved = data.Encounter;
        var store = clinic.Store;
        var actor = clinic.Actor;
        var doc = await store.AddDocumentAsync(actor, new NewDocument(
            patient.Id, saved.Id, PatientDocumentKind.Orden, $"Orden de exámenes {saved.Number}",
            ClinicPdf.OrdersFileName(saved), "application/pdf"), bytes);
        await store.LogAsync(actor, AccessKind.PrescriptionEmitted, patient.Id, saved.Id,
            $"Orden de exámenes {saved.Number}");
        return (doc, await store.GetDocumentPathAsync(actor, doc.Id));
    }
}
