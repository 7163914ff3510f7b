/*
 * Lists the party, product, region, batch, expiry, HSN, document and rate fields that a trade
 * report can use.
 */
namespace ObtaVex.Models.DTOs;

public enum TradeField
{
        /// <summary>
        /// None is zero, so an unset TradeField reads as None.
        /// </summary>
        None,

        Party,
        PartyCode,
        GSTIN,

        Product,
        ProductCode,
        Pack,
        MainCompany,
        Division,
        ItemGroup,
        ItemCategory,

        Area,
        City,
        Route,
        Salesman,

        Batch,

        Expiry,

        HSN,

        Document,
        DocumentDate,
        EntryType,

        Rate
}
