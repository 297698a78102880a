namespace EZTable.Utils;

/// <summary>Why a workbook could not be read.</summary>
public enum UnreadableReason
{
    /// <summary>The file is not there.</summary>
    Missing,

    /// <summary>No permission to read it.</summary>
    NoAccess,

    /// <summary>The file is locked by another program.</summary>
    Locked,

    /// <summary>Password-protected, or in an old binary format.</summary>
    EncryptedOrLegacy,

    /// <summary>Not a readable spreadsheet at all.</summary>
    NotAWorkbook,
}
