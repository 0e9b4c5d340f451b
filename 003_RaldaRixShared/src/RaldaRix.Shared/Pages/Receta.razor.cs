/*
 * Adds two private boolean flags to the partial Receta Blazor component, which also implements
 * IDisposable.
 */
using System.Net.Http.Json;
using System.Text.Json;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using RaldaRix.Core;

namespace RaldaRix.Shared.Pages;

public partial class Receta : ComponentBase, IDisposable
{
    private bool _busy;
    private bool _inputOpen;
}
