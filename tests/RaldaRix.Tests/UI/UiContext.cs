using AngleSharp.Dom;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Core.Hce;
using RaldaRix.Shared.Services;
using RaldaRix.Tests.Shared;

namespace RaldaRix.Tests.UI;

/// <summary>
/// Un contexto de bUnit con los servicios que registra <c>AddRaldaRix</c> sobre un host de
/// prueba que firma en este equipo; el JavaScript responde lo de por defecto.
/// </summary>
public abstract class UiContext : BunitContext
{
    protected LocalTestHost Host { get; } = new();

    protected UiContext()
    {
        // Loose mode answers any JavaScript call that was not set up with default values instead
        // of failing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton(Host);
        Services.AddRaldaRix<LocalTestHost>(ownsClinicData: true);
    }

    /// <summary>Una clínica con una médica administradora que ya entró con su PIN.</summary>
    protected async Task<ClinicSession> SignedInClinicAsync()
    {
        var clinic = Services.GetRequiredService<ClinicSession>();
        await clinic.Store.SaveSettingsAsync(ClinicActor.Setup, new ClinicSettings { Name = "Consultorio San Martín" });
        var ana = await clinic.Store.SaveUserAsync(ClinicActor.Setup, new ClinicUser
        {
            Id = "", DisplayName = "Ana Torres", Roles = ClinicRole.Administrador | ClinicRole.Medico,
        }, "432198");
        await clinic.RecomputeAsync();
        // The sign-in succeeds only with the PIN given at 553.
        Assert.NotNull(await clinic.SignInAsync(ana.Id, "432198"));
        return clinic;
    }

    /// <summary>La renovación aceptada (salvo que se pida lo contrario) y el perfil de una médica con su CMP y su consultorio.</summary>
    protected void AcceptedDoctorProfile(bool acceptTerms = true)
    {
        if (acceptTerms) Services.GetRequiredService<RenewalService>().Accept();
        var profiles = Services.GetRequiredService<ProfileStore>();
        var p = profiles.Current;
        p.DoctorName = "Rosa Quispe Huamán";
        p.Cmp = "054321";
        p.EstablishmentName = "Consultorio San Martín";
        p.City = "Lima";
        profiles.Save(p);
    }

    /// <summary>El campo de texto de la etiqueta que empieza con <paramref name="label"/>.</summary>
    protected static IElement Input(IRenderedComponent<Microsoft.AspNetCore.Components.IComponent> cut, string label) =>
        cut.FindAll("label").First(l => l.TextContent.TrimStart().StartsWith(label, StringComparison.Ordinal))
            .QuerySelector("input, select, textarea")!;

    private bool _disposed;

    /// <summary>Los servicios de la clínica solo se liberan de forma asíncrona.</summary>
    protected override void Dispose(bool disposing)
    {
        // On the finalizer path no managed services are touched.
        if (!disposing) { base.Dispose(false); return; }
        // This guard makes a second Dispose a no-op.
        if (_disposed) return;
        _disposed = true;
        // The clinic services only dispose asynchronously, so the test blocks on that here. The
        // host is disposed only after the services that use it.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
        Host.Dispose();
    }
}
