/*
 * Builds a prescription PDF from the conversational form state F in one of two ways. Emit renders
 * it, signs it with the session key, builds a registry entry and saves it; Generate renders an
 * unsigned copy. Both then share the same tail: optionally prepare delivery to the patient during
 * a call, remember the form, report through Done, record history and finally send. _busy brackets
 * each run, and errors end up in _error instead of propagating.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using RaldaRix.Core.Clinical;
using RaldaRix.Core.Documents;
using RaldaRix.Core.Signing;
using RaldaRix.Shared.Services;

namespace RaldaRix.Shared.Pages
{
    /// <summary>
    /// La receta, en el chat: una secuencia de pasos conversacionales sobre el
    /// MISMO motor de firma que las demás herramientas. Un paso a la vez; el
    /// doctor escribe o ELIGE (una clase calma no debería teclear dieciocho
    /// medicamentos cuando puede tocar). No hay formulario ni wizard de seis
    /// pasos: es una conversación que termina en una receta.
    /// </summary>
    public partial class Receta : ComponentBase, IDisposable
    {
        private enum QKind
        {
            Doctor,
            Text,
            Number,
            Choice,
            Meds,
            Review
        }

        /// <summary>
        /// Signed path. Signing exceptions show their own message, while any other failure is
        /// prefixed with a generic notice.
        /// </summary>
        private async Task Emit()
        {
            _busy = true;
            try
            {
                // The key is fetched before anything is rendered, so a failure here leaves nothing
                // saved or offered.
                var key = Session.RequireKey();
                var p = Profiles.Current;
                var id = VerificationIds.New();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                RegistryEntry? reg = null;
                var rx = BuildPrescription(id, p);
                // The record copy forces the signature layout, matching SignatureRect(true,
                // design) below; Generate forces it off.
                var design = await Profiles.CurrentPdfDesignAsync() with { DigitalSignature = true };
                byte[]? signedPdf = null;
                var signedName = "";
                // Rendering, signing and saving run off the UI thread. The lambda fills reg,
                // signedPdf and signedName, which are read after the await. outcome is the
                // unwrapped result of SaveOutputAsync.
                var outcome = await Task.Run(() =>
                {
                    var bytes = ClinicalPdf.Render(rx, p.VerificationBaseUrl, design);
                    var signedBytes = _engine.Sign(bytes, key, p.ToSignOptions("Prescripción médica", null) with
                    {
                        Stamp = new VisibleStamp
                        {
                            Position = StampPosition.RightBottom, Page = 1,
                            Rect = ClinicalPdf.SignatureRect(true, design),
                            Subtitle = $"{p.CollegeAcronym} {p.Cmp}"
                        }
                    });
                    reg = RegistryEntry.ForSigned(id, "receta", signedBytes, key.Certificate, p);
                    // The minute-precision local timestamp plus the verification id keep file
                    // names distinct, and the document number is trimmed of surrounding spaces.
                    var name = $"Receta_{F.Doc.Trim()}_{DateTime.Now:yyyyMMdd-HHmm}_{id}.pdf";
                    signedPdf = signedBytes;
                    signedName = name;
                    // En el navegador queda una vía para recuperarlo sin consumir el gesto.
                    if (InBrowser)
                        _webPdf = Handoff.Offer(name, signedBytes);
                    return Host.SaveOutputAsync(name, signedBytes);
                });
                // Captured before Remember and Done run, so Record receives the values the
                // document was built from.
                var patient = F.Patient;
                var doc = F.Doc;
                // signedPdf is set inside the lambda before saving, so it is non-null whenever
                // saving completed.
                var send = _sendToPatient && F.InCall && signedPdf != null;
                if (send)
                    _delivery.Prepare(signedPdf!, signedName, true, VerificationIds.Url(p.VerificationBaseUrl, id), F.StartedAt, true, F.Method);
                Memory.Remember(F, DateTime.Now);   // lo de hoy sirve para la PRÓXIMA vez
                // The elapsed time covers render, sign and save.
                Done((id, outcome,
                    sw.ElapsedMilliseconds), signed: true,
                    reg);
                await Record(HistoryDocKind.Receta, signed: true, patient, doc, id, outcome);
                // Sending comes last, after history is recorded; the callback re-renders the
                // component as delivery progresses.
                if (send)
                    await _delivery.SendAsync(Tele, () => InvokeAsync(StateHasChanged));
            }
            catch (SigningException ex) { _error = ex.Message; }
            catch (Exception ex) { _error = $"No se pudo emitir la receta: {ex.Message}"; }
            finally { _busy = false; }
        }

        /// <summary>
        /// Unsigned path. It needs no session key and produces no registry entry.
        /// </summary>
        private async Task Generate()
        {
            _busy = true;
            try
            {
                var p = Profiles.Current;
                var id = VerificationIds.New();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var design = await Profiles.CurrentPdfDesignAsync() with { DigitalSignature = false };
                var rx = BuildPrescription(id, p);
                var bytes = await Task.Run(() => ClinicalPdf.Render(rx, p.VerificationBaseUrl, design));
                var name = $"Receta_{F.Doc.Trim()}_{DateTime.Now:yyyyMMdd-HHmm}_{id}.pdf";
                // When the host cannot sign locally, nothing is saved and the file name itself
                // stands in as the location reported.
                var where = Host.CanSignLocally ? await Host.SaveOutputAsync(name, bytes) : name;
                if (InBrowser) _webPdf = Handoff.Offer(name, bytes);
                var patient = F.Patient;
                var doc = F.Doc;
                // Unlike Emit, no null check is needed because bytes always exists here.
                var send = _sendToPatient && F.InCall;
                if (send)
                    _delivery.Prepare(bytes, name, true, null, F.StartedAt, false, F.Method);
                Memory.Remember(F, DateTime.Now);
                Done((id, where, sw.ElapsedMilliseconds), signed: false, null);
                // También ésta queda en el registro.
                await Record(HistoryDocKind.Receta, signed: false, patient, doc, id, where);
                if (send)
                    await _delivery.SendAsync(Tele, () => InvokeAsync(StateHasChanged));
            }
            catch (Exception ex) { _error = $"No se pudo generar la receta: {ex.Message}"; }
            finally { _busy = false; }
        }
    }
}
