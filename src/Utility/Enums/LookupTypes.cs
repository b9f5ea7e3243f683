namespace RMS.Utility.Enums;

// The status of a new complaint, and the kinds of its documents.
public enum LookupTypes
{
    Open = 1,
    Comments = 3,
    Overview = 4
}
