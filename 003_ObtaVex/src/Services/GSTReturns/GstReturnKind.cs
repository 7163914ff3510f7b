namespace ObtaVex.Services.GSTReturns;

/// <summary>Return/report types under GST Reports (office + CA workspace).</summary>
public enum GstReturnKind
{
    Gstr1,
    Gstr3B,
    Gstr2,
    Gstr4Annual,
    Gstr9,
    Gstr4Quarterly,
    Gstr9C
}
