namespace MiteRa.Persistence;

/// <summary>
/// Decides how an imported tournament is stored relative to existing ones.
/// </summary>
public enum ImportConflictResolution
{
    /// <summary>Replace the existing tournament with the file contents (same id).</summary>
    Overwrite,

    /// <summary>Add a new tournament with a fresh id (keeps existing tournament).</summary>
    ImportAsCopy
}
