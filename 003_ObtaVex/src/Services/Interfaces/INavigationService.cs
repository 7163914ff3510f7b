/*
 * Declares opening a child window by view type with an optional parameter, plus cascade, tile and
 * close operations.
 */
using System;

namespace ObtaVex.Services.Interfaces;

public interface INavigationService
{
    void OpenChildWindow(Type viewType, object? parameter = null);
    void CascadeWindows();
    void TileHorizontal();
    void TileVertical();
    void CloseAll();
    void CloseActive();
}
