/*
 * Builds the built-in gallery of invoice starters, each pairing a key, title and description with
 * a factory that returns a new manifest and a band layout. Six pharma starters come from the
 * wholesale and retail builders. Six reference starters come from a single builder driven by an
 * integer kind from 0 to 5, which picks the header, party, column and footer variants. Every
 * builder lists bands and places elements in millimetres inside their band through the Text,
 * Field, Pair and Frame helpers. Reference layouts size their item band so that all bands fill the
 * A4 content area left after the 4 mm margins.
 */
using ObtaVex.Printing.Contracts;

namespace ObtaVex.PrintStudio;

public static class PrintStudioStarterCatalog
{
    /// <summary>
    /// Built once, on first use of the class. Entries hold factories rather than finished layouts,
    /// so each invocation runs CreateManifest again and gets a new TemplateId and its own band
    /// lists. The spread puts the six reference starters after the six pharma starters.
    /// </summary>
    public static IReadOnlyList<PrintStudioStarterDefinition> All { get; } =
    [
        new("half-wholesale-trade","Half A4 • Wholesale Trade","Dense wholesale bill with batch, expiry, free quantity, MRP, GST and amount.",() => CreateWholesale(true,false)),
        new("half-wholesale-gst","Half A4 • Wholesale GST","Wholesale half-page bill with a dedicated taxable value and GST summary.",() => CreateWholesale(true,true)),
        new("full-wholesale-detailed","Full A4 • Wholesale Detailed","Full-page pharma wholesale invoice with HSN, batch, expiry, scheme and GST detail.",() => CreateWholesale(false,true)),
        new("half-retail-clean","Half A4 • Retail Clean","Customer-friendly retail medicine bill with patient and doctor details.",() => CreateRetail(true,false)),
        new("half-retail-gst","Half A4 • Retail GST","Retail half-page bill with patient details and a compact GST summary.",() => CreateRetail(true,true)),
        new("full-retail-detailed","Full A4 • Retail Detailed","Full-page retail pharmacy invoice with HSN, GST and patient details.",() => CreateRetail(false,true)),
        ..ReferenceStarters()
    ];

    /// <summary>
    /// Ties the GST summary to page size: a full page always gets the GST band and a half page
    /// never does. For example, halfPage=true with retail=false calls CreateWholesale(true,false),
    /// which is the same layout as the half-wholesale-trade starter.
    /// </summary>
    public static (PrintTemplateManifest Manifest,PrintTemplateLayout Layout) CreateForSample(bool halfPage,bool retail)=>
        retail ? CreateRetail(halfPage,!halfPage) : CreateWholesale(halfPage,!halfPage);

    /// <summary>
    /// Lists the header, party, items, optional GST summary and totals bands. Total heights are
    /// 20+20+72+22 = 134 mm for half trade, 18+19+66+16+20 = 139 mm for half GST and
    /// 24+24+185+20+30 = 283 mm for full detailed. Each stays under the 140.5 mm or 289 mm of
    /// usable height that CreateReference assumes for half and full pages.
    /// </summary>
    private static (PrintTemplateManifest,PrintTemplateLayout) CreateWholesale(bool halfPage,bool gstFocus)
    {
        var manifest=CreateManifest(halfPage ? (gstFocus ? "Half A4 Wholesale GST" : "Half A4 Wholesale Trade") : "Full A4 Wholesale Detailed",PrintDocumentType.SalesInvoice,PrintTradeMode.Wholesale,halfPage,gstFocus ? "Pharma wholesale tax invoice with GST summary." : "Compact pharma wholesale trade invoice.");
        decimal headerHeight=halfPage ? (gstFocus ? 18m : 20m) : 24m;
        decimal partyHeight=halfPage ? (gstFocus ? 19m : 20m) : 24m;
        decimal itemHeight=halfPage ? (gstFocus ? 66m : 72m) : 185m;
        // This is zero when gstFocus is false, and in that case the value is never read, because
        // the GST band is only added under gstFocus.
        decimal gstHeight=gstFocus ? (halfPage ? 16m : 20m) : 0m;
        decimal totalHeight=halfPage ? (gstFocus ? 20m : 22m) : 30m;
        var bands=new List<PrintLayoutBand>
        {
            FirmHeader("TAX INVOICE",headerHeight,true,halfPage),
            WholesalePartyBand(partyHeight),
            new PrintLayoutBand{Name="Medicine items",Type=PrintBandType.Items,HeightMm=itemHeight,Elements=
            [
                Table("Wholesale item table",itemHeight,halfPage ? WholesaleHalfColumns() : WholesaleFullColumns(),halfPage ? 7.1m : 7.6m)
            ]}
        };
        if(gstFocus)bands.Add(GstSummaryBand(gstHeight));
        // Wholesale totals use the NET PAYABLE label and the trade-terms declaration
        // (retail=false).
        bands.Add(TotalsBand(totalHeight,false));
        return(manifest,new PrintTemplateLayout{Bands=bands});
    }

