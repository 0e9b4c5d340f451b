using RaldaRix.Core.Hce;
using Microsoft.AspNetCore.Components;

namespace RaldaRix.Shared.Pages.Clinica
{
    public partial class Atencion : ComponentBase, IDisposable
    {
        /// <summary>
        /// A null _e means the encounter has not loaded. InThisCall, SpecialBlock and Choosing all
        /// treat null as "no".
        /// </summary>
        private Encounter? _e;
        private PatientRecord? _p;
        private string? _error, _addendum, _annulReason, _orderText;
        private OrderKind _orderKind = OrderKind.Laboratorio;
        private bool _busy, _confirm = false, _confirmClose, _annul;
        private bool _bgDirty, _dirty, _saving;
        private string? _stateFor;      // guarda de re-siembra del plan (por encuentro)
        private bool _quick = false;     // formulario corto de apertura
        // Sección a la que mover el cursor (null = ninguna).
        private int? _focusSection;
        private int? _activeGroup,       // grupo activo
                      _activeSec;          // sección activa
        private DateTime? _savedAt;
        private System.Threading.Timer? _autosave;
        private bool _dxSearched;       // ya buscó al menos una vez
        private CancellationTokenSource? _dxCts;     // cancela la búsqueda en curso
        private CancellationTokenSource? _rxCts;     // cancela la búsqueda de ítems de venta
        private string? _sending;       // qué envío está en curso (para deshabilitar el botón)
        private string? _sendMsg;       // resultado del último envío (ok / error / agotados)
        private string? _irDone;        // ya adjuntado/confirmado — no se vuelve a enviar
        private bool _sendOk;           // llegó o fue adjuntado (no es un error)
        /// <summary>
        /// This is passed as the InputFile accept attribute. It only filters the browser's file
        /// picker to PDF, PNG and JPEG.
        /// </summary>
        private const string UploadAccept =
            "application/pdf,image/png,image/jpeg";
        private bool _callHooked;
    }
}
