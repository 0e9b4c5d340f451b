/*
 * Checks that ProfileStore keeps the doctor's profile and logo in the test host's storage and
 * builds the PDF design from them. It also checks that turning branding off strips the logo and
 * the accent colour while keeping the style. Each test shares one LocalTestHost, which is disposed
 * after the test.
 */
using RaldaRix.Core.Documents;
using RaldaRix.Shared.Services;

namespace RaldaRix.Tests.Shared;

public sealed class ProfileStoreTests : IDisposable
{
    private readonly LocalTestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task The_profile_is_saved_and_read_back_with_its_pdf_design()
    {
        var store = new ProfileStore(_host);
        var p = store.Current;
        p.DoctorName = "Dra. Ana Torres";
        p.Cmp = "012345";
        p.EstablishmentName = "Consultorio San Martín";
        p.PdfStyle = PdfStyle.Elegante;
        p.AccentHex = "#0A7F5A";
        p.PaperFormat = PaperFormat.A4;
        store.Save(p);
        store.SaveLogo([0x89, 0x50, 0x4E, 0x47]);

        // A second store on the same host must load what the first one saved, so this reads back
        // from storage rather than from memory.
        var again = new ProfileStore(_host);
        Assert.Equal("Dra. Ana Torres", again.Current.DoctorName);
        Assert.True(again.Current.IsComplete);
        Assert.Equal("Consultorio San Martín", again.Current.ToEstablishment().Name);
        var design = await again.CurrentPdfDesignAsync();
        Assert.Equal(PdfStyle.Elegante, design.Style);
        Assert.Equal(PaperFormat.A4, design.Paper);
        Assert.Equal("#0A7F5A", design.AccentHex);
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], design.Logo);
    }

    [Fact]
    public async Task Without_branding_the_logo_and_the_own_colour_stay_out_of_the_pdf()
    {
        // BrandingAllowed is consulted when the design is built, and here it always answers false.
        var store = new ProfileStore(_host) { BrandingAllowed = () => false };
        var p = store.Current;
        // The style is set on Current without calling Save, and the design still picks it up.
        p.PdfStyle = PdfStyle.Moderno;
        p.AccentHex = "#112233";
        store.SaveLogo([1, 2, 3]);

        var design = await store.CurrentPdfDesignAsync();

        Assert.Equal(PdfStyle.Moderno, design.Style);
        Assert.Null(design.Logo);
        Assert.Null(design.AccentHex);
    }
}
