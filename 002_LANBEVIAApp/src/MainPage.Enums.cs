/*
 * Declares private enums nested in the partial MainPage, giving the page named values for
 * language, department commands, queue filters, navigation sections, recurring-panel actions,
 * resize corners, inspector mode and busy reasons; being private, they are usable only inside
 * MainPage.
 */
namespace LANBEVIA.App;

public partial class MainPage : ContentPage
{
    private enum AppLanguage
    {
        English = 0,
        German = 1,
        Hungarian = 2
    }

    private enum DepartmentCommand
    {
        Add = 0,
        OpenChildren = 1,
        Icon = 2,
        TileColor = 3,
        Rename = 4,
        Move = 5,
        Copy = 6,
        Delete = 7
    }

    private enum DocumentQueueFilter
    {
        All = 0,
        Ready = 1,
        Signed = 2,
        Hidden = 3,
        Attention = 4
    }

    private enum NavSection
    {
        Dashboard = 0,
        Documents = 1,
        Departments = 2,
        Recurring = 3,
        Cloud = 4,
        Diagnostics = 5,
        Settings = 6,
        Update = 7
    }

    private enum RecurringPanelAction
    {
        Cancel = 0,
        NextDay = 1,
        UseForRemainingDays = 2,
        NewSignature = 3,
        NewCheck = 4,
        ExistingArea = 5
    }

    private enum ResizeCorner
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3
    }

    private enum RightInspectorMode
    {
        Departments = 0,
        Document = 1,
        Sync = 2
    }

    /// <summary>
    /// Each member is a distinct power of two, so several busy reasons can be combined, for example
    /// Cloud | Sync gives 257, while None (0) means no bit is set.
    /// </summary>
    [Flags]
    private enum WorkspacePresentationBusy
    {
        None = 0,
        Cloud = 1,
        Manual = 2,
        Automatic = 4,
        Output = 8,
        Workflow = 16,
        Delete = 32,
        Update = 64,
        Restore = 128,
        Sync = 256,
        Downloads = 512,
        Inactive = 1024
    }
}
