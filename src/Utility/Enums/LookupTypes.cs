namespace RMS.Utility.Enums;

// Values of a complaint's status, category and nature, and the kinds of its documents.
public enum LookupTypes
{
    Null = 0,
    Open = 1,
    Electric = 2,
    Comments = 3,
    Overview = 4
}