    /// <summary>
    /// Uses the same band sequence as the wholesale builder, but with the patient band and retail
    /// totals wording. The header licence row is requested only on full pages (!halfPage). Heights
    /// total 18+18+76+24 = 136 mm for half clean, 16+18+68+16+21 = 139 mm for half GST and
    /// 24+22+190+18+28 = 282 mm for full detailed.
    /// </summary>
    private static (PrintTemplateManifest,PrintTemplateLayout) CreateRetail(bool halfPage,bool gstFocus)
    {
        var manifest=CreateManifest(halfPage ? (gstFocus ? "Half A4 Retail GST" : "Half A4 Retail Clean") : "Full A4 Retail Detailed",PrintDocumentType.RetailSalesInvoice,PrintTradeMode.Retail,halfPage,gstFocus ? "Retail pharmacy invoice with patient details and GST summary." : "Clean customer-facing retail pharmacy invoice.");
        decimal headerHeight=halfPage ? (gstFocus ? 16m : 18m) : 24m;
        decimal patientHeight=halfPage ? 18m : 22m;
        decimal itemHeight=halfPage ? (gstFocus ? 68m : 76m) : 190m;
        decimal gstHeight=gstFocus ? (halfPage ? 16m : 18m) : 0m;
        decimal totalHeight=halfPage ? (gstFocus ? 21m : 24m) : 28m;
        var bands=new List<PrintLayoutBand>
        {
            FirmHeader("RETAIL PHARMACY INVOICE",headerHeight,!halfPage,halfPage),
            RetailPatientBand(patientHeight),
            new PrintLayoutBand{Name="Medicine items",Type=PrintBandType.Items,HeightMm=itemHeight,Elements=
            [
                Table("Retail medicine table",itemHeight,halfPage ? RetailHalfColumns() : RetailFullColumns(),halfPage ? 7.2m : 7.7m)
            ]},
        };
        if(gstFocus)bands.Add(GstSummaryBand(gstHeight));
        bands.Add(TotalsBand(totalHeight,true));
        return(manifest,new PrintTemplateLayout{Bands=bands});
    }

    /// <summary>
    /// Every manifest starts at version 1 with a fresh Guid, portrait A4 and 4 mm margins, which
    /// leaves 210-8 = 202 mm of content width. The first two tags encode trade mode and page
    /// portion; CreateReference appends more tags to this list afterwards.
    /// </summary>
    private static PrintTemplateManifest CreateManifest(string name,PrintDocumentType documentType,PrintTradeMode tradeMode,bool halfPage,string description)
        =>new()
        {
            TemplateId=Guid.NewGuid(),
            TemplateVersion=1,
            Name=name,
            Description=description,
            DocumentTypes=[documentType],
            TradeMode=tradeMode,
            Author="ObtaVex Print Studio",
            Page=new PrintPageDefinition
            {
                Size=PrintPaperSize.A4,
                Orientation=PrintOrientation.Portrait,
                Portion=halfPage ? PrintPagePortion.HalfPage : PrintPagePortion.FullPage,
                MarginLeftMm=4,MarginTopMm=4,MarginRightMm=4,MarginBottomMm=4
            },
            Tags=[tradeMode==PrintTradeMode.Retail ? "retail" : "wholesale",halfPage ? "half-a4" : "full-a4","pharma"]
        };

    /// <summary>
    /// The left column (0 to 150 mm) holds the firm name and address, and the right column (152 to
    /// 202 mm) holds the title and GSTIN, which together span the 202 mm content width. compact
    /// shrinks heights and fonts and starts the second row at 7 mm instead of 9 mm, directly under
    /// the 6.5 mm name row.
    /// </summary>
    private static PrintLayoutBand FirmHeader(string documentTitle,decimal height,bool includeLicences,bool compact)
    {
        var elements=new List<PrintLayoutElement>
        {
            Field("Firm name","Firm.Name",0,0,150,compact ? 6.5m : 8m,compact ? 13m : 16m,true,"Center"),
            Text("Document title",documentTitle,152,0,50,compact ? 6.5m : 8m,compact ? 9m : 11m,true,"Center"),
            Field("Firm address","Firm.Address",0,compact ? 7m : 9m,150,compact ? 5m : 6m,compact ? 7m : 8m),
            Field("Firm GSTIN","Firm.Gstin",152,compact ? 7m : 9m,50,5m,compact ? 7m : 8m,true,"Center")
        };
        if(includeLicences)
        {
            // The licence and phone row is pinned to height-5 with 4 mm tall elements, so it
            // follows the band height. A 20 mm compact header puts it at 15 mm, below the address,
            // which ends at 7+5 = 12 mm; a 24 mm full header puts it at 19 mm, below the address
            // ending at 9+6 = 15 mm.
            elements.Add(Text("DL label","DL:",0,height-5,8,4,7,true,"Left"));
            elements.Add(Field("Drug licence","Firm.DrugLicense1",8,height-5,64,4,7));
            elements.Add(Text("Phone label","Phone:",75,height-5,14,4,7,true,"Left"));
            elements.Add(Field("Firm mobile","Firm.Mobile",89,height-5,42,4,7));
        }
        return new PrintLayoutBand{Name="Firm and invoice header",Type=PrintBandType.Header,HeightMm=height,Elements=elements};
    }

    /// <summary>
    /// The buyer name and address take the left 112 mm. From 116 mm, three rows at 0, 6 and 12 mm
    /// hold the invoice number and date, GSTIN and licence. The address height is height-10, so it
    /// stretches with the band: 20 mm gives 10 mm and 24 mm gives 14 mm.
    /// </summary>
    private static PrintLayoutBand WholesalePartyBand(decimal height)=>new()
    {
        Name="Bill-to and references",
        Type=PrintBandType.Party,
        HeightMm=height,
        Elements=
        [
            Text("Bill to label","BILL TO",0,0,20,4,7,true),
            Field("Party name","Party.Name",0,4,112,6,9,true),
            Field("Party address","Party.Address",0,10,112,height-10,7),
            Text("Invoice label","Invoice:",116,0,18,5,7,true),
            Field("Invoice number","Document.Number",134,0,36,5,8,true),
            Field("Invoice date","Document.Date",172,0,30,5,8,false,"Right","dd-MM-yyyy"),
            Text("GSTIN label","GSTIN:",116,6,18,5,7,true),
            Field("Party GSTIN","Party.Gstin",134,6,68,5,7),
            Text("DL label","DL:",116,12,10,5,7,true),
            Field("Party drug licence","Party.DrugLicense",126,12,76,5,7)
        ]
    };

