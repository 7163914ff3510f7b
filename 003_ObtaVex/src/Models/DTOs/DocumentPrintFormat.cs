/*
 * Lists the print layouts a trade document can use. Each member has an explicit integer, so adding
 * a member anywhere leaves the existing numbers unchanged.
 */
namespace ObtaVex.Models.DTOs;

public enum DocumentPrintFormat
{
        HalfPageDetailed = 0,
        FullPageDetailed = 1,
        CompactWholesale = 2,
        GstSummary = 3,
        A4PortraitHalfPageWholesale = 4,
        HalfA4WholesaleTradePro = 5,
        HalfA4WholesaleGstPro = 6,
        HalfA4WholesaleDispatch = 7,
        HalfA4RetailClean = 8,
        HalfA4RetailWellness = 9,
        HalfA4RetailSavings = 10,
        GenerateTradeFullPage = 11,
        GeneralTradeFullPage = 12
}
