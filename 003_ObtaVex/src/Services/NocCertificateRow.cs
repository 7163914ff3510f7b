/*
 * Plain data carriers for certificates: a listing row holding the division and firm names stored
 * with each certificate, a division choice with its email text, and a save draft with only the
 * editable fields, since NocCertificateService assigns DocNo and FirmName itself.
 */
namespace ObtaVex.Services;

public sealed class NocCertificateRow
{
    public int Id { get; init; }
    public string DocNo { get; init; } = "";
    public DateTime DocDate { get; init; }
    public string MrName { get; init; } = "";
    public bool UseFemininePronouns { get; init; }
    public int CompanyDivisionId { get; init; }
    public string DivisionName { get; init; } = "";
    public string FirmName { get; init; } = "";
}

public sealed class NocDivisionChoice
{
    public int Id { get; init; }
    public string Name { get; init; } = "";
    public string Emails { get; init; } = "";
}

public sealed class NocCertificateSave
{
    public int Id { get; init; }
    public DateTime DocDate { get; init; }
    public string MrName { get; init; } = "";
    public bool UseFemininePronouns { get; init; }
    public int CompanyDivisionId { get; init; }
}