    /// <summary>
    /// Three rows at 0, 6 and 12 mm, each pairing a 4 mm label with a 5 mm field; the third row
    /// carries the bill number, date and party name. Every element has a fixed height, so the
    /// height argument (18 or 22) changes only the band size and leaves free space below the last
    /// row on full pages.
    /// </summary>
    private static PrintLayoutBand RetailPatientBand(decimal height)=>new()
    {
        Name="Patient and invoice",
        Type=PrintBandType.Party,
        HeightMm=height,
        Elements=
        [
            Text("Code label","Code",0,0,12,4,7,true),Field("Patient code","Patient.Code",12,0,28,5,8),
            Text("Mobile label","Mobile",42,0,14,4,7,true),Field("Patient mobile","Patient.Mobile",56,0,38,5,8),
            Text("Patient label","Patient",96,0,16,4,7,true),Field("Patient name","Patient.Name",112,0,90,5,8,true),
            Text("Place label","Place",0,6,12,4,7,true),Field("Patient place","Patient.Place",12,6,78,5,8),
            Text("Doctor label","Doctor",92,6,15,4,7,true),Field("Doctor","Patient.Doctor",107,6,95,5,8),
            Text("Bill label","Bill:",0,12,10,4,7,true),Field("Invoice number","Document.Number",10,12,42,5,8,true),
            Field("Invoice date","Document.Date",54,12,32,5,8,false,"Left","dd-MM-yyyy"),
            Field("Party name","Party.Name",90,12,112,5,8)
        ]
    };

    /// <summary>
    /// One row holds three right-aligned label and value pairs that end exactly at 202 mm (171+31),
    /// followed by both GSTINs at 6 mm. N2 adds group separators and two decimals, so 12345.6
    /// prints as 12,345.60 under a culture that groups with commas.
    /// </summary>
    private static PrintLayoutBand GstSummaryBand(decimal height)=>new()
    {
        Name="GST summary",
        Type=PrintBandType.TaxSummary,
        HeightMm=height,
        Elements=
        [
            Text("GST summary heading","GST SUMMARY",0,0,35,5,8,true),
            Text("Taxable label","Taxable Value",42,0,28,5,7,true,"Right"),Field("Taxable value","Totals.Taxable",70,0,30,5,8,true,"Right","N2"),
            Text("GST label","GST",104,0,12,5,7,true,"Right"),Field("GST amount","Totals.Gst",116,0,26,5,8,true,"Right","N2"),
            Text("Net label","Invoice Total",146,0,25,5,7,true,"Right"),Field("Invoice total","Totals.Net",171,0,31,5,8,true,"Right","N2"),
            Field("Firm GSTIN","Firm.Gstin",0,6,64,5,7),Field("Party GSTIN","Party.Gstin",66,6,64,5,7)
        ]
    };

    /// <summary>
    /// The words field is 10 mm tall, and the bold 12-size net amount sits 5 mm under its label in
    /// the right 57 mm. The declaration and signature are anchored at height-6, so a 20 mm band
    /// starts them at 14 mm, below the words field, which ends at 10 mm.
    /// </summary>
    private static PrintLayoutBand TotalsBand(decimal height,bool retail)=>new()
    {
        Name="Invoice totals and declaration",
        Type=PrintBandType.Totals,
        HeightMm=height,
        Elements=
        [
            Text("Words label","Amount in words:",0,0,30,5,7,true),
            Field("Amount in words","Totals.AmountInWords",30,0,112,10,7),
            Text("Net payable label",retail ? "AMOUNT PAID / DUE" : "NET PAYABLE",145,0,57,5,8,true,"Right"),
            Field("Net payable","Totals.Net",145,5,57,9,12,true,"Right","N2"),
            Text("Declaration",retail ? "Medicines once sold are subject to applicable return policy." : "Goods supplied are subject to the terms printed on this invoice.",0,height-6,142,5,6.5m),
            Text("Signature","For Firm / Authorised Signatory",145,height-6,57,5,6.5m,true,"Center")
        ]
    };

    /// <summary>
    /// These widths are not rescaled the way reference columns are, so each list must add up to the
    /// 202 mm table width by hand: 8+53+14+17+13+13+13+17+18+13+23 = 202. The format 0.## drops
    /// trailing zeros, printing 10 as 10 and 2.5 as 2.5, while 0.00 always shows two decimals.
    /// </summary>
    private static IReadOnlyList<PrintTableColumn> WholesaleHalfColumns()=>
    [
        Column("Sr","Line.SerialNumber",8,"Right"),Column("Product","Line.ProductName",53),Column("Pack","Line.Pack",14),
        Column("Batch","Line.Batch",17),Column("Exp","Line.Expiry",13),Column("Qty","Line.Quantity",13,"Right","0.##"),
        Column("Free","Line.FreeQuantity",13,"Right","0.##"),Column("MRP","Line.Mrp",17,"Right","0.00"),
        Column("Rate","Line.Rate",18,"Right","0.00"),Column("GST%","Line.GstPercent",13,"Right","0.##"),
        Column("Amount","Line.Amount",23,"Right","0.00")
    ];

    /// <summary>
    /// Adds a 14 mm HSN column. Product loses 5 mm, Amount loses 3 mm, MRP loses 2 mm and Qty,
    /// Free, Rate and GST% lose 1 mm each, which frees exactly those 14 mm, so the total stays 202.
    /// </summary>
    private static IReadOnlyList<PrintTableColumn> WholesaleFullColumns()=>
    [
        Column("Sr","Line.SerialNumber",8,"Right"),Column("Product","Line.ProductName",48),Column("Pack","Line.Pack",14),
        Column("HSN","Line.Hsn",14),Column("Batch","Line.Batch",17),Column("Exp","Line.Expiry",13),
        Column("Qty","Line.Quantity",12,"Right","0.##"),Column("Free","Line.FreeQuantity",12,"Right","0.##"),
        Column("MRP","Line.Mrp",15,"Right","0.00"),Column("Rate","Line.Rate",17,"Right","0.00"),
        Column("GST%","Line.GstPercent",12,"Right","0.##"),Column("Amount","Line.Amount",20,"Right","0.00")
    ];

