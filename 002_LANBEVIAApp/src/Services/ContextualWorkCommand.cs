namespace LANBEVIA.App.Services;

public enum ContextualWorkCommand
{
    Prepare,
    Publish,
    Deliver,
    Repair,
    OpenOutput,
    CompareOutput
}
