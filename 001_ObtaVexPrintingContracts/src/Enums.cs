/*
 * Defines the fixed value sets that the printing contracts use for paper, layout, template
 * content, validation issues and document kinds; no member has an explicit number, so each takes
 * its position from zero, and inserting or reordering members shifts the numbers of the ones after
 * it.
 */
namespace ObtaVex.Printing.Contracts;

public enum PrintPaperSize
{
    A4,
    A5,
    Letter,
    Legal,
    Thermal58Mm,
    Thermal80Mm,
    Custom
}

public enum PrintOrientation
{
    Portrait,
    Landscape
}

public enum PrintPagePortion
{
    FullPage,
    HalfPage,
    Continuous
}

public enum PrintTradeMode
{
    /// <summary>
    /// Any is zero, so an unset PrintTradeMode field or variable defaults to it.
    /// </summary>
    Any,
    Wholesale,
    Retail
}

public enum PrintTemplateEngine
{
    ObtaVexDeclarative
}

public enum PrintElementType
{
    Text,
    Field,
    Line,
    Rectangle,
    Image,
    Barcode,
    QrCode,
    Table,
    PageNumber
}

public enum PrintFieldValueType
{
    Text,
    Integer,
    Decimal,
    Date,
    Boolean,
    Image,
    Collection
}

public enum PrintTemplateIssueSeverity
{
    Warning,
    Error
}

public enum PrintDocumentType
{
    SalesInvoice,
    RetailSalesInvoice,
    CreditNote,
    RetailSalesReturn,
    Report
}

public enum PrintBandType
{
    PageHeader,
    Header,
    Party,
    Items,
    TaxSummary,
    Totals,
    Footer
}
