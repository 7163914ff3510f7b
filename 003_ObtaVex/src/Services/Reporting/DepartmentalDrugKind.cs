/*
 * The five drug categories that departmental drug reporting distinguishes.
 */
namespace ObtaVex.Services.Reporting;

public enum DepartmentalDrugKind
{
    ScheduleH,
    ScheduleH1,
    ScheduleX,
    Nrx,
    Tb
}
