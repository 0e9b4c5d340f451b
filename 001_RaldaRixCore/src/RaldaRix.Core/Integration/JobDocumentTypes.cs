/*
 * String codes a job document's Type may hold, and two arrays built from them.
 */
using System.Text.Json.Serialization;

namespace RaldaRix.Core.Integration;

public static class JobDocumentTypes
{
    public const string Prescription = "receta";
    public const string SickLeave = "descanso";
    public const string Pdf = "pdf";
    public static readonly string[] All = [Prescription, SickLeave, Pdf];
    /// <summary>
    /// Mirrors All, but pdf is replaced by "documento", the fallback kind JobDocument.RegistryKind
    /// gives when Kind is null.
    /// </summary>
    public static readonly string[] RegistryKinds = [Prescription, SickLeave, "documento"];
}
