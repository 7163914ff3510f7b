/*
 * Builds the tables of the "transactions" schema for the YearDbContext model on PostgreSQL:
 * document headers with their line, levy, adjustment and allocation tables, plus stock, ledger,
 * opening-balance and numbering-series tables. Up creates each principal table before any table
 * whose foreign key points at it, then adds every index once all tables exist. Down drops the
 * referencing tables first and DocumentSeries last, so no drop meets a live reference. Child rows
 * on cascading keys disappear with their header, while keys without a delete action block deleting
 * a referenced series, voucher or sales invoice. Many reference columns, such as party, year and
 * product ids, carry only an index and no constraint.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ObtaVex.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(YearDbContext))]
    [Migration("20260625105530_AddCnDnAdjustmentTables")]
    public partial class AddCnDnAdjustmentTables : Migration
    {
        /// <summary>
        /// Creates the transaction tables of the "transactions" schema: headers first, then the
        /// line, adjustment and allocation tables that reference them, with their indexes.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Debit note header. It depends on no other table here, so it can be created first,
            // and DebitNoteItems later points at it. LinkedPurchaseInvoiceId is a nullable integer
            // with no foreign key in this migration, so the database never checks it against
            // PurchaseInvoices; the CreditNotes link to SalesInvoices, by contrast, is
            // constrained. The timestamp columns are "without time zone", so they store no offset
            // and every reader must agree on the zone. EwayShipToPincode is an integer, so a
            // pincode written with a leading zero loses that zero on storage.
            migrationBuilder.CreateTable(
                name: "DebitNotes",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    NoteNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    NoteDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    LinkedPurchaseInvoiceId = table.Column<int>(type: "integer", nullable: true),
                    IsPurchaseReturn = table.Column<bool>(type: "boolean", nullable: false),
                    TaxApplicable = table.Column<bool>(type: "boolean", nullable: false),
                    Reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    TransportId = table.Column<int>(type: "integer", nullable: true),
                    Transport = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DispatchThrough = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PartyBillNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PartyBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Remark1 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Remark2 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoundingAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    FooterDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherChargesGst = table.Column<decimal>(type: "numeric", nullable: false),
                    TcsTds = table.Column<decimal>(type: "numeric", nullable: false),
                    Adjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BillType = table.Column<int>(type: "integer", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false),
                    ShipToPartyId = table.Column<int>(type: "integer", nullable: true),
                    ShipToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShipToAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    ShipToPlace = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Irn = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayBillNo = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    EwayBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayValidUpto = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EInvoiceStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EwayBillStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EInvoiceSignedQr = table.Column<string>(type: "text", nullable: true),
                    EInvoiceSignedInvoice = table.Column<string>(type: "text", nullable: true),
                    EInvoiceCancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    EwaySubSupplyDescription = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    EwayTransactionType = table.Column<int>(type: "integer", nullable: false),
                    EwaySubSupplyType = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    EwayTransportMode = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransporterId = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransporterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayDistanceKm = table.Column<int>(type: "integer", nullable: false),
                    EwayVehicleType = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransportDocumentNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransportDocumentDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayVehicleNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToTradeName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayShipToAddress1 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToAddress2 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToPlace = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    EwayShipToPincode = table.Column<int>(type: "integer", nullable: true),
                    EwayShipToStateCode = table.Column<int>(type: "integer", nullable: true),
                    EwayLastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Id is the primary key and, through the IdentityByDefaultColumn annotation, a
                    // PostgreSQL identity column generated by default. An insert that omits Id
                    // gets the next sequence value. An insert that supplies Id keeps that value
                    // without moving the sequence, so a later generated value can equal it and
                    // fail on this key. PostgreSQL backs the key with its own unique index, which
                    // is why no IX index is declared for Id on any table.
                    table.PrimaryKey("PK_DebitNotes", x => x.Id);
                });

            // Numbering series definitions. This table must exist before DocumentCounters and
            // before the order, challan and invoice headers, whose DocumentSeriesId foreign keys
            // point here, and Down drops it last for the same reason. DocumentType and
            // ResetFrequency are plain integers, so any integer value is accepted without a range
            // check. Prefix and Suffix are non-null and rejected by PostgreSQL above 20
            // characters; a 21-character prefix fails the insert.
            migrationBuilder.CreateTable(
                name: "DocumentSeries",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DocumentType = table.Column<int>(type: "integer", nullable: false),
                    Prefix = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Suffix = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    PadLength = table.Column<int>(type: "integer", nullable: false),
                    StartNumber = table.Column<int>(type: "integer", nullable: false),
                    ResetFrequency = table.Column<int>(type: "integer", nullable: false),
                    AccountEffect = table.Column<bool>(type: "boolean", nullable: false),
                    StockEffect = table.Column<bool>(type: "boolean", nullable: false),
                    IsRetailSeries = table.Column<bool>(type: "boolean", nullable: false),
                    SettlesStockOnlyDocuments = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Every DocumentSeriesId foreign key created later in Up references this key,
                    // both the cascading one from DocumentCounters and the no-action ones from
                    // seven header tables.
                    table.PrimaryKey("PK_DocumentSeries", x => x.Id);
                });

            // Journal voucher header; its lines are in JournalVoucherItems, which cascade from it.
            // TotalAmount is a stored number, and the database does not recompute it from the line
            // amounts. DocumentSeriesId here has no foreign key, unlike the sales and purchase
            // headers, so deleting a series never checks journal vouchers and the id is not
            // verified on insert.
            migrationBuilder.CreateTable(
                name: "JournalVouchers",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    VoucherNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    VoucherDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    Narration = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    TotalAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JournalVouchers", x => x.Id);
                });

            // Opening balance per firm, party and year. The direction is held in IsDebit beside
            // OpeningAmount, so a total has to apply the flag: a debit of 500 and a credit of 200
            // net to 300, but summing OpeningAmount alone gives 700. FirmId, PartyId and
            // FinancialYearId are plain integers without foreign keys, and no unique key stops two
            // balances for the same firm, party and year. LedgerOpeningBills cascade from this
            // table. BalanceType is an integer with no range check.
            migrationBuilder.CreateTable(
                name: "LedgerOpeningBalances",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    FirmId = table.Column<int>(type: "integer", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    OpeningDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    OpeningAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IsDebit = table.Column<bool>(type: "boolean", nullable: false),
                    IsStockOnly = table.Column<bool>(type: "boolean", nullable: false),
                    BalanceType = table.Column<int>(type: "integer", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Cascade target of
                    // FK_LedgerOpeningBills_LedgerOpeningBalances_LedgerOpeningBalan~, created
                    // later in Up.
                    table.PrimaryKey("PK_LedgerOpeningBalances", x => x.Id);
                });

            // Ledger posting rows, with each movement split into DebitAmount and CreditAmount
            // columns. The source voucher is named by the pair VoucherType and VoucherId, a string
            // and an integer with no foreign key, so one column pair can refer to rows of
            // different tables and the database does not check that the voucher exists. VoucherNo
            // is kept as text beside the id. Only the primary key indexes this table in this
            // migration, so reads by party, voucher or date scan it.
            migrationBuilder.CreateTable(
                name: "LedgerPostings",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PostingDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    VoucherType = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    VoucherId = table.Column<int>(type: "integer", nullable: false),
                    VoucherNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: true),
                    DebitAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CreditAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Narration = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsReconciled = table.Column<bool>(type: "boolean", nullable: false),
                    ReconciledOn = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LedgerPostings", x => x.Id);
                });

            // Payment voucher header. Amount, DiscountReceived, NetAmount, CashBankAmount and
            // ShortExcessAmount are separate stored numbers, and no check constraint relates them.
            // BankPartyId, ShortExcessPartyId, SalesmanId and ChequeInstrumentId are nullable
            // integers without foreign keys. Mode is an integer that accepts any value.
            // BillAllocations references this table through a key with no delete action.
            migrationBuilder.CreateTable(
                name: "PaymentVouchers",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    VoucherNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    VoucherDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    DiscountReceived = table.Column<decimal>(type: "numeric", nullable: false),
                    NetAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Narration = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Mode = table.Column<int>(type: "integer", nullable: false),
                    ManualVoucherNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ChequeNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BankPartyId = table.Column<int>(type: "integer", nullable: true),
                    PartyBankName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CashBankAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ShortExcessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ShortExcessPartyId = table.Column<int>(type: "integer", nullable: true),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    ChequeInstrumentId = table.Column<int>(type: "integer", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    // Principal key for FK_BillAllocations_PaymentVouchers_PaymentVoucherId. This
                    // table therefore has to exist before BillAllocations is created, and Down
                    // drops it only after BillAllocations.
                    table.PrimaryKey("PK_PaymentVouchers", x => x.Id);
                });

            // Opening stock header per product, firm and year, holding two quantity totals. The
            // per-batch detail is in ProductOpeningBatches, which cascades from it.
            // TotalPrimaryQty and TotalSecondaryQty are stored values that the database does not
            // derive from the batch rows. Only the non-unique product and year indexes exist, so
            // nothing stops two headers for the same product, firm and year.
            migrationBuilder.CreateTable(
                name: "ProductOpeningStocks",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    FirmId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    OpeningDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    TotalPrimaryQty = table.Column<decimal>(type: "numeric", nullable: false),
                    TotalSecondaryQty = table.Column<decimal>(type: "numeric", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Cascade target of ProductOpeningBatches; removing a row here removes its
                    // batch lines in the same statement.
                    table.PrimaryKey("PK_ProductOpeningStocks", x => x.Id);
                });

            // Purchase return challan header. Besides the shared document, ship-to, e-invoice and
            // e-way columns, it tracks a claim through ClaimAmount, SettledAmount,
            // WrittenOffAmount and ConvertedToDnAmount. These are all non-null numerics, and no
            // check ties them together. ClaimStatus and Status are plain integers that accept any
            // value. DocumentSeriesId has no foreign key here, unlike the forward challans, so
            // deleting a series never checks return challans.
            migrationBuilder.CreateTable(
                name: "PurchaseReturnChallans",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    ChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    ChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SettledAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    WrittenOffAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ConvertedToDnAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ClaimStatus = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    TransportId = table.Column<int>(type: "integer", nullable: true),
                    Transport = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DispatchThrough = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PartyBillNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PartyBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Remark1 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Remark2 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoundingAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    FooterDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherChargesGst = table.Column<decimal>(type: "numeric", nullable: false),
                    TcsTds = table.Column<decimal>(type: "numeric", nullable: false),
                    Adjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BillType = table.Column<int>(type: "integer", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false),
                    ShipToPartyId = table.Column<int>(type: "integer", nullable: true),
                    ShipToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShipToAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    ShipToPlace = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Irn = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayBillNo = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    EwayBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayValidUpto = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EInvoiceStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EwayBillStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EInvoiceSignedQr = table.Column<string>(type: "text", nullable: true),
                    EInvoiceSignedInvoice = table.Column<string>(type: "text", nullable: true),
                    EInvoiceCancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    EwaySubSupplyDescription = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    EwayTransactionType = table.Column<int>(type: "integer", nullable: false),
                    EwaySubSupplyType = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    EwayTransportMode = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransporterId = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransporterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayDistanceKm = table.Column<int>(type: "integer", nullable: false),
                    EwayVehicleType = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransportDocumentNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransportDocumentDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayVehicleNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToTradeName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayShipToAddress1 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToAddress2 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToPlace = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    EwayShipToPincode = table.Column<int>(type: "integer", nullable: true),
                    EwayShipToStateCode = table.Column<int>(type: "integer", nullable: true),
                    EwayLastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Cascade target of PurchaseReturnChallanItems, which is created much later in
                    // Up. The IX_PurchaseReturnChallanItems_PurchaseReturnChallanId index lets
                    // that cascade find lines without a scan.
                    table.PrimaryKey("PK_PurchaseReturnChallans", x => x.Id);
                });

            // Receipt voucher header. It matches PaymentVouchers column for column, except that
            // DiscountAllowed takes the place of DiscountReceived. Like payments, it is a
            // principal of BillAllocations with no delete action, so it is created before that
            // table and dropped after it. PartyId is non-null but constrained only by its index
            // below.
            migrationBuilder.CreateTable(
                name: "ReceiptVouchers",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    VoucherNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    VoucherDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    DiscountAllowed = table.Column<decimal>(type: "numeric", nullable: false),
                    NetAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Narration = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Mode = table.Column<int>(type: "integer", nullable: false),
                    ManualVoucherNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ChequeNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BankPartyId = table.Column<int>(type: "integer", nullable: true),
                    PartyBankName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CashBankAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ShortExcessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ShortExcessPartyId = table.Column<int>(type: "integer", nullable: true),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    ChequeInstrumentId = table.Column<int>(type: "integer", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true)
                },
                constraints: table =>
                {
                    // Principal key for FK_BillAllocations_ReceiptVouchers_ReceiptVoucherId.
                    table.PrimaryKey("PK_ReceiptVouchers", x => x.Id);
                });

            // Self-expiry entry header. ExpiryUpToMonth and ExpiryUpToYear are two plain integers
            // with no range check, so a month of 13 or 0 is stored as given. TotalQty and
            // ItemCount are stored totals that are not derived from SelfExpiryEntryItems, which
            // cascade from this table. CompanyDivisionId is nullable and unconstrained.
            migrationBuilder.CreateTable(
                name: "SelfExpiryEntries",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EntryNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    EntryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    CompanyDivisionId = table.Column<int>(type: "integer", nullable: true),
                    ExpiryUpToMonth = table.Column<int>(type: "integer", nullable: false),
                    ExpiryUpToYear = table.Column<int>(type: "integer", nullable: false),
                    Remarks = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    TotalQty = table.Column<decimal>(type: "numeric", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Cascade target of SelfExpiryEntryItems; SelfExpiryPoolEntries rows that name
                    // an entry are not tied to this key.
                    table.PrimaryKey("PK_SelfExpiryEntries", x => x.Id);
                });

            // Pool rows that refer back to an entry and its item through SelfExpiryEntryId and
            // SelfExpiryEntryItemId. Both are non-null but have no foreign keys, so deleting an
            // entry cascades to its items yet leaves these rows in place with ids that no longer
            // resolve. Qty and IssuedQty are both stored, and no constraint keeps IssuedQty at or
            // below Qty. Status is a plain integer.
            migrationBuilder.CreateTable(
                name: "SelfExpiryPoolEntries",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SelfExpiryEntryId = table.Column<int>(type: "integer", nullable: false),
                    SelfExpiryEntryItemId = table.Column<int>(type: "integer", nullable: false),
                    CompanyDivisionId = table.Column<int>(type: "integer", nullable: true),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    IssuedQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // DebitNoteItems and PurchaseReturnChallanItems reach this key only by value,
                    // through SourceSelfExpiryPoolEntryId columns that have no foreign key.
                    table.PrimaryKey("PK_SelfExpiryPoolEntries", x => x.Id);
                });

            // Per-batch stock record. Unlike most tables here, it fixes numeric precision: MRP is
            // numeric(18,2), and the rates and quantities are numeric(18,3). PostgreSQL therefore
            // rounds a written 12.3456 to 12.346, and rejects any value of 10^15 or more in an
            // (18,3) column with a numeric overflow. ExpiryDate uses the date type, so it holds
            // only a calendar date, unlike the timestamp expiry columns of the line tables. The
            // four indexes built on this table at the end of Up start with Barcode or ProductId.
            migrationBuilder.CreateTable(
                name: "StockBatches",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Barcode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "date", nullable: true),
                    MRP = table.Column<decimal>(type: "numeric(18,2)", nullable: false),
                    SaleRate = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    SaleRate2 = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    SaleRate3 = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    SaleRate4 = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    PurchaseRate = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    EPR = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    NPR = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    HasManualMetadataOverride = table.Column<bool>(type: "boolean", nullable: false),
                    ManualMetadataOverrideDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    HoldQty = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    IsOnHold = table.Column<bool>(type: "boolean", nullable: false),
                    HoldReason = table.Column<string>(type: "character varying(250)", maxLength: 250, nullable: true),
                    OpeningQty = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    ReceivedQty = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    DespatchedQty = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    ClosingQty = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    OpeningFreeQty = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    ReceivedFreeQty = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    DespatchedFreeQty = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    ClosingFreeQty = table.Column<decimal>(type: "numeric(18,3)", nullable: false),
                    StockType = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Nothing in this migration references StockBatches by key; lines elsewhere
                    // name batches by BatchNo text instead.
                    table.PrimaryKey("PK_StockBatches", x => x.Id);
                });

            // Stock entry rows, with one product per row rather than a header plus lines. EntryNo,
            // BatchNo and Remarks are unbounded text, so, unlike the varchar(50) batch numbers
            // elsewhere, a long batch number here is never rejected for length. DocumentType is a
            // plain integer, and DocumentSeriesId has no foreign key. Only FinancialYearId is
            // indexed below.
            migrationBuilder.CreateTable(
                name: "StockEntries",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    EntryNo = table.Column<string>(type: "text", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    DocumentType = table.Column<int>(type: "integer", nullable: false),
                    EntryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "text", nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Remarks = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Single primary key; the table has no child tables.
                    table.PrimaryKey("PK_StockEntries", x => x.Id);
                });

            // Stock transfer rows, again with one product per row. FromLocation and ToLocation are
            // non-null unbounded text rather than ids, so nothing ties them to a location table
            // and no check keeps the two apart. Qty is unconstrained numeric with no sign check.
            // TransferNo is nullable text.
            migrationBuilder.CreateTable(
                name: "StockTransfers",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    TransferNo = table.Column<string>(type: "text", nullable: true),
                    TransferDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    FromLocation = table.Column<string>(type: "text", nullable: false),
                    ToLocation = table.Column<string>(type: "text", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    Remarks = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Single primary key; the only other index is the year index near the end of
                    // Up.
                    table.PrimaryKey("PK_StockTransfers", x => x.Id);
                });

            // Each row can carry a credit note line reference, a sales return challan line
            // reference, or both, through four nullable integers: CreditNoteId, CreditNoteItemId,
            // SalesReturnChallanId and SalesReturnChallanItemId. None has a foreign key, so the
            // schema also allows all four to be null and does not clear them when the source rows
            // are deleted. Qty and IssuedQty are stored side by side without a check relating
            // them.
            migrationBuilder.CreateTable(
                name: "SupplierReturnPoolEntries",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    CreditNoteId = table.Column<int>(type: "integer", nullable: true),
                    CreditNoteItemId = table.Column<int>(type: "integer", nullable: true),
                    SalesReturnChallanId = table.Column<int>(type: "integer", nullable: true),
                    SalesReturnChallanItemId = table.Column<int>(type: "integer", nullable: true),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    IssuedQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Target, by value only, of SourceSupplierPoolEntryId in DebitNoteItems and
                    // PurchaseReturnChallanItems; no foreign key enforces that link.
                    table.PrimaryKey("PK_SupplierReturnPoolEntries", x => x.Id);
                });

            // Debit note lines. This table is created after DebitNotes because of the cascading
            // key below. Expiry is a varchar(10) text form kept beside the ExpiryDate timestamp,
            // so the two are independent values. SourceDisposition, IsReturnLine,
            // SchemeApplicationMode and IsSchemeClaim are integers, so these flag-like columns
            // accept any integer and not only 0 or 1. CgstAmount, SgstAmount and IgstAmount are
            // stored without a check against GSTAmount.
            migrationBuilder.CreateTable(
                name: "DebitNoteItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DebitNoteId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    FreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount3 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount4 = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Expiry = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SourceDisposition = table.Column<int>(type: "integer", nullable: false),
                    SourceSupplierPoolEntryId = table.Column<int>(type: "integer", nullable: true),
                    SourceSelfExpiryPoolEntryId = table.Column<int>(type: "integer", nullable: true),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    HSNCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    CgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CessRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Ptr = table.Column<decimal>(type: "numeric", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    SourceDocumentId = table.Column<int>(type: "integer", nullable: true),
                    SourceItemId = table.Column<int>(type: "integer", nullable: true),
                    IsReturnLine = table.Column<int>(type: "integer", nullable: false),
                    SourceChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    SourceChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    WarehouseId = table.Column<int>(type: "integer", nullable: true),
                    LineRemark = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SchemeApplicationMode = table.Column<int>(type: "integer", nullable: false),
                    IsSchemeClaim = table.Column<int>(type: "integer", nullable: false),
                    SchemeDiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeDespatchFreeQty = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Unlike the invoice and challan line tables, this table has no Discount total
                    // column, only Discount1 to Discount4.
                    table.PrimaryKey("PK_DebitNoteItems", x => x.Id);
                    // Deleting a DebitNotes row makes PostgreSQL delete all of its DebitNoteItems
                    // rows in the same statement, so a note with three lines leaves none behind.
                    // Because DebitNoteId is non-null, a line cannot be inserted before its note
                    // exists.
                    table.ForeignKey(
                        name: "FK_DebitNoteItems_DebitNotes_DebitNoteId",
                        column: x => x.DebitNoteId,
                        principalSchema: "transactions",
                        principalTable: "DebitNotes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Last number issued per series and financial year. Only DocumentSeriesId has a
            // foreign key; FinancialYearId is a plain integer. The schema has no unique constraint
            // on the series and year pair, so two counter rows for one pair can exist side by
            // side. LastNumber has no check against the series StartNumber.
            migrationBuilder.CreateTable(
                name: "DocumentCounters",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    LastNumber = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentCounters", x => x.Id);
                    // Cascade: deleting a DocumentSeries row deletes its counters too, and the
                    // non-null DocumentSeriesId means every counter belongs to a series. The
                    // header keys to the same series use no action instead, so when a series is
                    // still named by any sales or purchase header, the whole delete fails and the
                    // counters stay.
                    table.ForeignKey(
                        name: "FK_DocumentCounters_DocumentSeries_DocumentSeriesId",
                        column: x => x.DocumentSeriesId,
                        principalSchema: "transactions",
                        principalTable: "DocumentSeries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Purchase challan header. It has the same shared document, ship-to, e-invoice and
            // e-way column block as the invoice and order headers. Status is a plain integer. Its
            // lines are in PurchaseChallanItems, which cascade from it, and the header is indexed
            // below by series, year and party.
            migrationBuilder.CreateTable(
                name: "PurchaseChallans",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    ChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    TransportId = table.Column<int>(type: "integer", nullable: true),
                    Transport = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DispatchThrough = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PartyBillNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PartyBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Remark1 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Remark2 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoundingAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    FooterDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherChargesGst = table.Column<decimal>(type: "numeric", nullable: false),
                    TcsTds = table.Column<decimal>(type: "numeric", nullable: false),
                    Adjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BillType = table.Column<int>(type: "integer", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false),
                    ShipToPartyId = table.Column<int>(type: "integer", nullable: true),
                    ShipToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShipToAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    ShipToPlace = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Irn = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayBillNo = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    EwayBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayValidUpto = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EInvoiceStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EwayBillStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EInvoiceSignedQr = table.Column<string>(type: "text", nullable: true),
                    EInvoiceSignedInvoice = table.Column<string>(type: "text", nullable: true),
                    EInvoiceCancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    EwaySubSupplyDescription = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    EwayTransactionType = table.Column<int>(type: "integer", nullable: false),
                    EwaySubSupplyType = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    EwayTransportMode = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransporterId = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransporterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayDistanceKm = table.Column<int>(type: "integer", nullable: false),
                    EwayVehicleType = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransportDocumentNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransportDocumentDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayVehicleNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToTradeName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayShipToAddress1 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToAddress2 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToPlace = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    EwayShipToPincode = table.Column<int>(type: "integer", nullable: true),
                    EwayShipToStateCode = table.Column<int>(type: "integer", nullable: true),
                    EwayLastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Cascade target of PurchaseChallanItems.
                    table.PrimaryKey("PK_PurchaseChallans", x => x.Id);
                    // No onDelete is given, so the constraint uses no action: deleting a
                    // DocumentSeries row that a challan still names fails. A null DocumentSeriesId
                    // is allowed and is not checked. The same rule holds for each header key to
                    // DocumentSeries that follows.
                    table.ForeignKey(
                        name: "FK_PurchaseChallans_DocumentSeries_DocumentSeriesId",
                        column: x => x.DocumentSeriesId,
                        principalSchema: "transactions",
                        principalTable: "DocumentSeries",
                        principalColumn: "Id");
                });

            // Purchase invoice header. AppliedCreditNoteAmount and AppliedDebitNoteAmount are
            // stored totals kept beside the rows of PurchaseInvoiceCreditAdjustments and
            // PurchaseInvoiceDebitAdjustments; the database does not recompute them when
            // adjustment rows are added or removed. InvoiceNo is non-null varchar(50) and forms
            // part of the unique index created further down. ChallanNo and OrderNo are text
            // copies, not keys.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoices",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    InvoiceNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    InvoiceDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    OrderNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    OrderDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    AppliedCreditNoteAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    AppliedDebitNoteAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    TransportId = table.Column<int>(type: "integer", nullable: true),
                    Transport = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DispatchThrough = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PartyBillNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PartyBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Remark1 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Remark2 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoundingAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    FooterDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherChargesGst = table.Column<decimal>(type: "numeric", nullable: false),
                    TcsTds = table.Column<decimal>(type: "numeric", nullable: false),
                    Adjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BillType = table.Column<int>(type: "integer", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false),
                    ShipToPartyId = table.Column<int>(type: "integer", nullable: true),
                    ShipToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShipToAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    ShipToPlace = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Irn = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayBillNo = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    EwayBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayValidUpto = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EInvoiceStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EwayBillStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EInvoiceSignedQr = table.Column<string>(type: "text", nullable: true),
                    EInvoiceSignedInvoice = table.Column<string>(type: "text", nullable: true),
                    EInvoiceCancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    EwaySubSupplyDescription = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    EwayTransactionType = table.Column<int>(type: "integer", nullable: false),
                    EwaySubSupplyType = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    EwayTransportMode = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransporterId = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransporterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayDistanceKm = table.Column<int>(type: "integer", nullable: false),
                    EwayVehicleType = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransportDocumentNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransportDocumentDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayVehicleNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToTradeName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayShipToAddress1 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToAddress2 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToPlace = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    EwayShipToPincode = table.Column<int>(type: "integer", nullable: true),
                    EwayShipToStateCode = table.Column<int>(type: "integer", nullable: true),
                    EwayLastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Principal for four cascading children: items, levy lines, and credit and
                    // debit adjustments. Deleting one invoice deletes all of them at once.
                    table.PrimaryKey("PK_PurchaseInvoices", x => x.Id);
                    // Because the column is nullable, an invoice without a series passes. When an
                    // id is set, it must exist in DocumentSeries at insert and at update time.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoices_DocumentSeries_DocumentSeriesId",
                        column: x => x.DocumentSeriesId,
                        principalSchema: "transactions",
                        principalTable: "DocumentSeries",
                        principalColumn: "Id");
                });

            // Purchase order header. CompanyDivisionIds is non-null unbounded text beside the
            // single nullable CompanyDivisionId, so a set of divisions is stored as one string
            // that the database does not parse or check. PeriodFrom and PeriodTo are independent
            // nullable timestamps with no ordering check. SuggestRatio is unconstrained numeric.
            migrationBuilder.CreateTable(
                name: "PurchaseOrders",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    CompanyDivisionId = table.Column<int>(type: "integer", nullable: true),
                    CompanyDivisionIds = table.Column<string>(type: "text", nullable: false),
                    PeriodFrom = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PeriodTo = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    OrderNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    OrderDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SuggestRatio = table.Column<decimal>(type: "numeric", nullable: false),
                    SubTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    TransportId = table.Column<int>(type: "integer", nullable: true),
                    Transport = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DispatchThrough = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PartyBillNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PartyBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Remark1 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Remark2 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoundingAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    FooterDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherChargesGst = table.Column<decimal>(type: "numeric", nullable: false),
                    TcsTds = table.Column<decimal>(type: "numeric", nullable: false),
                    Adjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BillType = table.Column<int>(type: "integer", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false),
                    ShipToPartyId = table.Column<int>(type: "integer", nullable: true),
                    ShipToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShipToAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    ShipToPlace = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Irn = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayBillNo = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    EwayBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayValidUpto = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EInvoiceStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EwayBillStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EInvoiceSignedQr = table.Column<string>(type: "text", nullable: true),
                    EInvoiceSignedInvoice = table.Column<string>(type: "text", nullable: true),
                    EInvoiceCancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    EwaySubSupplyDescription = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    EwayTransactionType = table.Column<int>(type: "integer", nullable: false),
                    EwaySubSupplyType = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    EwayTransportMode = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransporterId = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransporterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayDistanceKm = table.Column<int>(type: "integer", nullable: false),
                    EwayVehicleType = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransportDocumentNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransportDocumentDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayVehicleNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToTradeName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayShipToAddress1 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToAddress2 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToPlace = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    EwayShipToPincode = table.Column<int>(type: "integer", nullable: true),
                    EwayShipToStateCode = table.Column<int>(type: "integer", nullable: true),
                    EwayLastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Cascade target of PurchaseOrderItems.
                    table.PrimaryKey("PK_PurchaseOrders", x => x.Id);
                    // While an order names a series here, that DocumentSeries row cannot be
                    // deleted.
                    table.ForeignKey(
                        name: "FK_PurchaseOrders_DocumentSeries_DocumentSeriesId",
                        column: x => x.DocumentSeriesId,
                        principalSchema: "transactions",
                        principalTable: "DocumentSeries",
                        principalColumn: "Id");
                });

            // Sales challan header with the shared document column block. Lines cascade from it
            // through SalesChallanItems. Besides the series, year and party indexes, it also gets
            // a SalesmanId index below, which the purchase challans do not.
            migrationBuilder.CreateTable(
                name: "SalesChallans",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    ChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    TransportId = table.Column<int>(type: "integer", nullable: true),
                    Transport = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DispatchThrough = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PartyBillNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PartyBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Remark1 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Remark2 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoundingAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    FooterDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherChargesGst = table.Column<decimal>(type: "numeric", nullable: false),
                    TcsTds = table.Column<decimal>(type: "numeric", nullable: false),
                    Adjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BillType = table.Column<int>(type: "integer", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false),
                    ShipToPartyId = table.Column<int>(type: "integer", nullable: true),
                    ShipToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShipToAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    ShipToPlace = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Irn = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayBillNo = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    EwayBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayValidUpto = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EInvoiceStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EwayBillStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EInvoiceSignedQr = table.Column<string>(type: "text", nullable: true),
                    EInvoiceSignedInvoice = table.Column<string>(type: "text", nullable: true),
                    EInvoiceCancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    EwaySubSupplyDescription = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    EwayTransactionType = table.Column<int>(type: "integer", nullable: false),
                    EwaySubSupplyType = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    EwayTransportMode = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransporterId = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransporterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayDistanceKm = table.Column<int>(type: "integer", nullable: false),
                    EwayVehicleType = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransportDocumentNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransportDocumentDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayVehicleNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToTradeName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayShipToAddress1 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToAddress2 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToPlace = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    EwayShipToPincode = table.Column<int>(type: "integer", nullable: true),
                    EwayShipToStateCode = table.Column<int>(type: "integer", nullable: true),
                    EwayLastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Cascade target of SalesChallanItems.
                    table.PrimaryKey("PK_SalesChallans", x => x.Id);
                    // Same no-action rule toward DocumentSeries as the purchase headers.
                    table.ForeignKey(
                        name: "FK_SalesChallans_DocumentSeries_DocumentSeriesId",
                        column: x => x.DocumentSeriesId,
                        principalSchema: "transactions",
                        principalTable: "DocumentSeries",
                        principalColumn: "Id");
                });

            // Sales invoice header. It adds retail fields: IsRetailSale as an integer, nullable
            // RetailPatientId and RetailDoctorId without foreign keys, and patient and doctor
            // details held as text on the row itself, independent of any patient or doctor record.
            // Only AppliedCreditNoteAmount exists on this side, with no debit counterpart.
            // CreditNotes links here through a constrained key.
            migrationBuilder.CreateTable(
                name: "SalesInvoices",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    InvoiceNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    InvoiceDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    ChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    OrderNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    OrderDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    AppliedCreditNoteAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IsSpecialSale = table.Column<bool>(type: "boolean", nullable: false),
                    IsRetailSale = table.Column<int>(type: "integer", nullable: false),
                    RetailPatientId = table.Column<int>(type: "integer", nullable: true),
                    RetailDoctorId = table.Column<int>(type: "integer", nullable: true),
                    PatientCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PatientName = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: true),
                    PatientMobile = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    PatientEmail = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    PatientPlace = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    DoctorName = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: true),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    TransportId = table.Column<int>(type: "integer", nullable: true),
                    Transport = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DispatchThrough = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PartyBillNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PartyBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Remark1 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Remark2 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoundingAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    FooterDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherChargesGst = table.Column<decimal>(type: "numeric", nullable: false),
                    TcsTds = table.Column<decimal>(type: "numeric", nullable: false),
                    Adjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BillType = table.Column<int>(type: "integer", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false),
                    ShipToPartyId = table.Column<int>(type: "integer", nullable: true),
                    ShipToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShipToAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    ShipToPlace = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Irn = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayBillNo = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    EwayBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayValidUpto = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EInvoiceStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EwayBillStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EInvoiceSignedQr = table.Column<string>(type: "text", nullable: true),
                    EInvoiceSignedInvoice = table.Column<string>(type: "text", nullable: true),
                    EInvoiceCancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    EwaySubSupplyDescription = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    EwayTransactionType = table.Column<int>(type: "integer", nullable: false),
                    EwaySubSupplyType = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    EwayTransportMode = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransporterId = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransporterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayDistanceKm = table.Column<int>(type: "integer", nullable: false),
                    EwayVehicleType = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransportDocumentNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransportDocumentDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayVehicleNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToTradeName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayShipToAddress1 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToAddress2 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToPlace = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    EwayShipToPincode = table.Column<int>(type: "integer", nullable: true),
                    EwayShipToStateCode = table.Column<int>(type: "integer", nullable: true),
                    EwayLastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Principal of SalesInvoiceCreditAdjustments, SalesInvoiceItems and
                    // SalesInvoiceLevyLines, which cascade, and of
                    // CreditNotes.LinkedSalesInvoiceId, which does not. Deleting an invoice
                    // therefore fails while a credit note links to it; otherwise the delete takes
                    // its children with it.
                    table.PrimaryKey("PK_SalesInvoices", x => x.Id);
                    // Nullable link to the numbering series, checked only when set.
                    table.ForeignKey(
                        name: "FK_SalesInvoices_DocumentSeries_DocumentSeriesId",
                        column: x => x.DocumentSeriesId,
                        principalSchema: "transactions",
                        principalTable: "DocumentSeries",
                        principalColumn: "Id");
                });

            // Sales order header. OrderSource and ExternalRef are short nullable strings with no
            // uniqueness, so the same external reference can be stored on several orders.
            // NeedsReview, ReviewedByUserId and ReviewedAtUtc are independent columns, and no
            // check ties the reviewer fields to the flag. ReviewedAtUtc is a timestamp without
            // time zone, so the column keeps no offset and its UTC meaning rests on the code that
            // writes it.
            migrationBuilder.CreateTable(
                name: "SalesOrders",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    OrderNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    OrderDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    OrderSource = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    ExternalRef = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    NeedsReview = table.Column<bool>(type: "boolean", nullable: false),
                    ReviewedByUserId = table.Column<int>(type: "integer", nullable: true),
                    ReviewedAtUtc = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    TransportId = table.Column<int>(type: "integer", nullable: true),
                    Transport = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DispatchThrough = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PartyBillNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PartyBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Remark1 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Remark2 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoundingAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    FooterDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherChargesGst = table.Column<decimal>(type: "numeric", nullable: false),
                    TcsTds = table.Column<decimal>(type: "numeric", nullable: false),
                    Adjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BillType = table.Column<int>(type: "integer", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false),
                    ShipToPartyId = table.Column<int>(type: "integer", nullable: true),
                    ShipToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShipToAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    ShipToPlace = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Irn = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayBillNo = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    EwayBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayValidUpto = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EInvoiceStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EwayBillStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EInvoiceSignedQr = table.Column<string>(type: "text", nullable: true),
                    EInvoiceSignedInvoice = table.Column<string>(type: "text", nullable: true),
                    EInvoiceCancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    EwaySubSupplyDescription = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    EwayTransactionType = table.Column<int>(type: "integer", nullable: false),
                    EwaySubSupplyType = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    EwayTransportMode = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransporterId = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransporterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayDistanceKm = table.Column<int>(type: "integer", nullable: false),
                    EwayVehicleType = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransportDocumentNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransportDocumentDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayVehicleNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToTradeName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayShipToAddress1 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToAddress2 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToPlace = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    EwayShipToPincode = table.Column<int>(type: "integer", nullable: true),
                    EwayShipToStateCode = table.Column<int>(type: "integer", nullable: true),
                    EwayLastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Cascade target of SalesOrderItems.
                    table.PrimaryKey("PK_SalesOrders", x => x.Id);
                    // No-action key toward DocumentSeries, indexed below by
                    // IX_SalesOrders_DocumentSeriesId.
                    table.ForeignKey(
                        name: "FK_SalesOrders_DocumentSeries_DocumentSeriesId",
                        column: x => x.DocumentSeriesId,
                        principalSchema: "transactions",
                        principalTable: "DocumentSeries",
                        principalColumn: "Id");
                });

            // Sales return challan header, with a Reason column that the forward challans lack.
            // SupplierReturnPoolEntries can refer to these rows and their lines only by
            // unconstrained ids, so deleting a return challan does not touch pool rows.
            migrationBuilder.CreateTable(
                name: "SalesReturnChallans",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    ChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    Reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    TransportId = table.Column<int>(type: "integer", nullable: true),
                    Transport = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DispatchThrough = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PartyBillNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PartyBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Remark1 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Remark2 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoundingAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    FooterDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherChargesGst = table.Column<decimal>(type: "numeric", nullable: false),
                    TcsTds = table.Column<decimal>(type: "numeric", nullable: false),
                    Adjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BillType = table.Column<int>(type: "integer", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false),
                    ShipToPartyId = table.Column<int>(type: "integer", nullable: true),
                    ShipToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShipToAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    ShipToPlace = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Irn = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayBillNo = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    EwayBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayValidUpto = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EInvoiceStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EwayBillStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EInvoiceSignedQr = table.Column<string>(type: "text", nullable: true),
                    EInvoiceSignedInvoice = table.Column<string>(type: "text", nullable: true),
                    EInvoiceCancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    EwaySubSupplyDescription = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    EwayTransactionType = table.Column<int>(type: "integer", nullable: false),
                    EwaySubSupplyType = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    EwayTransportMode = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransporterId = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransporterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayDistanceKm = table.Column<int>(type: "integer", nullable: false),
                    EwayVehicleType = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransportDocumentNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransportDocumentDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayVehicleNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToTradeName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayShipToAddress1 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToAddress2 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToPlace = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    EwayShipToPincode = table.Column<int>(type: "integer", nullable: true),
                    EwayShipToStateCode = table.Column<int>(type: "integer", nullable: true),
                    EwayLastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Cascade target of SalesReturnChallanItems.
                    table.PrimaryKey("PK_SalesReturnChallans", x => x.Id);
                    // No-action key toward DocumentSeries.
                    table.ForeignKey(
                        name: "FK_SalesReturnChallans_DocumentSeries_DocumentSeriesId",
                        column: x => x.DocumentSeriesId,
                        principalSchema: "transactions",
                        principalTable: "DocumentSeries",
                        principalColumn: "Id");
                });

            // Journal lines, each with its own DebitAmount and CreditAmount. The schema allows
            // both amounts on one line, or both at zero, and does not require the lines of a
            // voucher to balance; lines of 1000 debit and 900 credit are stored as given. PartyId
            // is nullable and is only indexed.
            migrationBuilder.CreateTable(
                name: "JournalVoucherItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    JournalVoucherId = table.Column<int>(type: "integer", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: true),
                    DebitAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CreditAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Narration = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Single primary key; the lines are reached from their voucher through the
                    // index on JournalVoucherId.
                    table.PrimaryKey("PK_JournalVoucherItems", x => x.Id);
                    // Cascade: deleting a journal voucher removes all of its lines, so a row
                    // delete of a voucher needs no separate delete of its lines.
                    table.ForeignKey(
                        name: "FK_JournalVoucherItems_JournalVouchers_JournalVoucherId",
                        column: x => x.JournalVoucherId,
                        principalSchema: "transactions",
                        principalTable: "JournalVouchers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Bill-wise breakdown of an opening balance. It repeats FirmId and FinancialYearId
            // instead of reading them from the parent row, so a bill can carry a year different
            // from its balance; nothing checks that they match. Each bill has its own IsDebit, and
            // the schema does not require bill amounts to sum to the parent OpeningAmount.
            // BillNumber is non-null varchar(50) and is not unique.
            migrationBuilder.CreateTable(
                name: "LedgerOpeningBills",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    FirmId = table.Column<int>(type: "integer", nullable: false),
                    LedgerOpeningBalanceId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    BillNumber = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    BillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    BillAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IsDebit = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LedgerOpeningBills", x => x.Id);
                    // The constraint name ends in a tilde because it is cut to fit PostgreSQL's
                    // 63-character identifier limit, so anything that refers to the constraint by
                    // name must use this shortened form. Deleting an opening balance deletes its
                    // bills.
                    table.ForeignKey(
                        name: "FK_LedgerOpeningBills_LedgerOpeningBalances_LedgerOpeningBalan~",
                        column: x => x.LedgerOpeningBalanceId,
                        principalSchema: "transactions",
                        principalTable: "LedgerOpeningBalances",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Opening batch lines under a ProductOpeningStocks row. Each line carries its own
            // FinancialYearId and FirmId, indexed on year. Unlike StockBatches, its rates and
            // quantities are unbounded numeric, so a value such as 12.3456 is kept exactly here,
            // but becomes 12.346 if written into a StockBatches rate column. BatchNo is non-null
            // and not unique per stock row.
            migrationBuilder.CreateTable(
                name: "ProductOpeningBatches",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ProductOpeningStockId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    FirmId = table.Column<int>(type: "integer", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    Barcode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    MRP = table.Column<decimal>(type: "numeric", nullable: false),
                    PurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    EffectivePurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    NetPurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate1 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate2 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate3 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate4 = table.Column<decimal>(type: "numeric", nullable: false),
                    PrimaryQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SecondaryQty = table.Column<decimal>(type: "numeric", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key; no table references these batch lines.
                    table.PrimaryKey("PK_ProductOpeningBatches", x => x.Id);
                    // This name is also truncated to 63 characters. Cascade: removing an opening
                    // stock header removes its batches.
                    table.ForeignKey(
                        name: "FK_ProductOpeningBatches_ProductOpeningStocks_ProductOpeningSt~",
                        column: x => x.ProductOpeningStockId,
                        principalSchema: "transactions",
                        principalTable: "ProductOpeningStocks",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Purchase return lines. Like DebitNoteItems, they carry SourceDisposition and the two
            // unconstrained pool-entry ids. They also hold ConvertedQty and PendingQty as separate
            // stored numbers, with no check relating them to Qty. This table has no FreeQty,
            // Discount total or Mrp column, unlike most item tables here.
            migrationBuilder.CreateTable(
                name: "PurchaseReturnChallanItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PurchaseReturnChallanId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount3 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount4 = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    SourceDisposition = table.Column<int>(type: "integer", nullable: false),
                    SourceSupplierPoolEntryId = table.Column<int>(type: "integer", nullable: true),
                    SourceSelfExpiryPoolEntryId = table.Column<int>(type: "integer", nullable: true),
                    ConvertedQty = table.Column<decimal>(type: "numeric", nullable: false),
                    PendingQty = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    HSNCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    CgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CessRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Ptr = table.Column<decimal>(type: "numeric", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    SourceDocumentId = table.Column<int>(type: "integer", nullable: true),
                    SourceItemId = table.Column<int>(type: "integer", nullable: true),
                    IsReturnLine = table.Column<int>(type: "integer", nullable: false),
                    SourceChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    SourceChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    WarehouseId = table.Column<int>(type: "integer", nullable: true),
                    LineRemark = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SchemeApplicationMode = table.Column<int>(type: "integer", nullable: false),
                    IsSchemeClaim = table.Column<int>(type: "integer", nullable: false),
                    SchemeDiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeDespatchFreeQty = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key; the lines are found from their challan through the index
                    // on PurchaseReturnChallanId.
                    table.PrimaryKey("PK_PurchaseReturnChallanItems", x => x.Id);
                    // This name is truncated with a tilde at 63 characters. Cascade: deleting a
                    // return challan deletes its lines.
                    table.ForeignKey(
                        name: "FK_PurchaseReturnChallanItems_PurchaseReturnChallans_PurchaseR~",
                        column: x => x.PurchaseReturnChallanId,
                        principalSchema: "transactions",
                        principalTable: "PurchaseReturnChallans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Allocation of an amount against a bill. The bill is identified by BillPartyId,
            // BillNumber and BillDate as plain values, not by a key to an invoice row.
            // ReceiptVoucherId and PaymentVoucherId are both nullable, and the schema does not
            // require exactly one of them, so a row may belong to a receipt, a payment, both or
            // neither. The table is created after both voucher tables because of the keys below,
            // and Down drops it first.
            migrationBuilder.CreateTable(
                name: "BillAllocations",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    BillPartyId = table.Column<int>(type: "integer", nullable: false),
                    BillNumber = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    BillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    AllocatedAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ReceiptVoucherId = table.Column<int>(type: "integer", nullable: true),
                    PaymentVoucherId = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // Single primary key; the two voucher keys that follow are the only
                    // constraints beyond it.
                    table.PrimaryKey("PK_BillAllocations", x => x.Id);
                    // No action: a payment voucher with allocations cannot be deleted until those
                    // rows are removed or their PaymentVoucherId is set to null. A null
                    // PaymentVoucherId is not checked.
                    table.ForeignKey(
                        name: "FK_BillAllocations_PaymentVouchers_PaymentVoucherId",
                        column: x => x.PaymentVoucherId,
                        principalSchema: "transactions",
                        principalTable: "PaymentVouchers",
                        principalColumn: "Id");
                    // The same rule holds for receipts. IX_BillAllocations_ReceiptVoucherId,
                    // created below, lets PostgreSQL find the referencing rows when a receipt is
                    // deleted instead of scanning the whole table.
                    table.ForeignKey(
                        name: "FK_BillAllocations_ReceiptVouchers_ReceiptVoucherId",
                        column: x => x.ReceiptVoucherId,
                        principalSchema: "transactions",
                        principalTable: "ReceiptVouchers",
                        principalColumn: "Id");
                });

            // Lines of a self-expiry entry. Each stores AvailableQty and Qty side by side, plus an
            // integer Disposition. No check keeps Qty within AvailableQty, so AvailableQty 5 with
            // Qty 8 is accepted by the database. BatchNo is non-null varchar(50).
            migrationBuilder.CreateTable(
                name: "SelfExpiryEntryItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SelfExpiryEntryId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    AvailableQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Disposition = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key; SelfExpiryPoolEntries names these rows only by value.
                    table.PrimaryKey("PK_SelfExpiryEntryItems", x => x.Id);
                    // The cascade reaches only these item rows. SelfExpiryPoolEntries rows that
                    // name the same entry or item keep their ids, because they have no foreign
                    // key.
                    table.ForeignKey(
                        name: "FK_SelfExpiryEntryItems_SelfExpiryEntries_SelfExpiryEntryId",
                        column: x => x.SelfExpiryEntryId,
                        principalSchema: "transactions",
                        principalTable: "SelfExpiryEntries",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Purchase challan lines. They carry discounts one to four plus a Discount total;
            // per-line rates in Mrp, PurchaseRate, EffectivePurchaseRate, NetPurchaseRate and
            // SaleRate1 to SaleRate4; and ConvertedQty and PendingQty as stored numbers. All
            // numerics are unbounded, so values keep whatever scale they are written with.
            migrationBuilder.CreateTable(
                name: "PurchaseChallanItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PurchaseChallanId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    FreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount3 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount4 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Mrp = table.Column<decimal>(type: "numeric", nullable: false),
                    PurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    EffectivePurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    NetPurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate1 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate2 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate3 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate4 = table.Column<decimal>(type: "numeric", nullable: false),
                    ConvertedQty = table.Column<decimal>(type: "numeric", nullable: false),
                    PendingQty = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    HSNCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    CgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CessRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Ptr = table.Column<decimal>(type: "numeric", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    SourceDocumentId = table.Column<int>(type: "integer", nullable: true),
                    SourceItemId = table.Column<int>(type: "integer", nullable: true),
                    IsReturnLine = table.Column<int>(type: "integer", nullable: false),
                    SourceChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    SourceChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    WarehouseId = table.Column<int>(type: "integer", nullable: true),
                    LineRemark = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SchemeApplicationMode = table.Column<int>(type: "integer", nullable: false),
                    IsSchemeClaim = table.Column<int>(type: "integer", nullable: false),
                    SchemeDiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeDespatchFreeQty = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key; the lines are reached by challan and by product through
                    // the two indexes below.
                    table.PrimaryKey("PK_PurchaseChallanItems", x => x.Id);
                    // Cascade: deleting a purchase challan deletes its lines. The name fits within
                    // 63 characters, so it is not shortened.
                    table.ForeignKey(
                        name: "FK_PurchaseChallanItems_PurchaseChallans_PurchaseChallanId",
                        column: x => x.PurchaseChallanId,
                        principalSchema: "transactions",
                        principalTable: "PurchaseChallans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per credit note applied to a purchase invoice. CreditNoteNo and
            // CreditNoteDate are held as values beside CreditNoteId, which has no foreign key, so
            // the row keeps its stored number and date whatever later happens to the note, and the
            // database never checks the id. Deleting the invoice deletes the row. No unique index
            // stops the same note being recorded twice against one invoice.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoiceCreditAdjustments",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PurchaseInvoiceId = table.Column<int>(type: "integer", nullable: false),
                    CreditNoteNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    CreditNoteId = table.Column<int>(type: "integer", nullable: false),
                    CreditNoteDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    AdjustedAmount = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key; rows are found by invoice through
                    // IX_PurchaseInvoiceCreditAdjustments_PurchaseInvoiceId.
                    table.PrimaryKey("PK_PurchaseInvoiceCreditAdjustments", x => x.Id);
                    // This name is cut to 63 characters with a tilde. Cascade from the purchase
                    // invoice.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoiceCreditAdjustments_PurchaseInvoices_PurchaseI~",
                        column: x => x.PurchaseInvoiceId,
                        principalSchema: "transactions",
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Debit-side twin of the credit adjustment table, holding DebitNoteNo, DebitNoteId and
            // DebitNoteDate. DebitNoteId has no foreign key to DebitNotes. Several rows may apply
            // the same note to one invoice, since no unique index covers PurchaseInvoiceId
            // together with DebitNoteId.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoiceDebitAdjustments",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PurchaseInvoiceId = table.Column<int>(type: "integer", nullable: false),
                    DebitNoteNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    DebitNoteId = table.Column<int>(type: "integer", nullable: false),
                    DebitNoteDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    AdjustedAmount = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key.
                    table.PrimaryKey("PK_PurchaseInvoiceDebitAdjustments", x => x.Id);
                    // This name is also truncated, but one character later than in the credit
                    // twin, because "Debit" is one letter shorter than "Credit". Cascade from the
                    // purchase invoice.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoiceDebitAdjustments_PurchaseInvoices_PurchaseIn~",
                        column: x => x.PurchaseInvoiceId,
                        principalSchema: "transactions",
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Purchase invoice lines. Unlike the challan and order lines, each carries its own
            // FinancialYearId and an IsReplacement boolean, and has no ConvertedQty or PendingQty.
            // ProductId is indexed below for product-wise reads but has no foreign key here.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoiceItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PurchaseInvoiceId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    FreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    IsReplacement = table.Column<bool>(type: "boolean", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount3 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount4 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Mrp = table.Column<decimal>(type: "numeric", nullable: false),
                    PurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    EffectivePurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    NetPurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate1 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate2 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate3 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate4 = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    HSNCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    CgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CessRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Ptr = table.Column<decimal>(type: "numeric", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    SourceDocumentId = table.Column<int>(type: "integer", nullable: true),
                    SourceItemId = table.Column<int>(type: "integer", nullable: true),
                    IsReturnLine = table.Column<int>(type: "integer", nullable: false),
                    SourceChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    SourceChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    WarehouseId = table.Column<int>(type: "integer", nullable: true),
                    LineRemark = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SchemeApplicationMode = table.Column<int>(type: "integer", nullable: false),
                    IsSchemeClaim = table.Column<int>(type: "integer", nullable: false),
                    SchemeDiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeDespatchFreeQty = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key.
                    table.PrimaryKey("PK_PurchaseInvoiceItems", x => x.Id);
                    // Cascade: deleting a purchase invoice deletes its lines.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoiceItems_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalSchema: "transactions",
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Extra levy lines on a purchase invoice. LevyCode and LevyName are unbounded non-null
            // text here, while the sales levy table caps them at 20 and 100 characters, so a code
            // that fits here can be rejected there. Effect, Sign and CalculationMode are integers
            // with no range check. LineTotal is stored rather than computed from Amount and
            // GstAmount. DisplayOrder is not unique per invoice.
            migrationBuilder.CreateTable(
                name: "PurchaseInvoiceLevyLines",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PurchaseInvoiceId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    LevyTypeId = table.Column<int>(type: "integer", nullable: false),
                    LevyCode = table.Column<string>(type: "text", nullable: false),
                    LevyName = table.Column<string>(type: "text", nullable: false),
                    Effect = table.Column<int>(type: "integer", nullable: false),
                    Sign = table.Column<int>(type: "integer", nullable: false),
                    CalculationMode = table.Column<int>(type: "integer", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    GstRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    DisplayOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key.
                    table.PrimaryKey("PK_PurchaseInvoiceLevyLines", x => x.Id);
                    // Cascade: levy lines go with their purchase invoice.
                    table.ForeignKey(
                        name: "FK_PurchaseInvoiceLevyLines_PurchaseInvoices_PurchaseInvoiceId",
                        column: x => x.PurchaseInvoiceId,
                        principalSchema: "transactions",
                        principalTable: "PurchaseInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Purchase order lines, with FulfilledQty and PendingQty in place of the challan
            // ConvertedQty. These are stored values; the database does not change them when other
            // documents are saved.
            migrationBuilder.CreateTable(
                name: "PurchaseOrderItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PurchaseOrderId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    FreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount3 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount4 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Mrp = table.Column<decimal>(type: "numeric", nullable: false),
                    PurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    EffectivePurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    NetPurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate1 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate2 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate3 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate4 = table.Column<decimal>(type: "numeric", nullable: false),
                    FulfilledQty = table.Column<decimal>(type: "numeric", nullable: false),
                    PendingQty = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    HSNCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    CgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CessRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Ptr = table.Column<decimal>(type: "numeric", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    SourceDocumentId = table.Column<int>(type: "integer", nullable: true),
                    SourceItemId = table.Column<int>(type: "integer", nullable: true),
                    IsReturnLine = table.Column<int>(type: "integer", nullable: false),
                    SourceChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    SourceChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    WarehouseId = table.Column<int>(type: "integer", nullable: true),
                    LineRemark = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SchemeApplicationMode = table.Column<int>(type: "integer", nullable: false),
                    IsSchemeClaim = table.Column<int>(type: "integer", nullable: false),
                    SchemeDiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeDespatchFreeQty = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key.
                    table.PrimaryKey("PK_PurchaseOrderItems", x => x.Id);
                    // Cascade: deleting a purchase order deletes its lines.
                    table.ForeignKey(
                        name: "FK_PurchaseOrderItems_PurchaseOrders_PurchaseOrderId",
                        column: x => x.PurchaseOrderId,
                        principalSchema: "transactions",
                        principalTable: "PurchaseOrders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sales challan lines. They match PurchaseChallanItems column for column apart from
            // the parent key, including the purchase and sale rates on each line.
            migrationBuilder.CreateTable(
                name: "SalesChallanItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SalesChallanId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    FreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount3 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount4 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Mrp = table.Column<decimal>(type: "numeric", nullable: false),
                    PurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    EffectivePurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    NetPurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate1 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate2 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate3 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate4 = table.Column<decimal>(type: "numeric", nullable: false),
                    ConvertedQty = table.Column<decimal>(type: "numeric", nullable: false),
                    PendingQty = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    HSNCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    CgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CessRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Ptr = table.Column<decimal>(type: "numeric", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    SourceDocumentId = table.Column<int>(type: "integer", nullable: true),
                    SourceItemId = table.Column<int>(type: "integer", nullable: true),
                    IsReturnLine = table.Column<int>(type: "integer", nullable: false),
                    SourceChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    SourceChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    WarehouseId = table.Column<int>(type: "integer", nullable: true),
                    LineRemark = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SchemeApplicationMode = table.Column<int>(type: "integer", nullable: false),
                    IsSchemeClaim = table.Column<int>(type: "integer", nullable: false),
                    SchemeDiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeDespatchFreeQty = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key.
                    table.PrimaryKey("PK_SalesChallanItems", x => x.Id);
                    // Cascade: deleting a sales challan deletes its lines.
                    table.ForeignKey(
                        name: "FK_SalesChallanItems_SalesChallans_SalesChallanId",
                        column: x => x.SalesChallanId,
                        principalSchema: "transactions",
                        principalTable: "SalesChallans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Credit note header. It is created this late because LinkedSalesInvoiceId has a
            // foreign key to SalesInvoices, which must already exist. It carries the retail and
            // patient fields of SalesInvoices and an IsSalesReturn boolean, while IsRetailSale
            // stays an integer. Like DebitNotes, it has no FinancialYearId column.
            migrationBuilder.CreateTable(
                name: "CreditNotes",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    NoteNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    NoteDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    PartyId = table.Column<int>(type: "integer", nullable: false),
                    DocumentSeriesId = table.Column<int>(type: "integer", nullable: true),
                    LinkedSalesInvoiceId = table.Column<int>(type: "integer", nullable: true),
                    IsSalesReturn = table.Column<bool>(type: "boolean", nullable: false),
                    TaxApplicable = table.Column<bool>(type: "boolean", nullable: false),
                    Reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IsRetailSale = table.Column<int>(type: "integer", nullable: false),
                    RetailPatientId = table.Column<int>(type: "integer", nullable: true),
                    RetailDoctorId = table.Column<int>(type: "integer", nullable: true),
                    PatientCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PatientName = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: true),
                    PatientMobile = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    PatientEmail = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    PatientPlace = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    DoctorName = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: true),
                    Remarks = table.Column<string>(type: "text", nullable: true),
                    CreatedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    SalesmanId = table.Column<int>(type: "integer", nullable: true),
                    TransportId = table.Column<int>(type: "integer", nullable: true),
                    Transport = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    DispatchThrough = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderedBy = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    PartyBillNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    PartyBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    DueDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    LegacyCode = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Remark1 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Remark2 = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    RoundingAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    FooterDiscount = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherCharges = table.Column<decimal>(type: "numeric", nullable: false),
                    OtherChargesGst = table.Column<decimal>(type: "numeric", nullable: false),
                    TcsTds = table.Column<decimal>(type: "numeric", nullable: false),
                    Adjustment = table.Column<decimal>(type: "numeric", nullable: false),
                    IsInterState = table.Column<bool>(type: "boolean", nullable: false),
                    ModifiedDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    PrintCount = table.Column<int>(type: "integer", nullable: false),
                    ModifyCount = table.Column<int>(type: "integer", nullable: false),
                    CreatedByUserId = table.Column<int>(type: "integer", nullable: true),
                    CreatedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    LastModifiedByUserId = table.Column<int>(type: "integer", nullable: true),
                    LastModifiedByUsername = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    BillType = table.Column<int>(type: "integer", nullable: false),
                    ItemCount = table.Column<int>(type: "integer", nullable: false),
                    ShipToPartyId = table.Column<int>(type: "integer", nullable: true),
                    ShipToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ShipToAddress = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    ShipToPlace = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Irn = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AckDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayBillNo = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    EwayBillDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayValidUpto = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EInvoiceStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EwayBillStatus = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    EInvoiceSignedQr = table.Column<string>(type: "text", nullable: true),
                    EInvoiceSignedInvoice = table.Column<string>(type: "text", nullable: true),
                    EInvoiceCancelReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    EwaySubSupplyDescription = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    EwayTransactionType = table.Column<int>(type: "integer", nullable: false),
                    EwaySubSupplyType = table.Column<string>(type: "character varying(2)", maxLength: 2, nullable: false),
                    EwayTransportMode = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransporterId = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransporterName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayDistanceKm = table.Column<int>(type: "integer", nullable: false),
                    EwayVehicleType = table.Column<string>(type: "character varying(1)", maxLength: 1, nullable: false),
                    EwayTransportDocumentNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayTransportDocumentDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    EwayVehicleNo = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToGstin = table.Column<string>(type: "character varying(15)", maxLength: 15, nullable: true),
                    EwayShipToTradeName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    EwayShipToAddress1 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToAddress2 = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    EwayShipToPlace = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    EwayShipToPincode = table.Column<int>(type: "integer", nullable: true),
                    EwayShipToStateCode = table.Column<int>(type: "integer", nullable: true),
                    EwayLastError = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true)
                },
                constraints: table =>
                {
                    // Principal of CreditNoteItems, which is the last table Up creates.
                    table.PrimaryKey("PK_CreditNotes", x => x.Id);
                    // No action and nullable: a credit note may stand alone, but once it is
                    // linked, the sales invoice cannot be deleted until the link is cleared or the
                    // note is removed. IX_CreditNotes_LinkedSalesInvoiceId below serves that
                    // check.
                    table.ForeignKey(
                        name: "FK_CreditNotes_SalesInvoices_LinkedSalesInvoiceId",
                        column: x => x.LinkedSalesInvoiceId,
                        principalSchema: "transactions",
                        principalTable: "SalesInvoices",
                        principalColumn: "Id");
                });

            // Applied credit notes per sales invoice. CreditNoteId is non-null but has no foreign
            // key to CreditNotes, even though that table already exists at this point. Deleting a
            // credit note therefore leaves these rows, and the invoice's stored
            // AppliedCreditNoteAmount, as they are. CreditNoteNo and CreditNoteDate are kept as
            // values on the row.
            migrationBuilder.CreateTable(
                name: "SalesInvoiceCreditAdjustments",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SalesInvoiceId = table.Column<int>(type: "integer", nullable: false),
                    CreditNoteId = table.Column<int>(type: "integer", nullable: false),
                    CreditNoteNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: false),
                    CreditNoteDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: false),
                    AdjustedAmount = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key.
                    table.PrimaryKey("PK_SalesInvoiceCreditAdjustments", x => x.Id);
                    // This name is 61 characters long, so, unlike its purchase counterpart, it is
                    // not cut. Cascade from the sales invoice.
                    table.ForeignKey(
                        name: "FK_SalesInvoiceCreditAdjustments_SalesInvoices_SalesInvoiceId",
                        column: x => x.SalesInvoiceId,
                        principalSchema: "transactions",
                        principalTable: "SalesInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sales invoice lines, carrying the purchase rates next to the sale rates. Like the
            // purchase invoice lines, each has its own FinancialYearId. There is no IsReplacement
            // column on this side.
            migrationBuilder.CreateTable(
                name: "SalesInvoiceItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SalesInvoiceId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    FreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount3 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount4 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Mrp = table.Column<decimal>(type: "numeric", nullable: false),
                    PurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    EffectivePurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    NetPurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate1 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate2 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate3 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate4 = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    HSNCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    CgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CessRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Ptr = table.Column<decimal>(type: "numeric", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    SourceDocumentId = table.Column<int>(type: "integer", nullable: true),
                    SourceItemId = table.Column<int>(type: "integer", nullable: true),
                    IsReturnLine = table.Column<int>(type: "integer", nullable: false),
                    SourceChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    SourceChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    WarehouseId = table.Column<int>(type: "integer", nullable: true),
                    LineRemark = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SchemeApplicationMode = table.Column<int>(type: "integer", nullable: false),
                    IsSchemeClaim = table.Column<int>(type: "integer", nullable: false),
                    SchemeDiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeDespatchFreeQty = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key.
                    table.PrimaryKey("PK_SalesInvoiceItems", x => x.Id);
                    // Cascade: deleting a sales invoice deletes its lines, which only succeeds
                    // once no credit note links to that invoice.
                    table.ForeignKey(
                        name: "FK_SalesInvoiceItems_SalesInvoices_SalesInvoiceId",
                        column: x => x.SalesInvoiceId,
                        principalSchema: "transactions",
                        principalTable: "SalesInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Levy lines for sales invoices. They have the same shape as the purchase levy table,
            // except that LevyCode and LevyName are varchar(20) and varchar(100), so a
            // 21-character code is rejected here.
            migrationBuilder.CreateTable(
                name: "SalesInvoiceLevyLines",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SalesInvoiceId = table.Column<int>(type: "integer", nullable: false),
                    FinancialYearId = table.Column<int>(type: "integer", nullable: false),
                    LevyTypeId = table.Column<int>(type: "integer", nullable: false),
                    LevyCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    LevyName = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    Effect = table.Column<int>(type: "integer", nullable: false),
                    Sign = table.Column<int>(type: "integer", nullable: false),
                    CalculationMode = table.Column<int>(type: "integer", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    GstRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    LineTotal = table.Column<decimal>(type: "numeric", nullable: false),
                    DisplayOrder = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key.
                    table.PrimaryKey("PK_SalesInvoiceLevyLines", x => x.Id);
                    // Cascade: levy lines go with their sales invoice.
                    table.ForeignKey(
                        name: "FK_SalesInvoiceLevyLines_SalesInvoices_SalesInvoiceId",
                        column: x => x.SalesInvoiceId,
                        principalSchema: "transactions",
                        principalTable: "SalesInvoices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sales order lines, with FulfilledQty and PendingQty stored as in the purchase order
            // lines.
            migrationBuilder.CreateTable(
                name: "SalesOrderItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SalesOrderId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    FreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount3 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount4 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Mrp = table.Column<decimal>(type: "numeric", nullable: false),
                    PurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    EffectivePurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    NetPurchaseRate = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate1 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate2 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate3 = table.Column<decimal>(type: "numeric", nullable: false),
                    SaleRate4 = table.Column<decimal>(type: "numeric", nullable: false),
                    FulfilledQty = table.Column<decimal>(type: "numeric", nullable: false),
                    PendingQty = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    HSNCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    CgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CessRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Ptr = table.Column<decimal>(type: "numeric", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    SourceDocumentId = table.Column<int>(type: "integer", nullable: true),
                    SourceItemId = table.Column<int>(type: "integer", nullable: true),
                    IsReturnLine = table.Column<int>(type: "integer", nullable: false),
                    SourceChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    SourceChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    WarehouseId = table.Column<int>(type: "integer", nullable: true),
                    LineRemark = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SchemeApplicationMode = table.Column<int>(type: "integer", nullable: false),
                    IsSchemeClaim = table.Column<int>(type: "integer", nullable: false),
                    SchemeDiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeDespatchFreeQty = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key.
                    table.PrimaryKey("PK_SalesOrderItems", x => x.Id);
                    // Cascade: deleting a sales order deletes its lines.
                    table.ForeignKey(
                        name: "FK_SalesOrderItems_SalesOrders_SalesOrderId",
                        column: x => x.SalesOrderId,
                        principalSchema: "transactions",
                        principalTable: "SalesOrders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sales return lines. ReturnDisposition is an integer, ConvertedQty and PendingQty are
            // stored, and the purchase and sale rate columns of the forward challan lines are
            // absent, leaving only Mrp.
            migrationBuilder.CreateTable(
                name: "SalesReturnChallanItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SalesReturnChallanId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    FreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount3 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount4 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Mrp = table.Column<decimal>(type: "numeric", nullable: false),
                    ReturnDisposition = table.Column<int>(type: "integer", nullable: false),
                    ConvertedQty = table.Column<decimal>(type: "numeric", nullable: false),
                    PendingQty = table.Column<decimal>(type: "numeric", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    HSNCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    CgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CessRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Ptr = table.Column<decimal>(type: "numeric", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    SourceDocumentId = table.Column<int>(type: "integer", nullable: true),
                    SourceItemId = table.Column<int>(type: "integer", nullable: true),
                    IsReturnLine = table.Column<int>(type: "integer", nullable: false),
                    SourceChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    SourceChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    WarehouseId = table.Column<int>(type: "integer", nullable: true),
                    LineRemark = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SchemeApplicationMode = table.Column<int>(type: "integer", nullable: false),
                    IsSchemeClaim = table.Column<int>(type: "integer", nullable: false),
                    SchemeDiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeDespatchFreeQty = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key; SupplierReturnPoolEntries names these rows only by
                    // value.
                    table.PrimaryKey("PK_SalesReturnChallanItems", x => x.Id);
                    // This name is cut to 63 characters with a tilde. Cascade from the sales
                    // return challan.
                    table.ForeignKey(
                        name: "FK_SalesReturnChallanItems_SalesReturnChallans_SalesReturnChal~",
                        column: x => x.SalesReturnChallanId,
                        principalSchema: "transactions",
                        principalTable: "SalesReturnChallans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Credit note lines, the last table created, since their key points at CreditNotes.
            // SourceSalesInvoiceId and SourceSalesInvoiceItemId are nullable and unconstrained,
            // next to the generic SourceDocumentId and SourceItemId, so a line can name an invoice
            // line that no longer exists. NetAmount is stored per line, as in DebitNoteItems.
            migrationBuilder.CreateTable(
                name: "CreditNoteItems",
                schema: "transactions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    CreditNoteId = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<int>(type: "integer", nullable: false),
                    Qty = table.Column<decimal>(type: "numeric", nullable: false),
                    FreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount1 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount2 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount3 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount4 = table.Column<decimal>(type: "numeric", nullable: false),
                    Discount = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTRate = table.Column<decimal>(type: "numeric", nullable: false),
                    GSTAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    NetAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    Expiry = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    ExpiryDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    Mrp = table.Column<decimal>(type: "numeric", nullable: false),
                    ReturnDisposition = table.Column<int>(type: "integer", nullable: false),
                    SourceSalesInvoiceId = table.Column<int>(type: "integer", nullable: true),
                    SourceSalesInvoiceItemId = table.Column<int>(type: "integer", nullable: true),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    HSNCode = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    TaxId = table.Column<int>(type: "integer", nullable: true),
                    CgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    IgstAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    CessRate = table.Column<decimal>(type: "numeric", nullable: false),
                    CessAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    Ptr = table.Column<decimal>(type: "numeric", nullable: false),
                    ConversionFactor = table.Column<decimal>(type: "numeric", nullable: false),
                    SourceDocumentId = table.Column<int>(type: "integer", nullable: true),
                    SourceItemId = table.Column<int>(type: "integer", nullable: true),
                    IsReturnLine = table.Column<int>(type: "integer", nullable: false),
                    SourceChallanNo = table.Column<string>(type: "character varying(50)", maxLength: 50, nullable: true),
                    SourceChallanDate = table.Column<DateTime>(type: "timestamp without time zone", nullable: true),
                    WarehouseId = table.Column<int>(type: "integer", nullable: true),
                    LineRemark = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SchemeApplicationMode = table.Column<int>(type: "integer", nullable: false),
                    IsSchemeClaim = table.Column<int>(type: "integer", nullable: false),
                    SchemeDiscountAmount = table.Column<decimal>(type: "numeric", nullable: false),
                    ClaimFreeQty = table.Column<decimal>(type: "numeric", nullable: false),
                    SchemeDespatchFreeQty = table.Column<decimal>(type: "numeric", nullable: false)
                },
                constraints: table =>
                {
                    // Single primary key.
                    table.PrimaryKey("PK_CreditNoteItems", x => x.Id);
                    // Deleting a credit note deletes its lines. Deleting the linked sales invoice
                    // is blocked first by the CreditNotes key, so these lines cannot be left
                    // without their note.
                    table.ForeignKey(
                        name: "FK_CreditNoteItems_CreditNotes_CreditNoteId",
                        column: x => x.CreditNoteId,
                        principalSchema: "transactions",
                        principalTable: "CreditNotes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // PostgreSQL does not index a referencing column by itself. This index lets the
            // no-action check on a PaymentVouchers delete find allocations by id instead of
            // scanning BillAllocations. It is non-unique, since one voucher can have many
            // allocations.
            migrationBuilder.CreateIndex(
                name: "IX_BillAllocations_PaymentVoucherId",
                schema: "transactions",
                table: "BillAllocations",
                column: "PaymentVoucherId");

            // Receipt counterpart of the previous index. Rows with a null ReceiptVoucherId are
            // stored in the btree too, but the foreign key check never looks them up.
            migrationBuilder.CreateIndex(
                name: "IX_BillAllocations_ReceiptVoucherId",
                schema: "transactions",
                table: "BillAllocations",
                column: "ReceiptVoucherId");

            // Lets the cascade from CreditNotes, and any load of a note's lines, fetch rows by
            // note id.
            migrationBuilder.CreateIndex(
                name: "IX_CreditNoteItems_CreditNoteId",
                schema: "transactions",
                table: "CreditNoteItems",
                column: "CreditNoteId");

            // Backs the no-action check when a sales invoice is deleted: PostgreSQL probes this
            // index for credit notes that still link to it.
            migrationBuilder.CreateIndex(
                name: "IX_CreditNotes_LinkedSalesInvoiceId",
                schema: "transactions",
                table: "CreditNotes",
                column: "LinkedSalesInvoiceId");

            // PartyId has no foreign key in this migration; this index only speeds reads and
            // filters by party.
            migrationBuilder.CreateIndex(
                name: "IX_CreditNotes_PartyId",
                schema: "transactions",
                table: "CreditNotes",
                column: "PartyId");

            // Used by the cascade from DebitNotes; without it, deleting one note would scan every
            // debit note line.
            migrationBuilder.CreateIndex(
                name: "IX_DebitNoteItems_DebitNoteId",
                schema: "transactions",
                table: "DebitNoteItems",
                column: "DebitNoteId");

            // Party index on debit notes. There is no series index for this table, and it has no
            // year column to index.
            migrationBuilder.CreateIndex(
                name: "IX_DebitNotes_PartyId",
                schema: "transactions",
                table: "DebitNotes",
                column: "PartyId");

            // Non-unique and on the series alone, so a lookup by series and year reads every
            // counter of that series and then filters by FinancialYearId.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentCounters_DocumentSeriesId",
                schema: "transactions",
                table: "DocumentCounters",
                column: "DocumentSeriesId");

            // Supports the cascade from JournalVouchers and loading a voucher's lines.
            migrationBuilder.CreateIndex(
                name: "IX_JournalVoucherItems_JournalVoucherId",
                schema: "transactions",
                table: "JournalVoucherItems",
                column: "JournalVoucherId");

            // Lets party-wise reads of journal lines avoid a scan; lines without a party sit under
            // null in the same index.
            migrationBuilder.CreateIndex(
                name: "IX_JournalVoucherItems_PartyId",
                schema: "transactions",
                table: "JournalVoucherItems",
                column: "PartyId");

            // Year filter for opening balances.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerOpeningBalances_FinancialYearId",
                schema: "transactions",
                table: "LedgerOpeningBalances",
                column: "FinancialYearId");

            // The year and party indexes are separate single-column indexes. A query filtering on
            // both can combine them with a bitmap AND, but no composite index exists.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerOpeningBalances_PartyId",
                schema: "transactions",
                table: "LedgerOpeningBalances",
                column: "PartyId");

            // Year filter for opening bills, using the year copied onto each bill rather than the
            // parent's.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerOpeningBills_FinancialYearId",
                schema: "transactions",
                table: "LedgerOpeningBills",
                column: "FinancialYearId");

            // Supports the cascade from LedgerOpeningBalances and listing a balance's bills.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerOpeningBills_LedgerOpeningBalanceId",
                schema: "transactions",
                table: "LedgerOpeningBills",
                column: "LedgerOpeningBalanceId");

            // Party filter for payment vouchers.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentVouchers_PartyId",
                schema: "transactions",
                table: "PaymentVouchers",
                column: "PartyId");

            // Year filter for opening batches.
            migrationBuilder.CreateIndex(
                name: "IX_ProductOpeningBatches_FinancialYearId",
                schema: "transactions",
                table: "ProductOpeningBatches",
                column: "FinancialYearId");

            // Supports the cascade from ProductOpeningStocks.
            migrationBuilder.CreateIndex(
                name: "IX_ProductOpeningBatches_ProductOpeningStockId",
                schema: "transactions",
                table: "ProductOpeningBatches",
                column: "ProductOpeningStockId");

            // Year filter for opening stock headers.
            migrationBuilder.CreateIndex(
                name: "IX_ProductOpeningStocks_FinancialYearId",
                schema: "transactions",
                table: "ProductOpeningStocks",
                column: "FinancialYearId");

            // Not unique, so it does not stop a second opening stock row for the same product.
            migrationBuilder.CreateIndex(
                name: "IX_ProductOpeningStocks_ProductId",
                schema: "transactions",
                table: "ProductOpeningStocks",
                column: "ProductId");

            // Product-wise lookup over purchase challan lines; ProductId has no foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseChallanItems_ProductId",
                schema: "transactions",
                table: "PurchaseChallanItems",
                column: "ProductId");

            // Supports the cascade from PurchaseChallans.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseChallanItems_PurchaseChallanId",
                schema: "transactions",
                table: "PurchaseChallanItems",
                column: "PurchaseChallanId");

            // Serves the no-action check when a DocumentSeries row is deleted. Each header table
            // with that key gets its own index like this one.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseChallans_DocumentSeriesId",
                schema: "transactions",
                table: "PurchaseChallans",
                column: "DocumentSeriesId");

            // Year filter for purchase challans.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseChallans_FinancialYearId",
                schema: "transactions",
                table: "PurchaseChallans",
                column: "FinancialYearId");

            // Party filter for purchase challans.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseChallans_PartyId",
                schema: "transactions",
                table: "PurchaseChallans",
                column: "PartyId");

            // Supports the cascade from PurchaseInvoices and listing the credit notes applied to
            // an invoice.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceCreditAdjustments_PurchaseInvoiceId",
                schema: "transactions",
                table: "PurchaseInvoiceCreditAdjustments",
                column: "PurchaseInvoiceId");

            // Supports the cascade from PurchaseInvoices and listing the debit notes applied to an
            // invoice.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceDebitAdjustments_PurchaseInvoiceId",
                schema: "transactions",
                table: "PurchaseInvoiceDebitAdjustments",
                column: "PurchaseInvoiceId");

            // Product-wise lookup over purchase invoice lines.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceItems_ProductId",
                schema: "transactions",
                table: "PurchaseInvoiceItems",
                column: "ProductId");

            // Supports the cascade from PurchaseInvoices.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceItems_PurchaseInvoiceId",
                schema: "transactions",
                table: "PurchaseInvoiceItems",
                column: "PurchaseInvoiceId");

            // Supports the cascade from PurchaseInvoices for levy lines.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoiceLevyLines_PurchaseInvoiceId",
                schema: "transactions",
                table: "PurchaseInvoiceLevyLines",
                column: "PurchaseInvoiceId");

            // Serves the DocumentSeries no-action check for purchase invoices.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoices_DocumentSeriesId",
                schema: "transactions",
                table: "PurchaseInvoices",
                column: "DocumentSeriesId");

            // Single-column year index on purchase invoices.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoices_FinancialYearId",
                schema: "transactions",
                table: "PurchaseInvoices",
                column: "FinancialYearId");

            // Unique per year here; PurchaseInvoiceUniquePerParty widens it to year and party.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoices_FinancialYearId_InvoiceNo",
                schema: "transactions",
                table: "PurchaseInvoices",
                columns: new[] { "FinancialYearId", "InvoiceNo" },
                unique: true);

            // Party filter for purchase invoices; PartyId is not part of the unique index above.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseInvoices_PartyId",
                schema: "transactions",
                table: "PurchaseInvoices",
                column: "PartyId");

            // Product-wise lookup over purchase order lines.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrderItems_ProductId",
                schema: "transactions",
                table: "PurchaseOrderItems",
                column: "ProductId");

            // Supports the cascade from PurchaseOrders.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrderItems_PurchaseOrderId",
                schema: "transactions",
                table: "PurchaseOrderItems",
                column: "PurchaseOrderId");

            // Serves the DocumentSeries no-action check for purchase orders.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrders_DocumentSeriesId",
                schema: "transactions",
                table: "PurchaseOrders",
                column: "DocumentSeriesId");

            // Year filter for purchase orders.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrders_FinancialYearId",
                schema: "transactions",
                table: "PurchaseOrders",
                column: "FinancialYearId");

            // Party filter for purchase orders.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseOrders_PartyId",
                schema: "transactions",
                table: "PurchaseOrders",
                column: "PartyId");

            // Product-wise lookup over purchase return lines.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseReturnChallanItems_ProductId",
                schema: "transactions",
                table: "PurchaseReturnChallanItems",
                column: "ProductId");

            // Supports the cascade from PurchaseReturnChallans.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseReturnChallanItems_PurchaseReturnChallanId",
                schema: "transactions",
                table: "PurchaseReturnChallanItems",
                column: "PurchaseReturnChallanId");

            // Party is the only indexed column of the return challan header; its year and series
            // columns are not indexed here.
            migrationBuilder.CreateIndex(
                name: "IX_PurchaseReturnChallans_PartyId",
                schema: "transactions",
                table: "PurchaseReturnChallans",
                column: "PartyId");

            // Party filter for receipt vouchers.
            migrationBuilder.CreateIndex(
                name: "IX_ReceiptVouchers_PartyId",
                schema: "transactions",
                table: "ReceiptVouchers",
                column: "PartyId");

            // Product-wise lookup over sales challan lines.
            migrationBuilder.CreateIndex(
                name: "IX_SalesChallanItems_ProductId",
                schema: "transactions",
                table: "SalesChallanItems",
                column: "ProductId");

            // Supports the cascade from SalesChallans.
            migrationBuilder.CreateIndex(
                name: "IX_SalesChallanItems_SalesChallanId",
                schema: "transactions",
                table: "SalesChallanItems",
                column: "SalesChallanId");

            // Serves the DocumentSeries no-action check for sales challans.
            migrationBuilder.CreateIndex(
                name: "IX_SalesChallans_DocumentSeriesId",
                schema: "transactions",
                table: "SalesChallans",
                column: "DocumentSeriesId");

            // Year filter for sales challans.
            migrationBuilder.CreateIndex(
                name: "IX_SalesChallans_FinancialYearId",
                schema: "transactions",
                table: "SalesChallans",
                column: "FinancialYearId");

            // Party filter for sales challans.
            migrationBuilder.CreateIndex(
                name: "IX_SalesChallans_PartyId",
                schema: "transactions",
                table: "SalesChallans",
                column: "PartyId");

            // SalesmanId is nullable and has no foreign key; challans without a salesman are
            // indexed under null.
            migrationBuilder.CreateIndex(
                name: "IX_SalesChallans_SalesmanId",
                schema: "transactions",
                table: "SalesChallans",
                column: "SalesmanId");

            // Supports the cascade from SalesInvoices and listing the credit notes applied to an
            // invoice.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoiceCreditAdjustments_SalesInvoiceId",
                schema: "transactions",
                table: "SalesInvoiceCreditAdjustments",
                column: "SalesInvoiceId");

            // Product-wise lookup over sales invoice lines.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoiceItems_ProductId",
                schema: "transactions",
                table: "SalesInvoiceItems",
                column: "ProductId");

            // Supports the cascade from SalesInvoices.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoiceItems_SalesInvoiceId",
                schema: "transactions",
                table: "SalesInvoiceItems",
                column: "SalesInvoiceId");

            // Supports the cascade from SalesInvoices for levy lines.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoiceLevyLines_SalesInvoiceId",
                schema: "transactions",
                table: "SalesInvoiceLevyLines",
                column: "SalesInvoiceId");

            // Serves the DocumentSeries no-action check for sales invoices.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_DocumentSeriesId",
                schema: "transactions",
                table: "SalesInvoices",
                column: "DocumentSeriesId");

            // Year filter for sales invoices.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_FinancialYearId",
                schema: "transactions",
                table: "SalesInvoices",
                column: "FinancialYearId");

            // Party filter for sales invoices.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_PartyId",
                schema: "transactions",
                table: "SalesInvoices",
                column: "PartyId");

            // Salesman filter for sales invoices; no constraint backs SalesmanId.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_SalesmanId",
                schema: "transactions",
                table: "SalesInvoices",
                column: "SalesmanId");

            // Product-wise lookup over sales order lines.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderItems_ProductId",
                schema: "transactions",
                table: "SalesOrderItems",
                column: "ProductId");

            // Supports the cascade from SalesOrders.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrderItems_SalesOrderId",
                schema: "transactions",
                table: "SalesOrderItems",
                column: "SalesOrderId");

            // Serves the DocumentSeries no-action check for sales orders.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrders_DocumentSeriesId",
                schema: "transactions",
                table: "SalesOrders",
                column: "DocumentSeriesId");

            // Year filter for sales orders.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrders_FinancialYearId",
                schema: "transactions",
                table: "SalesOrders",
                column: "FinancialYearId");

            // Party filter for sales orders.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrders_PartyId",
                schema: "transactions",
                table: "SalesOrders",
                column: "PartyId");

            // Salesman filter for sales orders.
            migrationBuilder.CreateIndex(
                name: "IX_SalesOrders_SalesmanId",
                schema: "transactions",
                table: "SalesOrders",
                column: "SalesmanId");

            // Product-wise lookup over sales return lines.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturnChallanItems_ProductId",
                schema: "transactions",
                table: "SalesReturnChallanItems",
                column: "ProductId");

            // Supports the cascade from SalesReturnChallans.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturnChallanItems_SalesReturnChallanId",
                schema: "transactions",
                table: "SalesReturnChallanItems",
                column: "SalesReturnChallanId");

            // Serves the DocumentSeries no-action check for sales return challans.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturnChallans_DocumentSeriesId",
                schema: "transactions",
                table: "SalesReturnChallans",
                column: "DocumentSeriesId");

            // Year filter for sales return challans.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturnChallans_FinancialYearId",
                schema: "transactions",
                table: "SalesReturnChallans",
                column: "FinancialYearId");

            // Party filter for sales return challans.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturnChallans_PartyId",
                schema: "transactions",
                table: "SalesReturnChallans",
                column: "PartyId");

            // Salesman filter for sales return challans.
            migrationBuilder.CreateIndex(
                name: "IX_SalesReturnChallans_SalesmanId",
                schema: "transactions",
                table: "SalesReturnChallans",
                column: "SalesmanId");

            // Supports the cascade from SelfExpiryEntries.
            migrationBuilder.CreateIndex(
                name: "IX_SelfExpiryEntryItems_SelfExpiryEntryId",
                schema: "transactions",
                table: "SelfExpiryEntryItems",
                column: "SelfExpiryEntryId");

            // Non-unique, so two batches may share a barcode and a lookup by barcode can return
            // several rows. Batches without a barcode are indexed under null.
            migrationBuilder.CreateIndex(
                name: "IX_StockBatches_Barcode",
                schema: "transactions",
                table: "StockBatches",
                column: "Barcode");

            // Unique on product, batch number and stock type together. Inserting a second row for
            // product 7, batch B1 and the same stock type fails, while the same product and batch
            // under a different StockType is accepted. All three columns are non-null, so
            // PostgreSQL's rule that nulls never collide does not loosen this key.
            migrationBuilder.CreateIndex(
                name: "IX_StockBatches_ProductId_BatchNo_StockType",
                schema: "transactions",
                table: "StockBatches",
                columns: new[] { "ProductId", "BatchNo", "StockType" },
                unique: true);

            // Composite index on product, then closing quantity. It serves reads that filter by
            // product and compare or sort on ClosingQty, for example ClosingQty > 0, and its
            // leading column also serves product-only filters.
            migrationBuilder.CreateIndex(
                name: "IX_StockBatches_ProductId_ClosingQty",
                schema: "transactions",
                table: "StockBatches",
                columns: new[] { "ProductId", "ClosingQty" });

            // The index name says Expiry while the column is ExpiryDate, so anything that refers
            // to the index by name must use IX_StockBatches_ProductId_Expiry. Ordered by product
            // and then date, it serves earliest-expiry-first reads within one product.
            migrationBuilder.CreateIndex(
                name: "IX_StockBatches_ProductId_Expiry",
                schema: "transactions",
                table: "StockBatches",
                columns: new[] { "ProductId", "ExpiryDate" });

            // Year filter for stock entries, the only index on that table besides its key.
            migrationBuilder.CreateIndex(
                name: "IX_StockEntries_FinancialYearId",
                schema: "transactions",
                table: "StockEntries",
                column: "FinancialYearId");

            // Year filter for stock transfers, the only index on that table besides its key.
            migrationBuilder.CreateIndex(
                name: "IX_StockTransfers_FinancialYearId",
                schema: "transactions",
                table: "StockTransfers",
                column: "FinancialYearId");
        }

        /// <summary>
        /// Reverses Up by dropping every table it created, which also drops their indexes, keys,
        /// identity sequences and all their rows. The transactions schema itself is left in place.
        /// The order is the reverse of the dependencies: tables that hold foreign keys go first,
        /// then the headers they pointed at, and DocumentSeries last.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Holds keys to both voucher tables, so it must go before PaymentVouchers and
            // ReceiptVouchers. PostgreSQL refuses to drop a table that another table's foreign key
            // still references.
            migrationBuilder.DropTable(name: "BillAllocations", schema: "transactions");
            // Dropped before CreditNotes, which its key references.
            migrationBuilder.DropTable(name: "CreditNoteItems", schema: "transactions");
            // Dropped before DebitNotes, which its key references.
            migrationBuilder.DropTable(name: "DebitNoteItems", schema: "transactions");
            // The first of the eight tables whose keys reference DocumentSeries.
            migrationBuilder.DropTable(name: "DocumentCounters", schema: "transactions");
            // Dropped before JournalVouchers.
            migrationBuilder.DropTable(name: "JournalVoucherItems", schema: "transactions");
            // Dropped before LedgerOpeningBalances.
            migrationBuilder.DropTable(name: "LedgerOpeningBills", schema: "transactions");
            // This table has no keys in either direction, so its place in the order does not
            // matter.
            migrationBuilder.DropTable(name: "LedgerPostings", schema: "transactions");
            // Dropped before ProductOpeningStocks.
            migrationBuilder.DropTable(name: "ProductOpeningBatches", schema: "transactions");
            // Dropped before PurchaseChallans.
            migrationBuilder.DropTable(name: "PurchaseChallanItems", schema: "transactions");
            // The four purchase invoice children, this one and the next three, all precede
            // PurchaseInvoices.
            migrationBuilder.DropTable(name: "PurchaseInvoiceCreditAdjustments", schema: "transactions");
            // Second cascading child of PurchaseInvoices.
            migrationBuilder.DropTable(name: "PurchaseInvoiceDebitAdjustments", schema: "transactions");
            // Third cascading child of PurchaseInvoices.
            migrationBuilder.DropTable(name: "PurchaseInvoiceItems", schema: "transactions");
            // Last cascading child of PurchaseInvoices.
            migrationBuilder.DropTable(name: "PurchaseInvoiceLevyLines", schema: "transactions");
            // Dropped before PurchaseOrders.
            migrationBuilder.DropTable(name: "PurchaseOrderItems", schema: "transactions");
            // Dropped before PurchaseReturnChallans.
            migrationBuilder.DropTable(name: "PurchaseReturnChallanItems", schema: "transactions");
            // Dropped before SalesChallans.
            migrationBuilder.DropTable(name: "SalesChallanItems", schema: "transactions");
            // This table and the next two are the cascading children of SalesInvoices, so they go
            // before it.
            migrationBuilder.DropTable(name: "SalesInvoiceCreditAdjustments", schema: "transactions");
            // Second cascading child of SalesInvoices.
            migrationBuilder.DropTable(name: "SalesInvoiceItems", schema: "transactions");
            // Third cascading child of SalesInvoices.
            migrationBuilder.DropTable(name: "SalesInvoiceLevyLines", schema: "transactions");
            // Dropped before SalesOrders.
            migrationBuilder.DropTable(name: "SalesOrderItems", schema: "transactions");
            // Dropped before SalesReturnChallans.
            migrationBuilder.DropTable(name: "SalesReturnChallanItems", schema: "transactions");
            // Dropped before SelfExpiryEntries.
            migrationBuilder.DropTable(name: "SelfExpiryEntryItems", schema: "transactions");
            // Not referenced by any key and holds none, so it can go at any point.
            migrationBuilder.DropTable(name: "SelfExpiryPoolEntries", schema: "transactions");
            // Its four indexes, including the unique product-batch-type key, go with it.
            migrationBuilder.DropTable(name: "StockBatches", schema: "transactions");
            // Free-standing table with no keys.
            migrationBuilder.DropTable(name: "StockEntries", schema: "transactions");
            // Free-standing table with no keys.
            migrationBuilder.DropTable(name: "StockTransfers", schema: "transactions");
            // Holds only unconstrained ids, so no order is imposed.
            migrationBuilder.DropTable(name: "SupplierReturnPoolEntries", schema: "transactions");
            // Allowed now that BillAllocations is gone.
            migrationBuilder.DropTable(name: "PaymentVouchers", schema: "transactions");
            // Allowed now that BillAllocations is gone.
            migrationBuilder.DropTable(name: "ReceiptVouchers", schema: "transactions");
            // Must go after CreditNoteItems and before SalesInvoices, because of
            // LinkedSalesInvoiceId.
            migrationBuilder.DropTable(name: "CreditNotes", schema: "transactions");
            // Its lines were dropped earlier.
            migrationBuilder.DropTable(name: "DebitNotes", schema: "transactions");
            // Its lines were dropped earlier.
            migrationBuilder.DropTable(name: "JournalVouchers", schema: "transactions");
            // Its bills were dropped earlier.
            migrationBuilder.DropTable(name: "LedgerOpeningBalances", schema: "transactions");
            // Its batches were dropped earlier.
            migrationBuilder.DropTable(name: "ProductOpeningStocks", schema: "transactions");
            // From here to SalesReturnChallans, the drops remove the seven headers that reference
            // DocumentSeries.
            migrationBuilder.DropTable(name: "PurchaseChallans", schema: "transactions");
            // All four children and the unique invoice-number index are already gone or go with
            // it.
            migrationBuilder.DropTable(name: "PurchaseInvoices", schema: "transactions");
            // Its lines were dropped earlier.
            migrationBuilder.DropTable(name: "PurchaseOrders", schema: "transactions");
            // Has no key to DocumentSeries, but its lines had to be dropped first.
            migrationBuilder.DropTable(name: "PurchaseReturnChallans", schema: "transactions");
            // Its lines were dropped earlier.
            migrationBuilder.DropTable(name: "SalesChallans", schema: "transactions");
            // Allowed only after CreditNotes and the three invoice children are gone.
            migrationBuilder.DropTable(name: "SalesInvoices", schema: "transactions");
            // Its lines were dropped earlier.
            migrationBuilder.DropTable(name: "SalesOrders", schema: "transactions");
            // The last header that references DocumentSeries.
            migrationBuilder.DropTable(name: "SalesReturnChallans", schema: "transactions");
            // Its lines were dropped earlier.
            migrationBuilder.DropTable(name: "SelfExpiryEntries", schema: "transactions");
            // Last, once DocumentCounters and all seven header tables with keys to it are gone.
            migrationBuilder.DropTable(name: "DocumentSeries", schema: "transactions");
        }
    }
}
