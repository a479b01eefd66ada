/*
 * Nine relation kinds numbered 0 to 8, where PARALLEL is the default and NONE is 8.
 */
namespace melreBex
{
    public enum MutualRelation
    {
        PARALLEL,
        COPLANAR,
        CONTAINER,
        ONOBJECT,
        REPETITION,
        SYMMETRY,
        JOINT,
        HEIGHTPRESERVE,
        NONE//none of those
    }
}
