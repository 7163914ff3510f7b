/*
 * Scope for storing a discount: none, party, party and item, or item.
 */
using ObtaVex.ViewModels;

namespace ObtaVex.Windows
{
    public enum PartyDiscountSaveChoice { DontStore, Party, PartyItem, Item }
}
