namespace RaldaRix.Core.Agenda;

/// <summary>Un grupo de la planificación: un día concreto con su encabezado en lenguaje del
/// doctor y sus citas ya ordenadas; el día sin citas lleva una lista vacía (sigue contando:
/// "Libre" no es lo mismo que "no hay datos").</summary>
public sealed record AgendaDay(DateOnly Day, string Label, IReadOnlyList<Appointment> Items)
{
    /// <summary>Encabezado con el recuento: «Hoy · martes 19/5 · 3 citas» (lo cancelado no se cuenta).</summary>
    public string Header
    {
        // Only "Hoy", "Mañana" and "Ayer" get the date appended; any other label is shown as it
        // stands.
        get
        {
            var date = MessageTemplates.DateText(Day.ToDateTime(TimeOnly.MinValue));
            var named = Label is "Hoy" or "Mañana" or "Ayer" ? Label + " · " + date : Label;
            var n = Items.Count(a => a.Status != AppointmentStatus.Cancelada);
            // With no active appointments the count is left off; otherwise 1 gives "1 cita" and 3
            // gives "3 citas".
            return n == 0 ? named : named + $" · {n} cita" + (n == 1 ? "" : "s");
        }
    }
}