    /// <summary>
    /// Has no free quantity or GST% column; Product (62) and Amount (33) take that width, and the
    /// columns still add up to 202 mm.
    /// </summary>
    private static IReadOnlyList<PrintTableColumn> RetailHalfColumns()=>
    [
        Column("Sr","Line.SerialNumber",8,"Right"),Column("Product","Line.ProductName",62),Column("Pack","Line.Pack",14),
        Column("Batch","Line.Batch",18),Column("Expiry","Line.Expiry",14),Column("MRP","Line.Mrp",18,"Right","0.00"),
        Column("Qty","Line.Quantity",13,"Right","0.##"),Column("Rate","Line.Rate",22,"Right","0.00"),Column("Amount","Line.Amount",33,"Right","0.00")
    ];

    /// <summary>
    /// Adds HSN and GST% to the retail set; the widths total 202 mm.
    /// </summary>
    private static IReadOnlyList<PrintTableColumn> RetailFullColumns()=>
    [
        Column("Sr","Line.SerialNumber",8,"Right"),Column("Product","Line.ProductName",52),Column("Pack","Line.Pack",14),
        Column("HSN","Line.Hsn",14),Column("Batch","Line.Batch",17),Column("Exp","Line.Expiry",13),
        Column("MRP","Line.Mrp",17,"Right","0.00"),Column("Qty","Line.Quantity",12,"Right","0.##"),
        Column("Rate","Line.Rate",17,"Right","0.00"),Column("GST%","Line.GstPercent",14,"Right","0.##"),
        Column("Amount","Line.Amount",24,"Right","0.00")
    ];

    /// <summary>
    /// Always placed at the band origin and 202 mm wide; CreateReference overwrites WidthMm for
    /// landscape. ToList gives the element its own list object, but the column objects inside it
    /// are shared.
    /// </summary>
    private static PrintLayoutElement Table(string name,decimal height,IReadOnlyList<PrintTableColumn> columns,decimal fontSize)=>
        new()
        {
            Name=name,Type=PrintElementType.Table,LeftMm=0,TopMm=0,WidthMm=202,HeightMm=height,
            Columns=columns.ToList(),
            Style=new PrintElementStyle{FontFamily="Arial",FontSize=fontSize,BorderWidth=.25m,BorderColor="#475569",Background="#E2E8F0",PaddingMm=.25m}
        };
    /// <summary>
    /// Holds literal text with a null binding. Field below is the mirror case, with a binding path
    /// and null text. Both default to regular weight and left alignment.
    /// </summary>
    private static PrintLayoutElement Text(string name,string text,decimal left,decimal top,decimal width,decimal height,decimal fontSize,bool bold=false,string alignment="Left")=>
        Element(name,PrintElementType.Text,null,text,left,top,width,height,fontSize,bold,alignment,null);
    private static PrintLayoutElement Field(string name,string binding,decimal left,decimal top,decimal width,decimal height,decimal fontSize,bool bold=false,string alignment="Left",string? format=null)=>
        Element(name,PrintElementType.Field,binding,null,left,top,width,height,fontSize,bold,alignment,format);
    /// <summary>
    /// Every text and field element goes through here, so each gets Arial and 0.25 mm padding; a
    /// format only comes in through Field.
    /// </summary>
    private static PrintLayoutElement Element(string name,PrintElementType type,string? binding,string? text,decimal left,decimal top,decimal width,decimal height,decimal fontSize,bool bold,string alignment,string? format)=>
        new()
        {
            Name=name,Type=type,Binding=binding,Text=text,LeftMm=left,TopMm=top,WidthMm=width,HeightMm=height,Format=format,
            Style=new PrintElementStyle{FontFamily="Arial",FontSize=fontSize,Bold=bold,HorizontalAlignment=alignment,PaddingMm=.25m}
        };
    /// <summary>
    /// Defaults to left alignment with no format, which suits text columns such as Product or
    /// Batch.
    /// </summary>
    private static PrintTableColumn Column(string header,string binding,decimal width,string alignment="Left",string? format=null)=>
        new(){Header=header,Binding=binding,WidthMm=width,HorizontalAlignment=alignment,Format=format};

    /// <summary>
    /// Yields kinds 0 to 5 in order. Every Reference builder below branches on that integer, so
    /// changing a number here changes which header, party, column and footer variant a starter
    /// gets.
    /// </summary>
    private static IEnumerable<PrintStudioStarterDefinition> ReferenceStarters()
    {
        yield return Reference("general-trade-ship-to",
            "Full A4 • General Trade Bill / Ship To",
            "General trade bill with separate billing and delivery addresses and green item headings.",0);
        yield return Reference("general-half-rate-including",
            "Half A4 • General Rate Including",
            "Compact general trade bill, cyan headings, inclusive rate and GST summary.",1);
        yield return Reference("bralemex-half-qr",
            "Half A4 • Bralemex QR Code",
            "Compact item-code bill with signed e-invoice QR, transport details and horizontal totals.",2);
        yield return Reference("qr-ptr-pts-a4",
            "Full A4 • QR Code PTR / PTS",
            "Pharma invoice with signed QR, batch, expiry, billed PTS and reference PTR.",3);
        yield return Reference("rad35111-landscape",
            "Landscape A4 • Detailed Bill / Ship To (rad35111)",
            "Wide pharma invoice with bill-to, ship-to, batch, PTR / PTS and item tax detail.",4);
        yield return Reference("reckon-general",
            "Full A4 • Reckon General Trade",
            "Centred firm heading, green item headings, bank details and item GST detail.",5);
    }

    /// <summary>
    /// The closure captures the name, so the display title also becomes the manifest Name.
    /// </summary>
    private static PrintStudioStarterDefinition Reference(string key,string name,string description,int kind)
        => new(key,name,description,() => CreateReference(name,description,kind));

