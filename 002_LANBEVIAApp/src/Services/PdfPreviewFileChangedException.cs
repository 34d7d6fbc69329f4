/*
 * An IOException telling callers that a preview file changed and that a new preview must be
 * opened.
 */
using System.IO;

namespace LANBEVIA.App.Services;

internal sealed class PdfPreviewFileChangedException : IOException
{
    public PdfPreviewFileChangedException()
        : base("The preview file changed. Open a new preview before requesting pages.")
    {
    }
}
