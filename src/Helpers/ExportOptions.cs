/*
 * Lists export formats: PST, MSG, EML, EMLX, HTML, MHTML and two MBOX variants.
 */
namespace GarbeRen.Helpers
{
    public enum ExportOptions
    {
        PST,
        MSG,
        EML,
        EMLX,
        HTML,
        MHTML,
        SingleMBOX,
        SeparateMBOX
    }
}