    /// <summary>
    /// Reference starters are all wholesale sales invoices. Kinds 1 and 2 are half pages and kind 4
    /// is landscape, and the bands are stacked so the item band takes whatever height is left.
    /// </summary>
    private static (PrintTemplateManifest,PrintTemplateLayout) CreateReference(string name,string description,int kind)
    {
        bool half = kind is 1 or 2;
        // Landscape swaps the A4 content axes to 297-8 = 289 mm wide and 210-8 = 202 mm tall, the
        // two values used for width and for item height.
        bool landscape = kind==4;
        decimal width=landscape ? 289 : 202;
        var manifest=CreateManifest(name,PrintDocumentType.SalesInvoice,PrintTradeMode.Wholesale,half,description);
        // CreateManifest always sets portrait, so landscape is applied afterwards.
        manifest.Page.Orientation=landscape ? PrintOrientation.Landscape : PrintOrientation.Portrait;
        manifest.Tags.AddRange(["sample","reference-layout"]);
        var header=ReferenceHeader(kind,width);
        var party=ReferenceParty(kind,width);
        // Header and party are marked to repeat on every page; the party band is null for kind 1,
        // hence the check.
        header.RepeatOnEveryPage=true;
        if(party!=null)party.RepeatOnEveryPage=true;
        decimal footerHeight=half ? 34m : landscape ? 56m : 66m;
        // Usable height minus the other bands: kind 0 gives 289-43-42-66 = 138 mm, kind 1 with no
        // party gives 140.5-32-0-34 = 74.5 mm, and kind 4 gives 202-31-35-56 = 80 mm.
        decimal itemHeight=(half ? 140.5m : landscape ? 202m : 289m)-header.HeightMm-(party?.HeightMm??0)-footerHeight;
        var item=Table("Editable item columns",itemHeight,ReferenceColumns(kind,width),landscape ? 7.2m : 7.6m);
        item.WidthMm=width;
        // Kind 1 gets a cyan background, kinds 2 and 4 white, and kinds 0, 3 and 5 the green used
        // again in the footer's net row.
        item.Style.Background=kind==1 ? "#79EEEE" : (kind is 2 or 4 ? "#FFFFFF" : "#DDF080");
        item.Style.BorderColor="#888888";
        // Extra table settings are stored as JsonElement values in the Properties dictionary: 4 mm
        // rows on half pages and 5 mm otherwise, with an 8 mm header row on landscape and 6 mm
        // elsewhere.
        item.Properties["rowHeightMm"]=System.Text.Json.JsonSerializer.SerializeToElement(half ? 4m : 5m);
        item.Properties["headerHeightMm"]=System.Text.Json.JsonSerializer.SerializeToElement(landscape ? 8m : 6m);
        var bands=new List<PrintLayoutBand>{header};
        if(party!=null)bands.Add(party);
        bands.Add(new PrintLayoutBand{Name="Items",Type=PrintBandType.Items,HeightMm=itemHeight,Elements=[item]});
        bands.Add(ReferenceFooter(kind,width,footerHeight));
        return(manifest,new PrintTemplateLayout{Bands=bands});
    }

    private static PrintLayoutBand ReferenceHeader(int kind,decimal width)
    {
        // Heights by kind are 0→43, 1→32, 2→29, 3→47, 4→31 and 5 (the default)→43 mm.
        decimal height=kind==1 ? 32 : kind==2 ? 29 : kind==3 ? 47 : kind==4 ? 31 : 43;
        var band=new PrintLayoutBand{Name="Firm and invoice heading",Type=PrintBandType.Header,HeightMm=height};
        var e=band.Elements;
        e.Add(Frame("Header border",0,0,width,height));
        // The firm block width is 112 mm for kinds 1 and 3, which leaves room for the customer box
        // or QR code from 115 mm. Kind 2 uses 139 mm. The other kinds use width-42, which is 160
        // mm on portrait and 247 mm on landscape, in front of the 36 mm logo at width-40.
        decimal company=kind==1 ? 112 : kind==3 ? 112 : kind==2 ? 139 : width-42;
        bool center=kind==5;
        // Only kind 5 centres the name, spreading it across width-4; kind 2 uses the smaller
        // 15-size font to fit its 29 mm header.
        e.Add(Field("Firm name","Firm.Name",2,1,center ? width-4 : company-4,8,kind==2 ? 15 : 19,true,center ? "Center" : "Left"));
        e.Add(Field("Firm address","Firm.Address",2,9,company-4,kind==2 ? 5 : 10,8,false,center ? "Center" : "Left"));
        // Kind 2 uses a single phone and email line at 15 mm instead of labelled pairs, right
        // under its 5 mm address.
        if(kind==2)
        {
            e.Add(Field("Firm phone","Firm.Mobile",2,15,38,5,7));
            e.Add(Field("Firm email","Firm.Email",42,15,92,5,7));
        }
        else
        {
            Pair(e,"Phone","Firm.Mobile",2,20,67);
            Pair(e,"GSTIN","Firm.Gstin",2,25,100);
            // The DL and FSSAI rows at 30 and 35 mm need a taller header. height>35 holds for
            // kinds 0, 3 and 5 (43, 47 and 43 mm) and fails for kinds 1 and 4 (32 and 31 mm).
            if(height>35){Pair(e,"DL","Firm.DrugLicense1",2,30,108);Pair(e,"FSSAI","Firm.Fssai",2,35,108);}
        }
        if(kind==1)
        {
            // Kind 1 has no party band, so its bill-to, GSTIN, bill number and date sit in a box
            // in the header from 115 mm to the right edge, which is 87 mm wide on a 202 mm page.
            e.Add(Frame("Customer header",115,0,width-115,height));
            e.Add(Field("Bill to","Party.Name",117,1,83,6,9,true));
            e.Add(Field("Bill to address","Party.Address",117,7,83,9,7));
            Pair(e,"GSTIN","Party.Gstin",117,16,83);Pair(e,"Bill No.","Document.Number",117,21,83);
            e.Add(Field("Bill date","Document.Date",117,26,38,5,8,true,"Left","dd-MM-yyyy"));
            e.Add(Text("Title","GST INVOICE",156,26,44,5,9,true,"Right"));
        }
        else if(kind is 2 or 3)
        {
            // The 27 mm square QR starts 29 mm from the right, so it ends 2 mm inside the header
            // edge.
            e.Add(new PrintLayoutElement{Name="Signed e-invoice QR",Type=PrintElementType.QrCode,Binding="Compliance.SignedQr",LeftMm=width-29,TopMm=1,WidthMm=27,HeightMm=27});
            // The title is anchored at height-6. Kind 2 uses a fixed 35 mm span from 136 mm, which
            // leaves the QR column free, and kind 3 runs from 140 mm to width-2.
            e.Add(Text("Invoice title","GST INVOICE",kind==2 ? 136 : 140,height-6,kind==2 ? 35 : width-142,5,10,true,"Right"));
            if(kind==3)
            {
                // Kind 3 stacks the invoice number, date and acknowledgement rows at 23, 29 and 35
                // mm under its QR, all inside the 47 mm header.
                Pair(e,"Invoice","Document.Number",115,23,85);
                e.Add(Field("Invoice date","Document.Date",115,29,85,5,9,true,"Right","dd-MM-yyyy"));
                Pair(e,"Ack No.","Compliance.AckNumber",115,35,85);
            }
        }
        else
        {
            // Kinds 0 and 4 get a logo in the right 40 mm. Kind 5 centres its name instead and
            // gets no logo. The TAX INVOICE title sits 7 mm above the bottom for kinds 0, 4 and 5.
            if(!center)e.Add(new PrintLayoutElement{Name="Firm logo",Type=PrintElementType.Image,Binding="Firm.Logo",LeftMm=width-40,TopMm=2,WidthMm=36,HeightMm=25});
            e.Add(Text("Invoice title","TAX INVOICE",width-90,height-7,86,6,12,true,"Center"));
        }
        return band;
    }

