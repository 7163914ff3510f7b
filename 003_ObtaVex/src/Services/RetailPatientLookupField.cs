/*
 * Chooses whether retail patients are looked up by code, mobile or name.
 */
namespace ObtaVex.Services;

public enum RetailPatientLookupField
{
        Code,
        Mobile,
        Name
}
