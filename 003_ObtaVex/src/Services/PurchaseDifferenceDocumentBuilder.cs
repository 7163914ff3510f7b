/*
 * Builds a printable letter listing the lines where a supplier's bill differs from the goods
 * received. Build stacks titles, body text and a 13-column table into a FlowDocument made by
 * LetterDocument, and Table and Row fill that table.
 */
using System.Windows;
using System.Windows.Documents;

namespace ObtaVex.Services;

public static class PurchaseDifferenceDocumentBuilder
{
    public static FlowDocument Build(
        string firmName,
        string supplierName,
        string invoiceNo,
        DateTime invoiceDate,
        string audience,
        IReadOnlyList<PurchaseDifferenceLetterLine> lines)
    {
        // The invoice date prints as dd/MM/yyyy. audience is printed after "For:".
        var document = LetterDocument.Create(1123, 794, 36);
        document.Blocks.Add(LetterDocument.Title(firmName));
        document.Blocks.Add(LetterDocument.Title("Purchase difference"));
        document.Blocks.Add(LetterDocument.Body(
            "Please find the lines where your bill does not match the goods we received. "
            + "The purchase recorded in our books is unchanged."));
        document.Blocks.Add(LetterDocument.Body($"Supplier: {supplierName}"));
        document.Blocks.Add(LetterDocument.Body($"Bill No: {invoiceNo}    Date: {invoiceDate:dd/MM/yyyy}    For: {audience}"));
        document.Blocks.Add(Table(lines));
        document.Blocks.Add(LetterDocument.Body("Kindly correct the short, excess, batch or expiry difference."));
        return document;
    }

    /// <summary>
    /// The 13 widths, the 13 header captions and the 13 values given per line are matched by
    /// position. Adding or reordering a column means changing all three together.
    /// </summary>
    private static Table Table(IReadOnlyList<PurchaseDifferenceLetterLine> lines)
    {
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 8, 0, 8) };
        foreach (var width in new double[] { 150, 55, 55, 62, 55, 62, 70, 78, 70, 78, 58, 62, 90 })
            table.Columns.Add(new TableColumn { Width = new GridLength(width) });
        var head = new TableRowGroup();
        head.Rows.Add(Row(true, "Product", "Pack", "Billed qty", "Received", "Billed free", "Received free",
            "Short", "Excess", "Billed batch", "Physical batch", "Billed exp", "Physical exp", "Value"));
        table.RowGroups.Add(head);
        var body = new TableRowGroup();
        foreach (var line in lines)
            body.Rows.Add(Row(false, line.ProductName, line.Pack, line.BilledQty, line.ReceivedQty,
                line.BilledFree, line.ReceivedFree, line.ShortText, line.ExcessText, line.BilledBatch,
                line.PhysicalBatch, line.BilledExpiry, line.PhysicalExpiry, line.ValueText));
        table.RowGroups.Add(body);
        return table;
    }

    /// <summary>
    /// Each value becomes one cell via LetterDocument.Cell; header decides how the cell is styled
    /// there.
    /// </summary>
    private static TableRow Row(bool header, params string[] values)
    {
        var row = new TableRow();
        foreach (var value in values) row.Cells.Add(LetterDocument.Cell(value, header, false));
        return row;
    }
}