    private static PrintLayoutBand? ReferenceParty(int kind,decimal width)
    {
        // Kind 1 puts its buyer details in the header, so it has no party band and CreateReference
        // subtracts zero for it.
        if(kind==1)return null;
        bool shipTo=kind is 0 or 4;
        // Kinds 2 and 4 use 35 mm and kinds 0, 3 and 5 use 42 mm.
        decimal height=kind==2 ? 35 : kind==4 ? 35 : 42;
        // Ship-to kinds split the width into thirds, about 67.33 mm each on portrait kind 0 and
        // 96.33 mm on landscape kind 4. The others give the buyer 55%, which is 111.1 mm on 202
        // mm.
        decimal addressWidth=shipTo ? width/3 : width*.55m;
        var band=new PrintLayoutBand
        {
            Name=shipTo ? "Bill to / ship to / invoice" : "Buyer and document references",
            Type=PrintBandType.Party,
            HeightMm=height
        };
        var e=band.Elements;
        void Address(string title,string prefix,decimal x,decimal w)
        {
            // Kind 2 boxes are 28 mm tall inside a 35 mm band, which leaves the strip from 29 mm
            // for the full-width IRN. The address field height pairHeight-21 comes to 21 mm for 42
            // mm bands, 14 mm for kind 4 and 7 mm for kind 2. The GSTIN and last rows are anchored
            // at pairHeight-10 and pairHeight-5.
            decimal h=kind==2 ? 28m : height;
            decimal pairHeight=kind==2 ? 28m : height;
            e.Add(Frame(title+" box",x,0,w,h));
            e.Add(Text(title,title,x+1,1,w-2,4,7,true));
            e.Add(Field(title+" name",prefix+".Name",x+1,5,w-2,6,9,true));
            e.Add(Field(title+" address",prefix+".Address",x+1,11,w-2,pairHeight-21,7));
            Pair(e,"GSTIN",prefix+".Gstin",x+1,pairHeight-10,w-2);
            // Bill-to boxes end with Party.Mobile labelled Phone; ship-to boxes end with
            // ShipTo.City labelled Place.
            Pair(e,prefix=="ShipTo" ? "Place" : "Phone",prefix=="ShipTo" ? "ShipTo.City" : "Party.Mobile",x+1,pairHeight-5,w-2);
        }
        Address("BILL TO","Party",0,addressWidth);
        if(shipTo)Address("SHIP TO","ShipTo",addressWidth,addressWidth);
        // The references box begins after one or two address boxes and takes the rest of the
        // width, for example 202-2×67.33 ≈ 67.33 mm for kind 0 and 202-111.1 = 90.9 mm for kinds 3
        // and 5.
        decimal referenceX=shipTo ? addressWidth*2 : addressWidth;
        decimal referenceWidth=width-referenceX;
        e.Add(Frame("References box",referenceX,0,referenceWidth,height));
        // Reference rows are 5 mm apart at 1, 6, 11, 16 and 21 mm, inside even the 28 mm kind-2
        // height.
        Pair(e,"Invoice","Document.Number",referenceX+1,1,referenceWidth-2);
        e.Add(Field("Invoice date","Document.Date",referenceX+1,6,referenceWidth-2,5,8,true,"Left","dd-MM-yyyy"));
        Pair(e,"Transport","Document.Transport",referenceX+1,11,referenceWidth-2);
        // Kinds 2 and 3 carry e-invoice data, so they show the acknowledgement number in place of
        // the order number.
        Pair(e,kind is 2 or 3 ? "Ack No." : "Order",kind is 2 or 3 ? "Compliance.AckNumber" : "Document.OrderNumber",referenceX+1,16,referenceWidth-2);
        Pair(e,"e-Way","Compliance.EWayBillNumber",referenceX+1,21,referenceWidth-2);
        if(kind is 2 or 3)
        {
            // Kind 2 puts the IRN across the page width at 29 mm, under its 28 mm boxes. Kind 3
            // puts it inside the references box at 28 mm with a 10 mm tall field.
            e.Add(Text("IRN label","IRN:",kind==2 ? 1 : referenceX+1,kind==2 ? 29 : 28,9,5,7,true));
            e.Add(Field("IRN","Compliance.Irn",kind==2 ? 10 : referenceX+10,kind==2 ? 29 : 28,kind==2 ? width-11 : referenceWidth-11,kind==2 ? 5 : 10,7));
        }
        else if(height>=35)
        {
            // This branch is reached only by kinds 0, 4 and 5, whose heights (42, 35 and 42 mm)
            // all pass the test, so each of them gets the terms and due-date rows at 26 and 31 mm.
            Pair(e,"Terms","Document.PaymentMode",referenceX+1,26,referenceWidth-2);
            e.Add(Field("Due date","Document.DueDate",referenceX+1,31,referenceWidth-2,4,8,false,"Left","dd-MM-yyyy"));
        }
        return band;
    }

