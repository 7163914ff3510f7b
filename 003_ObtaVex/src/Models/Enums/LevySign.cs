/*
 * Says whether a levy adds its amount or subtracts it.
 */
namespace ObtaVex.Models.Enums;

public enum LevySign
{
    Add = 0,
    Subtract = 1
}
