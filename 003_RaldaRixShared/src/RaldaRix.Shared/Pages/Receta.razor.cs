using System.Net.Http.Json;
using System.Text.Json;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using RaldaRix.Core;

namespace RaldaRix.Shared.Pages;

[Route("/")]
[Route("/receta")]
public partial class Receta : ComponentBase, IDisposable
{
    private bool _busy, _editProfile, _askMode, _focusPending;
    private string? _error, _modeNote;
    private (string Code, string Pdf, long Bytes)? _result;
    private RegistryEntry? _regEntry;
    private TimeSpan? _elapsed;
    private bool _resultSigned;
    private string? _desktopOnly;
    private Components.DictationPanel? _dictation;
    private bool _inputOpen;
    private string? _webPdf, _fromAppointment;
    private ElementReference _input;
    private bool _sendToPatient;
    private bool _tplOpen;
    private string? _tplMsg;
    private const string MedsId = "meds";
    private bool _tolerant;
    private CancellationTokenSource? _searchCts;
    private bool _tableOpen, _tableTried, _tableFromReview;
}
