/*
 * Prints account groups in detail or as a summary; Detail is zero.
 */
namespace ObtaVex.Models.Enums;

public enum AccountGroupPrintMode
{
    Detail = 0,
    Summary = 1
}