    private static IReadOnlyList<PrintTableColumn> ReferenceColumns(int kind,decimal width)
    {
        // Widths here are natural proportions, not millimetres; the loop below scales them to the
        // content width.
        var columns=kind switch
        {
            0=>new List<PrintTableColumn>{C("HSN","Hsn",18),C("Item Description","ProductName",66),C("Pack","Pack",19),C("Qty","Quantity",16),C("Rate","Rate",20),C("Per","Unit",12),C("Amount","TaxableAmount",26),C("GST%","GstPercent",15)},
            1=>new List<PrintTableColumn>{C("Sr","SerialNumber",9),C("HSN","Hsn",19),C("Item Description","ProductName",76),C("Qty","Quantity",15),C("Rate incl.","RateIncludingTax",24),C("Dis%","DiscountPercent",15),C("GST%","GstPercent",15),C("Amount","Amount",29)},
            2=>new List<PrintTableColumn>{C("Code","ProductCode",20),C("Item Name","ProductName",60),C("HSN","Hsn",20),C("MRP","Mrp",20),C("Qty","Quantity",13),C("Rate","Rate",20),C("Dis%","DiscountPercent",12),C("Amount","TaxableAmount",24),C("GST%","GstPercent",13)},
            3=>new List<PrintTableColumn>{C("HSN","Hsn",17),C("Item Description","ProductName",36),C("Pack","Pack",13),C("Batch","Batch",18),C("Exp","Expiry",13),C("Qty","Quantity",13),C("Free","FreeQuantity",10),C("MRP","Mrp",17),C("PTS","Rate",17),C("PTR","Ptr",17),C("Dis%","DiscountPercent",11),C("GST%","GstPercent",12),C("Amount","TaxableAmount",20)},
            4=>new List<PrintTableColumn>{C("Sr","SerialNumber",8),C("HSN","Hsn",16),C("Product Name","ProductName",43),C("Pack","Pack",15),C("Mfg","Company",15),C("Batch","Batch",23),C("Exp","Expiry",14),C("MRP","Mrp",19),C("PTR","Ptr",19),C("PTS","Rate",19),C("Qty","Quantity",14),C("Free","FreeQuantity",12),C("Disc%","DiscountPercent",14),C("Taxable","TaxableAmount",22),C("SGST%","SgstPercent",13),C("SGST","Sgst",18),C("CGST%","CgstPercent",13),C("CGST","Cgst",18),C("IGST","Igst",18),C("Total","Amount",22)},
            _=>new List<PrintTableColumn>{C("Sr","SerialNumber",9),C("HSN","Hsn",17),C("Item Name","ProductName",62),C("Qty","Quantity",13),C("Rate","Rate",19),C("SGST%","SgstPercent",12),C("SGST","Sgst",17),C("CGST%","CgstPercent",12),C("CGST","Cgst",17),C("IGST","Igst",17),C("Amount","Amount",24)}
        };
        // Keep the relative column proportions while filling the full content width exactly.
        decimal naturalWidth=columns.Sum(c=>c.WidthMm);
        // Each width is scaled by width/sum and rounded to three decimals with the default to-even
        // midpoint rule. Kind 0 adds up to 192, so Item Description becomes 66×202/192 = 69.4375,
        // which rounds to 69.438.
        foreach(var column in columns)column.WidthMm=decimal.Round(column.WidthMm*width/naturalWidth,3);
        // The last column takes the rounding remainder, so the widths add up to exactly width and
        // match the WidthMm that CreateReference gives the table.
        columns[^1].WidthMm += width-columns.Sum(c=>c.WidthMm);
        return columns;
    }

    private static PrintTableColumn C(string title,string field,decimal width)
    {
        // Monetary fields get the fixed 0.00 format and text fields align left. Quantities, free
        // quantities, percentages and serial numbers fall in neither set, so they align right with
        // no format.
        bool numeric=field is "Rate" or "Cgst" or "Sgst" or "Igst" or "RateIncludingTax" or "Ptr" or "Mrp" or "Amount" or "TaxableAmount" or "GstAmount";
        bool text=field is "ProductName" or "ProductCode" or "Hsn" or "Pack" or "Unit" or "Batch" or "Expiry" or "Company";
        return Column(title,"Line."+field,width,text ? "Left" : "Right",numeric ? "0.00" : null);
    }

