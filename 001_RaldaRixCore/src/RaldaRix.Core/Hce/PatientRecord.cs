using System;
using System.Linq;

namespace RaldaRix.Core.Hce;

// ------------------------------------------------------------------
// Ficha administrativa del paciente, igual que en un CMA real: la
// identidad, ubicación, datos sociales y contacto de emergencia.
// El HC (RecordNumber) es interno; el documento de identidad es el
// identificador visible.
// ------------------------------------------------------------------

/// <summary>Ficha administrativa de un paciente (historia clínica).</summary>
public sealed record PatientRecord
{
    /// <summary>Id interno (uuid), estable aun si se corrige el documento.</summary>
    public required string Id { get; init; }

    /// <summary>Tipo de documento: DNI, CE, PAS, SD.</summary>
    public string DocumentType { get; init; } = "DNI";

    /// <summary>Documento de identidad — el identificador visible del paciente.</summary>
    public string DocumentNumber { get; init; } = "";

    /// <summary>Número de HC interno del registro.</summary>
    public string RecordNumber { get; init; } = "";

    /// <summary>
    /// Must not be null, because ListName and FullName call Trim on it. Blank surnames are dropped
    /// from LastNames, so when only LastName2 is set there is no leading space.
    /// </summary>
    public string FirstNames { get; init; } = "";
    public string LastName1 { get; init; } = "";
    public string LastName2 { get; init; } = "";

    /// <summary>Apellidos juntos (lo que se imprime a la izquierda de la ficha).</summary>
    public string LastNames => string.Join(" ",
        new[] { LastName1, LastName2 }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

    /// <summary>Nombre de listado en estilo CMA: "APELLIDOS, Nombre". Sin apellidos, solo el nombre.</summary>
    public string ListName => LastNames.Length == 0 ? FirstNames.Trim() : $"{LastNames}, {FirstNames.Trim()}";

    /// <summary>Nombre completo en orden natural ("Nombre Apellido Apellido").</summary>
    public string FullName => $"{FirstNames.Trim()} {LastNames}".Trim();

    public DateOnly? BirthDate { get; init; }

    /// <summary>Sexo: "M" o "F".</summary>
    public string Sex { get; init; } = "";

    public string Phone { get; init; } = "";
    public string Email { get; init; } = "";
    public string Address { get; init; } = "";

    /// <summary>Distrito (clave del catálogo Ubigeo de Perú).</summary>
    public string District { get; init; } = "";

    /// <summary>Lugar de nacimiento.</summary>
    public string BirthPlace { get; init; } = "";

    /// <summary>Nacionalidad / procedencia.</summary>
    public string Origin { get; init; } = "";

    public string Occupation { get; init; } = "";

    /// <summary>Estado civil: SOLTERO, CASADO, CONVIVIENTE, DIVORCIADO, VIUDO.</summary>
    public string MaritalStatus { get; init; } = "";

    /// <summary>Grado de instrucción (datos sociales de la ficha HIS).</summary>
    public string EducationLevel { get; init; } = "";

    /// <summary>Grupo sanguíneo: "A+", "O−", etc. Datos clínicos básicos.</summary>
    public string BloodType { get; init; } = "";

    /// <summary>Aseguradora/EPS y N° de afiliación.</summary>
    public string Insurance { get; init; } = "";

    public string EmergencyContact { get; init; } = "";
    public string EmergencyPhone { get; init; } = "";

    /// <summary>Tutor legal (menor de edad): nombre completo.</summary>
    public string GuardianName { get; init; } = "";

    /// <summary>Documento del tutor legal. Vacío para adultos.</summary>
    public string GuardianDocument { get; init; } = "";

    public string Notes { get; init; } = "";

    /// <summary>
    /// These are not nullable, so when left unset they hold DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
    public string CreatedBy { get; init; } = "";
    public int Rev { get; init; }

    /// <summary>Etiqueta del documento ya formateada para la cabecera ("DNI 12345678", "Sin documento").</summary>
    public string DocumentLabel => DocumentType == "SD" ? "Sin documento" : $"{DocumentType} {DocumentNumber}";

    /// <summary>Edad en años cumplidos en la fecha dada, o nula si no hay fecha de nacimiento.</summary>
    public int? AgeYears(DateOnly on)
    {
        // A birth date after "on" returns null, never a negative age. One year is subtracted while
        // this year's birthday is still ahead: born on the 15th of a month and evaluated on the
        // 14th of that month 24 years later gives 23.
        if (BirthDate is not DateOnly b || b > on) return null;
        var years = on.Year - b.Year;
        return (on.Month < b.Month || (on.Month == b.Month && on.Day < b.Day)) ? years - 1 : years;
    }

    /// <summary>Edad en el formato de la ficha HIS: "47 años" / "3 meses" / "20 días".</summary>
    public string? AgeLabel(DateOnly on)
    {
        if (BirthDate is not DateOnly b || b > on) return null;

        // This cannot be null here, because the guard above matches the one in AgeYears.
        int years = AgeYears(on)!.Value;
        // From two years up the label shows years, so a child of 18 months falls through and reads
        // "18 meses".
        if (years >= 2) return $"{years} años";
        // Counts completed months: born on the 10th and checked on the 9th three months later
        // gives 3 - 1 = 2.
        int months = (on.Year - b.Year) * 12 + on.Month - b.Month - (on.Day < b.Day ? 1 : 0);
        if (months >= 1) return months == 1 ? "1 mes" : $"{months} meses";
        // Under one month the label counts days, so the day of birth itself reads "0 días".
        int days = on.DayNumber - b.DayNumber;
        return days == 1 ? "1 día" : $"{days} días";
    }

    /// <summary>Paciente en el formato de los documentos: nombre, documento, edad, sexo y HC.</summary>
    public Documents.Patient ToDocumentPatient(DateOnly on) =>
        new(FullName, DocumentType, DocumentNumber, AgeYears(on), Sex, RecordNumber);
}
