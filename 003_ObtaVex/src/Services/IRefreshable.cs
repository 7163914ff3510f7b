/*
 * Lets a component react to a year change through OnYearChanged.
 */
namespace ObtaVex.Services;

public interface IRefreshable
{
    void OnYearChanged();
}