    /// <summary>
    /// Kind 2 gets a single horizontal strip of totals. Every other kind splits the footer into a
    /// left 66% block for tax summary, bank and words and a right 34% block for a vertical totals
    /// ladder.
    /// </summary>
    private static PrintLayoutBand ReferenceFooter(int kind,decimal width,decimal height)
    {
        var band=new PrintLayoutBand{Name="Tax, totals, bank and signature",Type=PrintBandType.Totals,HeightMm=height};
        var e=band.Elements;
        bool half=kind is 1 or 2;
        // The totals ladder starts at 133.32 mm on portrait and 190.74 mm on landscape.
        decimal totalLeft=width*.66m;
        decimal summaryWidth=totalLeft-2;
        e.Add(Frame("Footer border",0,0,width,height));
        if(kind==2)
        {
            var heads=new[]{"Item Value","Discount","Taxable","GST","Net Bill Value"};
            var fields=new[]{"Totals.Gross","Totals.Discount","Totals.Taxable","Totals.Gst","Totals.Net"};
            for(int i=0;i<heads.Length;i++)
            {
                // Five equal cells, each width/5 wide (40.4 mm on 202), placed at 0, 40.4, 80.8,
                // 121.2 and 161.6 mm; heads and fields must stay the same length and order.
                decimal x=i*width/heads.Length;
                e.Add(Text(heads[i],heads[i],x,1,width/5,5,8,true,"Center"));
                e.Add(Field(heads[i]+" value",fields[i],x,6,width/5,6,9,true,"Center","0.00"));
            }
            // Bank rows at 13 and 18 mm, then words at 24 to 32 mm, inside kind 2's 34 mm footer.
            Pair(e,"Bank","Firm.BankName",1,13,100);Pair(e,"A/c","Firm.BankAccount",1,18,100);
            Pair(e,"IFSC","Firm.Ifsc",103,18,97);
            e.Add(Field("Words","Totals.AmountInWords",1,24,137,8,7));
            e.Add(Text("Signature","Authorised Signatory",140,26,60,6,8,true,"Right"));
        }
        else
        {
            // The heading spacing is meant to line up with the summary text below, which is drawn
            // in Consolas, a fixed-width font, so characters keep their columns.
            e.Add(Text("Tax heading","GST %       TAXABLE VALUE       GST AMOUNT",1,1,summaryWidth,5,7,true));
            // The summary field is 18 mm tall on half pages and 26 mm on full pages, starting at 6
            // mm.
            var taxes=Field("Tax summary by rate","Totals.TaxSummaryText",1,6,summaryWidth,half ? 18 : 26,half ? 7 : 9);
            taxes.Style.FontFamily="Consolas";
            e.Add(taxes);
            // rows and fields are paired by index, so both arrays must keep the same length and
            // order.
            var rows=new[] {"SUB TOTAL","DISCOUNT","SGST","CGST","IGST","OTHER ADJ.","ROUND OFF","NET PAYABLE"};
            var fields=new[] {"Totals.Gross","Totals.Discount","Totals.Sgst","Totals.Cgst","Totals.Igst","Totals.Adjustments","Totals.RoundOff","Totals.Net"};
            // Eight rows of 3 or 5 mm starting at 1 mm end at 25 mm on half pages or 41 mm on full
            // pages.
            decimal rowHeight=half ? 3 : 5;
            for(int i=0;i<rows.Length;i++)
            {
                // The label takes 52% of the right block and the value takes 48% less 1 mm; on 202
                // mm that is 35.71 mm and 31.97 mm. Only the last row, NET PAYABLE, is bold, and
                // on full pages it uses larger fonts.
                var label=Text(rows[i],rows[i],totalLeft,i*rowHeight+1,(width-totalLeft)*.52m,rowHeight,half ? 7m : (i==rows.Length-1 ? 9m : 8m),i==rows.Length-1);
                var value=Field(rows[i]+" amount",fields[i],totalLeft+(width-totalLeft)*.52m,i*rowHeight+1,(width-totalLeft)*.48m-1,rowHeight,half ? 8m : (i==rows.Length-1 ? 11m : 9m),i==rows.Length-1,"Right","0.00");
                // The chained assignment gives the label and value the same background: orange for
                // kind 0 and green for the other kinds.
                if(i==rows.Length-1)label.Style.Background=value.Style.Background=kind==0 ? "#FFBF70" : "#DDF080";
                e.Add(label);e.Add(value);
            }
            // Bank rows go at 33 and 38 mm, under the full-page tax summary that ends at 32 mm;
            // half pages leave them out.
            if(!half)
            {
                Pair(e,"Bank","Firm.BankName",1,33,summaryWidth);
                Pair(e,"A/c","Firm.BankAccount",1,38,summaryWidth/2);
                Pair(e,"IFSC","Firm.Ifsc",summaryWidth/2+1,38,summaryWidth/2-1);
            }
            // The words row starts at 25 mm on half pages, right after the totals ladder, and at
            // 44 mm on full pages, after the bank row that ends at 43 mm.
            decimal words=half ? 25m : 44m;
            e.Add(Field("Amount in words","Totals.AmountInWords",1,words,width-2,half ? 4 : 6,7,true));
            // Terms and signature are anchored at height-5, which is 29 mm for the 34 mm half
            // footer, 51 mm for landscape and 61 mm for full portrait.
            e.Add(Text("Terms","Terms: Goods supplied are subject to agreed payment and return terms.",1,height-5,width*.66m-2,4,6.5m));
            e.Add(Text("Signature","Authorised Signatory",width*.66m,height-5,width*.34m-1,4,7,true,"Right"));
        }
        return band;
    }

    private static void Pair(List<PrintLayoutElement> e,string label,string binding,decimal x,decimal y,decimal width)
    {
        // The label takes 30% of the width, capped at 21 mm, and the field gets the rest: a width
        // of 67 gives 20.1 + 46.9 mm and a width of 100 gives 21 + 79 mm.
        decimal labelWidth=Math.Min(21,width*.3m);
        e.Add(Text(label+" label",label+":",x,y,labelWidth,5,7,true));
        e.Add(Field(label,binding,x+labelWidth,y,width-labelWidth,5,7));
    }

    /// <summary>
    /// Draws a thin grey outline and sets no background; the header, party and footer builders use
    /// it to box their areas.
    /// </summary>
    private static PrintLayoutElement Frame(string name,decimal x,decimal y,decimal width,decimal height)=>
        new()
        {
            Name=name,Type=PrintElementType.Rectangle,LeftMm=x,TopMm=y,WidthMm=width,HeightMm=height,
            Style=new PrintElementStyle{BorderColor="#888888",BorderWidth=.15m}
        };
}
