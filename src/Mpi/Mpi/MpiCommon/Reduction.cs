namespace Mpi
{
    // Reduction Operation defines reduction that would be performed on all elements
    // of a list. ReductionOperation is a delegate to be defined with a user provides reduction logic.
    public delegate T ReductionOperation<T>(T left, T right);
}
