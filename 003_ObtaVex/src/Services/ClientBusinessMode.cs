/*
 * Sets whether the client runs as a wholesale or a retail business.
 */
namespace ObtaVex.Services;

public enum ClientBusinessMode
{
    Wholesale,
    Retail
}
