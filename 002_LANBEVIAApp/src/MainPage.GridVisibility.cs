/*
 * Provides a one-line helper that hides a Grid when hidden is true and shows it otherwise, by
 * setting IsVisible.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using LANBEVIA.App.Services;
using LANBEVIA.Core.Models;
using LANBEVIA.Core.Services;

namespace LANBEVIA.App;

public partial class MainPage
{
    private void HideGrid(Grid grid, bool hidden) => grid.IsVisible = !hidden;
}
