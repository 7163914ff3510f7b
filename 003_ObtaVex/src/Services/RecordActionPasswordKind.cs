/*
 * Says whether a record password check is for editing or for deleting.
 */
namespace ObtaVex.Services;

public enum RecordActionPasswordKind
{
        Edit,
        Delete
}
