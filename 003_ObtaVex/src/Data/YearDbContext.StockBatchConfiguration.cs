/*
 * Maps the StockBatch entity onto the StockBatches table: column lengths, decimal precisions, a
 * date-only expiry column and four indexes that mostly lead with ProductId. ConfigureStockBatch is
 * a private static helper that takes the context's ModelBuilder and registers the whole mapping in
 * one Entity<StockBatch> call.
 */
using Microsoft.EntityFrameworkCore;
using ObtaVex.Models;
using ObtaVex.Services;

namespace ObtaVex.Data
{
    public partial class YearDbContext : DbContext
    {
        private static void ConfigureStockBatch(ModelBuilder modelBuilder)
        {
            // StockBatch carries per-batch MRP +
            // per-field sale rates so different batches of the same product can
            // sell at different prices.
            modelBuilder.Entity<StockBatch>(entity =>
            {
                entity.ToTable("StockBatches");
                entity.HasKey(e => e.Id);
                entity.Property(e => e.BatchNo).IsRequired().HasMaxLength(50);
                entity.Property(e => e.Barcode).HasMaxLength(50);
                // MRP is stored at two decimal places, while the sale and purchase rates below
                // keep three.
                entity.Property(e => e.MRP).HasColumnType("decimal(18,2)");
                entity.Property(e => e.SaleRate).HasColumnType("decimal(18,3)");
                entity.Property(e => e.SaleRate2).HasColumnType("decimal(18,3)");
                entity.Property(e => e.SaleRate3).HasColumnType("decimal(18,3)");
                entity.Property(e => e.SaleRate4).HasColumnType("decimal(18,3)");
                entity.Property(e => e.PurchaseRate).HasColumnType("decimal(18,3)");
                entity.Property(e => e.EPR).HasColumnType("decimal(18,3)");
                entity.Property(e => e.NPR).HasColumnType("decimal(18,3)");
                // Quantity columns use three decimal places, so fractional amounts such as 0.125
                // can be held.
                entity.Property(e => e.HoldQty).HasColumnType("decimal(18,3)");
                entity.Property(e => e.HoldReason).HasMaxLength(250);
                entity.Property(e => e.OpeningQty).HasColumnType("decimal(18,3)");
                entity.Property(e => e.ReceivedQty).HasColumnType("decimal(18,3)");
                entity.Property(e => e.DespatchedQty).HasColumnType("decimal(18,3)");
                entity.Property(e => e.ClosingQty).HasColumnType("decimal(18,3)");
                entity.Property(e => e.OpeningFreeQty).HasColumnType("decimal(18,3)");
                entity.Property(e => e.ReceivedFreeQty).HasColumnType("decimal(18,3)");
                entity.Property(e => e.DespatchedFreeQty).HasColumnType("decimal(18,3)");
                entity.Property(e => e.ClosingFreeQty).HasColumnType("decimal(18,3)");
                entity.Property(e => e.StockType).HasMaxLength(20);
                // The date column keeps only the day, so any time part of ExpiryDate is not
                // persisted.
                entity.Property(e => e.ExpiryDate).HasColumnType("date");
                // The Product navigation is left out of the model, so no relationship or foreign
                // key is set up here and ProductId maps as a plain column.
                entity.Ignore(e => e.Product);
                entity.HasIndex(e => new { e.ProductId, e.ExpiryDate })
                    .HasDatabaseName("IX_StockBatches_ProductId_Expiry");
                entity.HasIndex(e => new { e.ProductId, e.ClosingQty })
                    .HasDatabaseName("IX_StockBatches_ProductId_ClosingQty");
                // A product can hold a given BatchNo once per StockType. A second row with the
                // same three values is rejected by the database.
                entity.HasIndex(e => new { e.ProductId, e.BatchNo, e.StockType })
                    .IsUnique()
                    .HasDatabaseName("IX_StockBatches_ProductId_BatchNo_StockType");
                // This barcode index is not unique, so a lookup by barcode can match several
                // batches.
                entity.HasIndex(e => e.Barcode)
                    .HasDatabaseName("IX_StockBatches_Barcode");
            });
        }
    }
}
