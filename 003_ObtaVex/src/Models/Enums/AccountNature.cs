/*
 * Classifies accounts as asset, liability, income or expense. Numbering starts at one, so the
 * default zero matches no member.
 */
namespace ObtaVex.Models.Enums;

public enum AccountNature
{
        Asset = 1,
        Liability = 2,
        Income = 3,
        Expense = 4
}
