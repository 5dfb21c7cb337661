/*
 * Lists entity types; OTHER is an alias of NONE, and both equal 4.
 */
namespace Common.NamedEntityRecognition
{
    public enum NamedEntityType
    {
        PERS = 0,
        ORG = 1,
        LOC = 2,
        MISC = 3,
        NONE = 4,
        OTHER = NONE
    }
}
