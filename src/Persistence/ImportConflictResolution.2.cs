/*
 * Two choices for an import conflict, Overwrite or ImportAsCopy; no behaviour attached here.
 */
namespace MiteRa.Persistence
{
    public enum ImportConflictResolution
    {
        Overwrite,
        ImportAsCopy
    }
}
