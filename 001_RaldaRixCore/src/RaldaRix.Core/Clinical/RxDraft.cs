namespace RaldaRix.Core.Clinical;

/// <summary>A prescription read from a dictation, for the doctor to review before issuing it.</summary>
public sealed class RxDraft
{
    public List<RxDraftItem> Items { get; } = [];
    public string Instructions { get; set; } = "";
    public List<string> Warnings { get; } = [];
    public long ElapsedMicroseconds { get; set; }
    public string PatientName { get; set; } = "";
    /// <summary>"F", "M" or empty.</summary>
    public string Sex { get; set; } = "";
    public int? Age { get; set; }
    public string DocumentNumber { get; set; } = "";
    public string Cie10 { get; set; } = "";
    public string DiagnosisText { get; set; } = "";
}

/// <summary>One drug of a dictated prescription, with what was said about it.</summary>
public sealed class RxDraftItem
{
    public DrugEntry? Drug { get; set; }
    public string Dci { get; set; } = "";
    public string Category { get; set; } = "";
    /// <summary>The words of the dictation this item was read from.</summary>
    public string SourceText { get; set; } = "";
    public string Concentration { get; set; } = "";
    public string Form { get; set; } = "";
    public string Frequency { get; set; } = "";
    public string Dose { get; set; } = "";
    public string Duration { get; set; } = "";
    public string Route { get; set; } = "";
    public string Quantity { get; set; } = "";
    /// <summary>The quantity was computed as dose × takes a day × days.</summary>
    public bool QuantityComputed { get; set; }
    /// <summary>The quantity is the form's usual container, not something said.</summary>
    public bool QuantitySuggested { get; set; }
    public List<string> Warnings { get; } = [];
    /// <summary>The brand said, when the drug was named by its brand.</summary>
    public string Brand { get; set; } = "";
}
