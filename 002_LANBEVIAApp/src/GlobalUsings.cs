global using Microsoft.Maui.Layouts;
global using LANBEVIA.Core.Models;
global using LANBEVIA.Core.Storage;
global using LANBEVIA.App.ViewModels.Documents;
