/*
 * Three views, numbered 0 to 2: Signature, Document and Details.
 */
namespace LANBEVIA.App;

public enum SigningSurfaceView
{
    Signature = 0,
    Document = 1,
    Details = 2,
}
