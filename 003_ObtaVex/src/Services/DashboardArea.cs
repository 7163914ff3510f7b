/*
 * Lists the dashboard sections, from overview and sales through compliance and intelligence.
 */
namespace ObtaVex.Services;

public enum DashboardArea
{
    Overview,
    Sales,
    Purchase,
    Stock,
    Accounts,
    Gst,
    Operations,
    Trends,
    Masters,
    Parties,
    Products,
    Retail,
    Collections,
    Banking,
    Compliance,
    Intelligence
}
