/*
 * Builds the printable attendance sheet for one encounter as A4 PDF bytes with QuestPDF. Render
 * lays out three parts: a header with clinic and encounter identity, a content column of titled
 * boxes, and a footer with print time and page counts. Most boxes are added only when their data
 * is present. Section draws each titled box and passes an inner column to a lambda. Pair writes a
 * "label: value" line and skips blank values, so sections can call it for every field without
 * checking first. All dates and numbers are formatted with the es-PE culture, and the colour
 * constants are shared by every block.
 */
using System.Globalization;
using RaldaRix.Core.Clinical;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Hce;

public static class ClinicSheetPdf
{
    /// <summary>
    /// Ink is the default text colour and Soft the secondary one. Line colours section borders,
    /// Band fills section title strips, and Accent marks headings and the header rule.
    /// </summary>
    private const string Ink = "#0A2540";
    private const string Soft = "#476175";
    private const string Line = "#C9D8DE";
    private const string Band = "#E7F3F1";
    private const string Accent = "#0F766E";

    /// <summary>
    /// The static constructor sets the QuestPDF license type once, before any member of this class
    /// runs, because QuestPDF will not generate a document without one.
    /// </summary>
    static ClinicSheetPdf() => QuestPDF.Settings.License = LicenseType.Community;

    /// <summary>
    /// An encounter numbered "A-12" gives "Hoja_A-12.pdf"; the number is inserted as it stands.
    /// </summary>
    public static string FileName(Encounter e) => $"Hoja_{e.Number}.pdf";

