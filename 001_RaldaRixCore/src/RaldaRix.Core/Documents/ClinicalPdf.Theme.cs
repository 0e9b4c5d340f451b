/*
 * ThemeKit holds the theme-dependent defaults for clinical PDFs, on top of the shared Kit layout.
 * Concrete themes override it. Most colour choices go through the virtual hooks TitleColor,
 * LabelColor and OrnamentColor, which all default to the palette accent, so a subclass can
 * recolour titles, captions and ornaments without rewriting the layout methods. Header, Patient,
 * Item and Period pass palette colours and Ctx-scaled sizes to BrandRow, PatientBoxes, ItemRow and
 * PeriodCells. SickLeaveBody stacks the certificate sections in a fixed order. The static helpers
 * at the end build the patient field list and split it into one or two rows.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    ///<summary>Lo que <em>varía</em> según el TEMA. Lo que es común — margen, líneas finas,
    ///lugar de título, cadena, QR, pie, imágenes (y su decimación) — vive en Kit de abajo:
    ///así un tema JAMÁS puede olvidarse el QR (lo heredó de Mono) ni dejar de decimar las
    ///imágenes.</summary>
    private abstract partial class ThemeKit : Kit
    {
        /// <summary>
        /// Small contexts get a 26-point margin and the rest 42.
        /// </summary>
        public override float Margin(Ctx c) => c.Small ? 26 : 42;
        /// <summary>
        /// ExtraLeft returns zero, so the header's left padding matches its right padding.
        /// </summary>
        public override float ExtraLeft(Ctx c) => 0;
        public override float ContentPad(Ctx c) => c.F(11);
        public override void Decor(LayersDescriptor l, Ctx c, DocInfo d) { }
        public override bool AlwaysEmblem(Ctx c) => c.Cert;       // los certificados siempre la llevan
        /// <summary>
        /// The caduceus is drawn in the accent colour and then faded through Faint: 0.07 opacity in
        /// mono mode, 0.06 otherwise.
        /// </summary>
        public override EmblemArt Emblem(Ctx c) => new(
            Faint(Art.Caduceus(c.P.Accent, 1.4), c.Mono ? 0.07 : 0.06), new(0.3f, 0.6f), 0);

        protected virtual string TitleColor(Ctx c) => c.P.Accent;   // el título adopta SIEMPRE el acento del tema (también en B/N)
        protected virtual string LabelColor(Ctx c) => c.P.Accent;
        protected virtual string Ornament => "diamond";                 // la forma del ornamento bajo el título del certificado
        protected virtual string OrnamentColor(Ctx c) => c.P.Accent;

        /// <summary>
        /// Label and Value are the style pair given to PatientBoxes, and Label is reused by Labeled
        /// and Diagnosis. Overriding LabelColor therefore recolours every field caption at once.
        /// </summary>
        protected Look Label(Ctx c) => new(c.F(6.3f), 7, LabelColor(c), 0.12f, true);
        protected Look Value(Ctx c) => new(c.F(9), 6, c.P.Ink);

        public override void Header(IContainer x, Ctx c, DocInfo d)
        {
            x.PaddingLeft(c.M + c.ExtraLeft).PaddingRight(c.M).PaddingTop(c.M).Column(col =>
            {
                // TitleBlock is passed as a callback, so BrandRow chooses the alignment it
                // receives.
                col.Item().Element(e => BrandRow(e, c, onDark: false,
                    new Look(c.F(12.5f), 7, c.P.Deep), c.P.Muted, (t, a) => TitleBlock(t, c, d, a)));
                // This thin rule fades from the accent through the line colour to fully
                // transparent white (alpha 00).
                col.Item().PaddingTop(c.F(10)).Height(1.2f).BackgroundLinearGradient(
                    0, [c.P.Accent, c.P.Line, "#00FFFFFF"]);
            });
        }

        protected virtual void TitleBlock(IContainer x, Ctx c, DocInfo d, HA a, string? color = null, string? sub = null)
        {
            x.Column(col =>
            {
                // Certificates show the fixed heading CERTIFICADO here, because d.Title is printed
                // centred in the body by CertTitle. Passing null for color or sub falls back to
                // TitleColor and Muted.
                col.Item().Align(a).Text(d.Cert ? "CERTIFICADO" : d.Title).Apply(new Look(c.F(8.5f), 8, color ?? TitleColor(c), .2f));
                col.Item().PaddingTop(c.F(2)).Align(a).Text($"N.° {d.Id}").Apply(new Look(c.F(8), 5, sub ?? c.P.Muted, .08f));
            });
        }

        public override void Patient(IContainer x, Ctx c, Patient pt, DateTime issued)
            => PatientBoxes(x, c, pt, issued, c.P.Soft, null, 6, Label(c), Value(c));

        public override void Labeled(IContainer x, Ctx c, string label, string text)
        {
            x.Column(col =>
            {
                // The caption is upper-cased with the Pe culture before the Label style is
                // applied.
                col.Item().Text(label.ToUpper(Pe)).Apply(Label(c));
                col.Item().PaddingTop(1).Text(text).FontColor(c.P.Body);
            });
        }

        public override void RxTitle(IContainer x, Ctx c)
        {
            x.Row(r =>
            {
                r.AutoItem().Element(e => RxGlyph(e, c, c.P.Accent, c.F(22)));
                r.RelativeItem().PaddingLeft(c.F(8)).AlignBottom().PaddingBottom(c.F(4)).Height(0.8f)
                    .BackgroundLinearGradient(0, [c.P.Line, "#00FFFFFF"]);
            });
        }

        public override void Item(IContainer x, Ctx c, int idx, PrescriptionItem it)
        {
            // Each prescription line gets a hairline underneath and a filled accent circle with
            // white text from the index that ItemRow supplies.
            ItemRow(x.BorderBottom(.5f).BorderColor(c.P.Hair).PaddingBottom(c.F(5)), c, idx, it, c.F(24),
                (e, i) => CircleBadge(e, c, c.F(16), c.P.Accent, White, i.ToString()),
                c.P.Ink, c.P.Accent);
        }

        public override void Period(IContainer x, Ctx c, SickLeave sl)
            => PeriodCells(x, c, sl, c.P.Soft, c.P.Accent, 8, null, null, null);

        public override void SickLeaveBody(ColumnDescriptor col, Ctx c, SickLeave sl, DocInfo d)
        {
            // Small pages use tighter spacing between sections (8 instead of 10 before scaling).
            col.Spacing(c.F(c.Small ? 8 : 10));
            col.Item().PaddingBottom(c.F(c.Small ? 0 : 4)).Element(e => CertTitle(e, c, d));
            col.Item().PaddingTop(c.F(2)).Element(e => Patient(e, c, sl.Patient, sl.IssuedAt));
            col.Item().PaddingTop(c.F(3)).Element(e => Certifies(e, c, sl));
            col.Item().Element(e => Period(e, c, sl));
            // The diagnosis block appears when either the code or the text is present. Diagnosis
            // then handles each one being null on its own.
            if (sl.DiagnosisCie10 is not null || sl.DiagnosisText is not null)
                col.Item().Element(e => Diagnosis(e, c, sl.DiagnosisCie10, sl.DiagnosisText));
            if (sl.Observations is not null)
                col.Item().Element(e => Labeled(e, c, "Observaciones", sl.Observations));
            col.Item().PaddingTop(c.F(2)).Row(r =>
            {
                r.RelativeItem().AlignBottom()
                    .Text("Se expide el presente a solicitud del interesado para los fines que estime conveniente.")
                    .FontColor(c.P.Muted).FontSize(c.F(7.5f));
                // d.Note sits bottom-aligned and italic to the right of the closing sentence.
                r.AutoItem().AlignBottom().PaddingLeft(c.F(12)).Text(d.Note)
                    .Apply(new Look(c.F(8.5f), 5, c.P.Ink)).Italic();
            });
        }

        /// <summary>
        /// By default the ornament is shown and the number is hidden in the body. For certificates
        /// the number still appears in the footer through FooterNote.
        /// </summary>
        protected virtual bool CertOrnament => true;
        protected virtual bool CertNumber => false;

        protected virtual void CertTitle(IContainer x, Ctx c, DocInfo d)
        {
            x.Column(col =>
            {
                if (CertOrnament)
                {
                    // The divider spans 42% of the usable width.
                    col.Item().PaddingBottom(c.F(6)).AlignCenter().Width(c.Usable * .42f).Height(c.F(6))
                        .Svg(Art.Divider(OrnamentColor(c), Ornament));
                }
                col.Item().AlignCenter().Text(d.Title).Apply(new Look(c.F(13f), 8, TitleColor(c), .2f)).AlignCenter();
                if (CertNumber)
                    col.Item().PaddingTop(c.F(3)).AlignCenter().Text($"N.° {d.Id}").Apply(new Look(c.F(7.5f), 5, c.P.Muted, .2f));
            });
        }

        protected virtual void Certifies(IContainer x, Ctx c, SickLeave sl)
        {
            x.Text(t =>
            {
                t.Justify();
                t.DefaultTextStyle(s => s.FontSize(c.F(9.6f)).FontColor(c.P.Body).LineHeight(1.45f));
                t.Span("El médico que suscribe ");
                t.Span("CERTIFICA").Bold().FontColor(TitleColor(c)).LetterSpacing(.08f);
                t.Span(" que el/la paciente arriba identificado(a) ha sido evaluado(a) y, por su estado de salud, requiere descanso médico por ");
                // The :00 format pads the day count to two digits, so 3 prints as (03) and 12
                // stays (12). Only exactly 1 day uses the singular DÍA.
                t.Span($"{InWords(sl.Days).ToUpper(Pe)} ({sl.Days:00}) {(sl.Days == 1 ? "DÍA" : "DÍAS")}").Bold().FontColor(c.P.Ink);
                t.Span(", ");
                t.Span(RangeText(sl.From, sl.To)).SemiBold().FontColor(c.P.Ink);
                t.Span(".");
            });
        }

        protected virtual void Diagnosis(IContainer x, Ctx c, string? code, string? text)
        {
            x.Column(col =>
            {
                col.Item().Text("DIAGNÓSTICO (CIE-10)").Apply(Label(c));
                col.Item().PaddingTop(c.F(2)).Row(r =>
                {
                    if (code is not null)
                        r.AutoItem().AlignTop().Background(c.P.Soft).Border(.6f).BorderColor(c.P.Line).CornerRadius(3)
                            .PaddingHorizontal(c.F(5)).PaddingVertical(c.F(1.5f))
                            .Text(code).Apply(new Look(c.F(9f), 8, c.P.Accent, .06f));
                    if (text is not null)
                        r.RelativeItem().PaddingLeft(code is null ? 0 : c.F(7)).AlignMiddle()
                            .Text(text).FontColor(c.P.Body);
                });
            });
        }

        public override void FooterRule(IContainer x, Ctx c)
            => x.LineHorizontal(.5f).LineColor(c.P.Hair);

        public override IContainer VerifyRow(IContainer x, Ctx c) => x;   // los temas no difieren
        public override IContainer QrFrame(IContainer x, Ctx c)
            => x.Background(White).Border(.6f).BorderColor(c.P.Line).CornerRadius(4).Padding(2);
        public override IContainer SigBox(IContainer box, Ctx c)
            => box.Background(White).Border(.7f).BorderColor(c.P.Line).CornerRadius(4);

        /// <summary>
        /// Certificates always show their number in the footer, while other documents show d.Note.
        /// </summary>
        public override string FooterNote(Ctx c, DocInfo d)
            => d.Cert ? $"Certificado N.° {d.Id}" : d.Note;

        public override string LinkColor(Ctx c) => c.P.Accent;
        public override string SigLineColor(Ctx c) => c.P.Ink;
        public override Look PrescriberName(Ctx c) => new(c.F(9), 7, c.P.Ink);
        public override string TicketDivider(Ctx c) => "dashed";
        public override bool TicketInverted(Ctx c) => false;

        /// <summary>Envuelve el dibujo en un grupo con la opacidad pedida.</summary>
        protected static string Faint(string svg, double opacity)
        {
            // open points just past the first '>', which is the end of the opening svg tag.
            // svg[open..^6] drops the last six characters, the length of "</svg>". The input must
            // therefore start with its svg tag and end exactly with "</svg>", because the closing
            // tag is appended again after the group.
            var open = svg.IndexOf('>') + 1;
            return svg[..open] + $"<g opacity='{Art.N(opacity)}'>" + svg[open..^6] + "</g></svg>";
        }

        protected static List<(string Label, string Value, float Boost)> Fields(Patient pt, DateTime issued)
        {
            // Name and document are always present, in that order. FieldRows relies on them being
            // the first two entries.
            var v = new List<(string Label, string Value, float Boost)>
            {
                ("Paciente", pt.FullName, 3f),
                (pt.DocumentType, pt.DocumentNumber, 1.6f)
            };
            // Age and sex are joined only when present. For example, age 34 and sex F give "34
            // años · F" under the caption "Edad · Sexo". If only one is set, the caption is "Edad"
            // or "Sexo". If neither is set, the string is empty and the field is skipped.
            var personal = string.Join(" · ", new[]
            {
                pt.AgeYears is null ? null : $"{pt.AgeYears} años",
                pt.Sex
            }.Where(s => s is not null));
            if (personal.Length > 0)
                v.Add((pt.AgeYears is not null && pt.Sex is not null
                    ? "Edad · Sexo" : pt.AgeYears is not null ? "Edad" : "Sexo", personal, 1.5f));
            // The clinical record is added only when set, so the number of entries can be anywhere
            // from three to five.
            if (pt.ClinicalRecord is not null) v.Add(("H. clínica", pt.ClinicalRecord, 1.4f));
            // The issue date is always added last, in day/month/year and 24-hour time.
            v.Add(("Fecha", issued.ToString("dd/MM/yyyy HH:mm"), 1.9f));
            return v;
        }

        /// <summary>Las filas campo→valor de la hoja: una sola fila si el nombre cabe; si no,
        /// una fila con el nombre y el documento y otra con el resto.</summary>
        protected static List<List<(string Label, string Value, float Boost)>> FieldRows(Ctx c, Patient pt, DateTime issued)
        {
            var f = Fields(pt, issued);
            // The name limit is 24 characters on small pages and 36 otherwise. A 40-character name
            // on a normal page gives two rows: name plus document, then the remaining fields.
            return pt.FullName.Length <= (c.Small ? 24 : 36)
                ? [f]
                : [[f[0], f[1]], f.Skip(2).ToList()];
        }

        protected static void EachRow(IContainer x, Ctx c, Patient pt, DateTime issued, float gap,
            Action<RowDescriptor, List<(string Label, string Value, float Boost)>> row)
        {
            x.Column(col =>
            {
                // gap separates the one or two rows. The callback runs once per row with that
                // row's fields.
                col.Spacing(gap);
                foreach (var r in FieldRows(c, pt, issued))
                    col.Item().Row(rd => row(rd, r));
            });
        }
    }
}
