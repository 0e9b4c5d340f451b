using RaldaRix.Core.Integration;
using RaldaRix.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace RaldaRix.Shared.Components;

/// <summary>
/// Sistemas conectados: las historias clínicas que pueden pedirle al usuario que firme
/// ("Firmar con RaldaRix"). La lista se guarda en el perfil local del usuario.
/// </summary>
public partial class ConnectedSystemsCard
{
    [Inject] private ProfileStore Profiles { get; set; } = default!;

    private string? _typed;
    private string? _error;

    /// <summary>Orígenes conectados, en el orden en que se agregaron.</summary>
    private List<string> Systems
    {
        get
        {
            // Fills a null list in place without saving the profile.
            return Profiles.Current.ConnectedSystems ??= [];
        }
    }

    private void OnKey(KeyboardEventArgs e)
    {
        if (e.Key is "Enter" or "NumpadEnter")
            Add();
    }

    private void Add()
    {
        _error = null;
        try
        {
            // An IntegrationException from here shows its message and keeps the typed text for
            // correction.
            var origin = ConnectedSystems.Normalize(_typed);
            var profile = Profiles.Current;
            profile.ConnectedSystems ??= [];

            // Matching ignores case, so re-adding a known origin only clears the box, with no
            // error and no save.
            if (profile.ConnectedSystems.Contains(origin, StringComparer.OrdinalIgnoreCase))
            {
                _typed = null; // ya estaba
                return;
            }
            // Checked after the duplicate test, so a duplicate still clears quietly when the list
            // is full.
            if (profile.ConnectedSystems.Count >= 20)
            {
                _error = "Puede tener hasta 20 sistemas.";
                return;
            }

            profile.ConnectedSystems.Add(origin);
            Profiles.Save(profile);
            _typed = null;
        }
        catch (IntegrationException ex) { _error = ex.Message; }
    }

    private void Remove(string origin)
    {
        var profile = Profiles.Current;
        profile.ConnectedSystems?.RemoveAll(s => string.Equals(s, origin, StringComparison.OrdinalIgnoreCase));
        Profiles.Save(profile);
    }
}
