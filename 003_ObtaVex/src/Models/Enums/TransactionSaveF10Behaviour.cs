namespace ObtaVex.Models.Enums;

/// <summary>
/// Chooses what F10 does after a transaction is saved: start a new one, close, or print and then
/// export or email.
/// </summary>
public enum TransactionSaveF10Behaviour
{
    SaveAndNew = 0,
    SaveAndClose = 1,
    SavePrintAndNew = 2,
    SavePrintExportAndNew = 3,
    SavePrintEmailAndNew = 4
}
