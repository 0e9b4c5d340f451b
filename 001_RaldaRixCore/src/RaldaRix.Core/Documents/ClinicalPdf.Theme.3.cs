using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace RaldaRix.Core.Documents;

public static partial class ClinicalPdf
{
    private abstract partial class ThemeKit : Kit
    {
    }
}
