/*
 * Tests the doctor profile form in its two steps, the name first and the CMP after Continuar. One
 * test checks that OnSaved fires and ProfileStore holds a complete profile. The other checks that
 * saving with no name shows an error, skips the callback and leaves the profile incomplete.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RaldaRix.Shared.Components;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.UI;

public sealed class ProfileFormTests : UiContext
{
    [Fact]
    public void The_profile_form_saves_the_doctor_and_calls_back()
    {
        var saved = false;
        var cut = Render<ProfileForm>(p => p.Add(x => x.OnSaved, () => saved = true));

        Input(cut, "Nombre completo").Input("Rosa Quispe Huamán");
        // Continuar moves to the second step, where the CMP field is.
        cut.FindAll("button").First(b => b.TextContent.Contains("Continuar")).Click();
        Input(cut, "N.º de colegiatura").Input("054321");
        cut.FindAll("button").First(b => b.TextContent.Contains("Guardar mis datos")).Click();

        Assert.True(saved);
        var profile = Services.GetRequiredService<ProfileStore>().Current;
        Assert.Equal("Rosa Quispe Huamán", profile.DoctorName);
        Assert.Equal("054321", profile.Cmp);
        Assert.True(profile.IsComplete);
    }

    [Fact]
    public void Without_a_name_it_is_not_saved()
    {
        var saved = false;
        var cut = Render<ProfileForm>(p => p.Add(x => x.OnSaved, () => saved = true));

        // Saving is tried straight away, with the name still empty.
        cut.FindAll("button").First(b => b.TextContent.Contains("Guardar mis datos")).Click();

        Assert.False(saved);
        Assert.Contains("Escriba su nombre.", cut.Markup);
        Assert.False(Services.GetRequiredService<ProfileStore>().Current.IsComplete);
    }
}