    /// <summary>
    /// printedAt is passed in by the caller rather than read from the clock, so the footer shows
    /// whatever time the caller supplies.
    /// </summary>
    public static byte[] Render(
        ClinicSettings clinic,
        PatientRecord patient,
        PatientBackground background,
        Encounter e,
        DateTime printedAt)
    {
        // The es-PE culture drives the date patterns, the Spanish weekday name in the follow-up
        // section, the decimal formatting of vitals and the upper and lower casing below.
        var es = CultureInfo.GetCultureInfo("es-PE");
        var on = DateOnly.FromDateTime(e.OpenedAt);                   // edad al momento de la hoja, no al día de hoy

        return Document.Create(doc => doc.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(32);
            // This default style applies to every text in the page unless a call overrides size or
            // colour.
            page.DefaultTextStyle(t => t.FontSize(9.5f).FontColor(Ink));

            page.Header().Column(h =>
            {
                h.Item().Row(r =>
                {
                    r.RelativeItem().Column(c =>
                    {
                        // A blank clinic name falls back to a generic establishment label, so the
                        // header is never empty.
                        c.Item().Text(string.IsNullOrWhiteSpace(clinic.Name) ? "Establecimiento de salud" : clinic.Name)
                            .FontSize(13).Bold();
                        // The filter drops both the null placeholders and blank Address or Phone
                        // values. With only RUC and phone present, the line reads "RUC x · phone",
                        // with no stray separators.
                        var datos = string.Join(" · ", new[]
                        {
                            string.IsNullOrWhiteSpace(clinic.Ruc) ? null : "RUC " + clinic.Ruc,
                            string.IsNullOrWhiteSpace(clinic.Renipress) ? null : "IPRESS " + clinic.Renipress,
                            clinic.Address,
                            clinic.Phone,
                        }.Where(s => !string.IsNullOrWhiteSpace(s)));
                        // If all four pieces are blank, the line is left out entirely.
                        if (datos.Length > 0) c.Item().Text(datos).FontSize(8).FontColor(Soft);
                    });
                    // The right column has a fixed width of 170 points, and the relative item on
                    // the left takes the remaining width.
                    r.ConstantItem(170).AlignRight().Column(c =>
                    {
                        c.Item().AlignRight().Text("HOJA DE ATENCIÓN").FontSize(11).Bold().FontColor(Accent);
                        c.Item().AlignRight().Text(e.Number).FontSize(10).Bold();
                        c.Item().AlignRight().Text($"{e.OpenedAt.ToString("dd/MM/yyyy HH:mm", es)} · {e.Kind}")
                            .FontSize(8).FontColor(Soft);
                    });
                });
                h.Item().PaddingTop(6).LineHorizontal(1.2f).LineColor(Accent);
            });

            page.Content().PaddingTop(8).Column(col =>
            {
                col.Spacing(7);

                Section(col, "Paciente", c =>
                {
                    c.Item().Text(t =>
                    {
                        t.Span(patient.ListName.ToUpper(es)).Bold().FontSize(11);
                    });
                    // This filter removes only null entries, and null! just satisfies the string
                    // array's nullable typing. The document label is coalesced to "" and therefore
                    // always stays in the list.
                    var ident = string.Join("   ·   ", new[]
                    {
                        patient.DocumentLabel ?? "",
                        $"H.C. {patient.RecordNumber}",
                        patient.AgeLabel(on) is { } a ? "Edad " + a : null!,
                        patient.Sex is "F" ? "Femenino" : patient.Sex is "M" ? "Masculino" : null!,
                        patient.BirthDate is { } b ? "Nac. " + b.ToString("dd/MM/yyyy", es) : null!,
                        patient.Insurance is { Length: > 0 } d ? "Seguro " + d : null!,
                    }.Where(s => s is not null));
                    c.Item().Text(ident).FontColor(Soft);
                    // The guardian line appears only when a name is set; the guardian's document
                    // is added in parentheses only when it is non-empty as well.
                    if (patient.GuardianName is { Length: > 0 } gName)
                    {
                        c.Item().Text("Acompañante / apoderado: " + gName
                            + (patient.GuardianDocument is { Length: > 0 } gDoc ? " (" + gDoc + ")" : "")).FontColor(Soft);
                    }
                });

                // Alerta de alergias arriba del todo: lo primero que debe leer el profesional.
                // "NEGADAS"/"Ninguna"/"SIN ALERGIAS CONOCIDAS"/"a determinar" son respuestas de
                // interrogatorio, no alergias: un cartel rojo que dice "ALERGIAS: NEGADAS" es la
                // peor combinación posible para la lectura clínica (nunca se renderiza en rojo).
                if (!string.IsNullOrWhiteSpace(background.Allergies) &&
                    SqliteClinicStore.HasRealAllergy(background.Allergies))
                {
                    // The allergy banner is added straight to the column instead of through
                    // Section, so it has no title strip and stands apart from the boxed sections.
                    col.Item().Background("#FDECEC").Border(0.8f).BorderColor("#E5A1A1").Padding(6)
                        .Text(t =>
                        {
                            t.Span("ALERGIAS: ").Bold().FontColor("#9B1C1C");
                            t.Span(background.Allergies).FontColor("#9B1C1C");
                        });
                }

                // The whole block is skipped when the background reports empty; otherwise each
                // Pair still hides its own blank fields.
                if (!background.IsEmpty)
                    Section(col, "Antecedentes", c =>
                    {
                        Pair(c, "Patológicos", background.Pathological);
                        Pair(c, "Quirúrgicos", background.Surgical);
                        Pair(c, "Familiares", background.Family);
                        Pair(c, "Medicación habitual", background.Medications);
                        Pair(c, "Gineco-obstétricos", background.GynecoObstetric);
                        Pair(c, "Hábitos", background.Habits);
                        Pair(c, "Inmunizaciones", background.Immunizations);
                        Pair(c, "Otros", background.Other);
                    });

                // The triage box appears only when vitals exist and are not empty.
                if (e.Vitals is { } v && !v.IsEmpty)
                    Section(col, "Triaje", c =>
                    {
                        // Each measure becomes a labelled fragment only when it has a value.
                        // Weight uses "0.##", so 70 prints as "70" and 70.25 keeps both decimals;
                        // height uses "0.#", so 165.0 prints as "165".
                        var fila = new[]
                        {
                            v.BloodPressure is null ? null : "PA " + v.BloodPressure + " mmHg",
                            v.HeartRate is { } fc ? $"FC {fc} lpm" : null!,
                            v.RespiratoryRate is { } fr ? $"FR {fr} rpm" : null!,
                            v.TemperatureC is { } t ? "T° " + t.ToString("0.0", es) + " °C" : null!,
                            v.SpO2 is { } sp ? $"SpO₂ {sp} %" : null!,
                            v.WeightKg is { } kg ? "Peso " + kg.ToString("0.##", es) + " kg" : null!,
                            v.HeightCm is { } th ? "Talla " + th.ToString("0.#", es) + " cm" : null!,
                            v.Bmi is { } bm ? "IMC " + bm.ToString("0.0", es) : null!,
                            v.GlucoseMgDl is { } gl ? $"Glucosa {gl} mg/dL" : null!,
                            v.Pain is { } dl ? $"Dolor {dl}/10" : null!,
                        }.Where(s => s is not null);
                        c.Item().Text(string.Join("   ·   ", fila));
                        if (v.Notes is { } nt) c.Item().Text(nt).FontColor(Soft);
                        // The "Registró" line needs TakenBy, and the time is appended only when
                        // TakenAt is also set.
                        if (v.TakenBy is { } tb) c.Item().Text("Registró: " + tb +
                            (v.TakenAt is { } at ? " · " + at.ToString("HH:mm", es) : ""))
                            .FontSize(7.5f).FontColor(Soft);
                    });

                // Anamnesis is always added; if all four fields are blank, the box shows only its
                // title strip.
                Section(col, "Anamnesis", c =>
                {
                    Pair(c, "Motivo de consulta", e.Reason);
                    Pair(c, "Tiempo de enfermedad", e.IllnessTime);
                    Pair(c, "Relato", e.History);
                    Pair(c, "Funciones biológicas", e.BiologicalFunctions);
                });

                // The null-forgiving operator on Exam is backed by this blank check.
                if (!string.IsNullOrWhiteSpace(e.Exam))
                    Section(col, "Examen físico", c => c.Item().Text(e.Exam!));

                if (e.Diagnoses.Count > 0)
                    Section(col, "Diagnósticos", c =>
                    {
                        foreach (var d in e.Diagnoses)
                            c.Item().Text(t =>
                            {
                                t.Span(d.Code + "  ").Bold();
                                t.Span(d.Text);
                                // Only the first character of the diagnosis type's enum name is
                                // printed, so a member whose name starts with P shows "(P)".
                                t.Span($"   ({d.Type.ToString()[0]})").FontColor(Soft);
                            });
                    });

                if (!string.IsNullOrWhiteSpace(e.Plan) || !string.IsNullOrWhiteSpace(e.Treatment))
                    Section(col, "Plan y tratamiento", c =>
                    {
                        Pair(c, "Plan de trabajo", e.Plan);
                        Pair(c, "Indicaciones", e.Treatment);
                    });

                if (e.Prescription.Count > 0)
                    Section(col, "Receta", c =>
                    {
                        // The counter increases as each line is composed, so the items are
                        // numbered 1, 2, 3 in list order.
                        var i = 1;
                        foreach (var it in e.Prescription)
                        {
                            c.Item().Text(t =>
                            {
                                t.Span($"{i++}. {it.Dci} {it.Concentration}, {it.PharmaceuticalForm}").Bold();
                                if (it.Brand is { } br) t.Span($" ({br})");
                                // Route is lowercased with es-PE casing, so "ORAL" ends the line
                                // as ", oral."; without a route, the line ends at the duration.
                                t.Span($" — {QuantityText(it.Quantity)}. {it.Dose} {it.Frequency} por {it.Duration}"
                                    + (it.Route is {} rt ? ", " + rt.ToLower(es) : "") + ".");
                            });
                        }
                        if (e.PrescriptionNotes is { } pn) c.Item().Text(pn).FontColor(Soft);
                    });

                if (e.Orders.Count > 0)
                    Section(col, "Órdenes", c =>
                    {
                        foreach (var o in e.Orders)
                            c.Item().Text($"• {o.Kind}: {o.Text}" + (o.Notes is { } n ? " (" + n + ")" : ""));
                    });

                if (e.Leave is { } lv)
                    Section(col, "Descanso médico", c =>
                        c.Item().Text($"{lv.To.DayNumber - lv.From.DayNumber + 1} día(s): del {lv.From.ToString("dd/MM/yyyy", es)} al {lv.To.ToString("dd/MM/yyyy", es)}" +
                            (lv.Observations is { } lo ? ". " + lo : "")));

                // The follow-up box appears when any one of the three fields is present, and Pair
                // hides the others.
                if (e.NextVisit is not null || !string.IsNullOrWhiteSpace(e.Notes) || !string.IsNullOrWhiteSpace(e.Referral))
                    Section(col, "Seguimiento", c =>
                    {
                        if (e.NextVisit is { } nv) Pair(c, "Próxima cita", nv.ToString("dddd dd/MM/yyyy", es));
                        Pair(c, "Referencia", e.Referral);
                        Pair(c, "Notas", e.Notes);
                    });

                // Each addendum gets its own amber block in list order, placed after all sections
                // and outside the Section boxes.
                foreach (var a in e.Addenda)
                    col.Item().Background("#FFF8E6").Padding(6).Column(c =>
                    {
                        c.Item().Text("ADENDA · " + a.At.ToString("dd/MM/yyyy HH:mm", es) + " · " + a.By)
                            .FontSize(8).Bold();
                        c.Item().Text(a.Text);
                    });

                // An annulled encounter still prints all of its content; this red banner is added
                // after the addenda.
                if (e.Status == EncounterStatus.Anulada)
                    col.Item().Border(1).BorderColor("#9B1C1C").Padding(6)
                        .Text("ATENCIÓN ANULADA · " + e.AnnulReason).Bold().FontColor("#9B1C1C");

                // The empty relative item pushes the 230-point signature block to the right edge.
                col.Item().PaddingTop(28).Row(r =>
                {
                    r.RelativeItem();
                    r.ConstantItem(230).Column(c =>
                    {
                        c.Item().LineHorizontal(0.8f).LineColor(Ink);
                        // The name under the line falls back from the closing signature to the
                        // assigned professional, and then to a placeholder for a handwritten
                        // signature.
                        c.Item().AlignCenter().Text(e.ClosedBySignature ?? e.AssignedName ?? "Firma y sello del profesional")
                            .FontSize(8.5f);
                        // The closing time appears only for encounters that have a ClosedAt value.
                        if (e.ClosedAt is { } cl)
                            c.Item().AlignCenter().Text("Atención cerrada el " + cl.ToString("dd/MM/yyyy HH:mm", es))
                                .FontSize(7.5f).FontColor(Soft);
                    });
                });
            });

            page.Footer().Row(r =>
            {
                // The footer shows printedAt, not OpenedAt, so a reprint carries its own print
                // time.
                r.RelativeItem().Text("Impreso el " + printedAt.ToString("dd/MM/yyyy HH:mm", es) +
                    " · Documento confidencial (Ley 29733). HCE de RaldaRix.")
                    .FontSize(7).FontColor(Soft);
                // QuestPDF fills in the current and total page numbers during layout, giving for
                // example "2 / 3" on every page.
                r.ConstantItem(60).AlignRight().Text(t =>
                {
                    t.CurrentPageNumber().FontSize(7);
                    t.Span(" / ").FontSize(7);
                    t.TotalPages().FontSize(7);
                });
            });
        })).GeneratePdf();
    }

    /// <summary>Cantidad estructurada (ej. "30 tabletas"). Delega en
    /// <see cref="RaldaRix.Core.Clinical.QuantityText.ForDocument"/> para que el impreso quede
    /// alineado con el PDF de receta.</summary>
    private static string QuantityText(string q) => RaldaRix.Core.Clinical.QuantityText.ForDocument(q);

    /// <summary>
    /// The title is uppercased with invariant casing. The body lambda receives an inner column with
    /// 2-point spacing inside 6 points of padding, so callers only add items.
    /// </summary>
    private static void Section(ColumnDescriptor col, string title, Action<ColumnDescriptor> body)
    {
        col.Item().Border(0.6f).BorderColor(Line).Column(c =>
        {
            c.Item().Background(Band).PaddingVertical(3).PaddingHorizontal(6)
                .Text(title.ToUpperInvariant()).FontSize(8).Bold().FontColor(Accent);
            c.Item().Padding(6).Column(inner => { inner.Spacing(2); body(inner); });
        });
    }

    /// <summary>
    /// Null, empty and whitespace-only values return early, so a label never appears without a
    /// value.
    /// </summary>
    private static void Pair(ColumnDescriptor c, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        c.Item().Text(t =>
        {
            t.Span(label + ": ").SemiBold();
            t.Span(value);
        });
    }
}
