using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Shared.Services;

namespace RaldaRix.Lan;

/// <summary>
/// Anota en cada circuito el equipo vinculado que lo abrió (y su nombre en la sesión de la
/// clínica, para el registro de accesos) y deja sus servicios a mano (<see cref="LanAmbient"/>)
/// mientras atiende cada acción de la página.
/// </summary>
public sealed class LanCircuitHandler(LanCircuit circuit, IServiceProvider services, AuthenticationStateProvider authentication) : CircuitHandler
{
    internal const string DeviceClaim = "df_equipo";

    /// <summary>La identidad con la que el servidor pasa el equipo de la petición al circuito.</summary>
    internal static ClaimsPrincipal Principal(string deviceId)
        => new(new ClaimsIdentity([new Claim(DeviceClaim, deviceId)], DeviceClaim));

    public override async Task OnCircuitOpenedAsync(Circuit opened, CancellationToken cancellationToken)
    {
        var state = await authentication.GetAuthenticationStateAsync();
        circuit.DeviceId = state.User.FindFirst(DeviceClaim)?.Value ?? "";
        // En la computadora principal no hay equipos vinculados ni puesto que nombrar.
        if (services.GetService<LanAccess>()?.Devices.FirstOrDefault(d => d.Id == circuit.DeviceId) is { } device)
            services.GetRequiredService<ClinicSession>().StationName = device.Name;
    }

    public override Func<CircuitInboundActivityContext, Task> CreateInboundActivityHandler(Func<CircuitInboundActivityContext, Task> next)
        => async context =>
        {
            LanAmbient.Services = services;
            await next(context);
        };
}
