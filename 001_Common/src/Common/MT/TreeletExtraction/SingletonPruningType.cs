/*
 * Names four singleton pruning modes; NONE is zero, the enum's default value.
 */
namespace Common.MT.TreeletExtraction
{
    public enum SingletonPruningType
    {
        NONE = 0,
        SIZE_BOTH = 1,
        SIZE_EITHER = 2,
        CONTIG_BOTH = 3
    }
}
